/*
 * Holds the version string and reads the LOG_DETAIL app setting, which is null when the key is
 * absent.
 */
using System.Configuration;

namespace HCCAPI
{
    public class Defs
    {
        public const string VERSION_NUMBER = "1.0.0";

        public static string LOG_DETAIL
        {
            get
            { 
                return ConfigurationManager.AppSettings["LOG_DETAIL"]; 
            }
        }
    }
}
