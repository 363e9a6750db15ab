/*
 * Checks and stores per-app apikeys through stored procedures. Each call opens its own SQL
 * connection via openConnection and disposes it with a using block.
 */
using log4net;
using Nancy;
using System;
using System.Data.SqlClient;
using Cutils;
using SecrectCore;


namespace HCCAPI
{
    public class AppApiManager
    {
        /// <summary>
        /// Returns true only when p_isAppApikeyValid returns 1. Any exception gives false,
        /// including a failed connection or a result that does not cast to int.
        /// </summary>
        internal static bool isApikeyValid(string connectionString, Modules.RequestHeaderInfo hi)
        {
            try
            {
                using (SqlConnection cnn = openConnection(connectionString))
                {
                    return (int)SqlStore.init(cnn, "p_isAppApikeyValid")
                        .addParam("@appid", hi.appid)
                        .addParam("@apikey", hi.apikey)
                        .exec() == 1;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        // Stores the app's apikey, or replaces the one stored.
        internal static void setupAppApikey(string connectionString, string appid, string apikey)
        {
            // Errors from opening the connection or from the procedure reach the caller, unlike in
            // isApikeyValid.
            using (SqlConnection cnn = openConnection(connectionString))
            {
                SqlStore.init(cnn, "p_app_setup")
                    .addParam("@appid", appid)
                    .addParam("@apikey", apikey)
                    .exec();
            }
        }

        /// <summary>
        /// The connection comes back already open; the caller owns it and must dispose it.
        /// </summary>
        private static SqlConnection openConnection(string connectionString)
        {
            SqlConnection cnn = new SqlConnection(connectionString);
            cnn.Open();
            return cnn;
        }
    }
}
