/*
 * Hosts the web app at the URL given as the first argument, or else on local port 8080, and blocks
 * the main thread forever to keep it serving.
 */
using System.Threading;
using Microsoft.Owin.Hosting;

namespace HCCAPI
{
    public class Program
    {
        public static void Main(string[] args)
        {
            using (WebApp.Start<Startup>(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/"))
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
