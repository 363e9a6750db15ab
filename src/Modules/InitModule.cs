/*
 * Adds a dora route that returns fixed text, on top of the routes BaseModule registers.
 */
using Nancy;
using PA1022.Core;

namespace HCCAPI.Modules
{
    public class InitModule : BaseModule
    {
        public InitModule()
        {

            Get["dora"] = x =>
            {
                return "emon";
            };
        }
    }
}
