/*
 * OWIN entry point. It lifts Nancy's JSON length limit to int.MaxValue and then mounts Nancy,
 * which locates a custom bootstrapper such as NancyJSONBootstrapper.
 */
using Microsoft.Owin;
using Nancy.Json;
using Nancy.Owin;
using Owin;
using System.Security.Cryptography.X509Certificates;


namespace HCCAPI
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            JsonSettings.MaxJsonLength = int.MaxValue;
            app.UseNancy();
        }
    }
}
