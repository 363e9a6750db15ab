/*
 * Provides the shared base for the route modules. It offers lazily decrypted, process-wide
 * settings read from app settings: the connection string, the shared apikey and a config map. It
 * also gives each instance its own logger and core entity manager, plus header parsing helpers and
 * a few dev routes. The statics are filled on first read and kept for the life of the process, so
 * changed app settings take effect only after a restart. Derived modules add their own routes in
 * their constructors, after this constructor has run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using Nancy;
using PA1022.Core;
namespace HCCAPI.Modules
{
    public class RequestHeaderInfo
    {
        public string apikey = "";
        public string appid = "";
        /// <summary>
        /// Copies the apikey and appid headers. FirstOrDefault puts null in a field when its header
        /// has no value, which replaces the "" default.
        /// </summary>
        internal static RequestHeaderInfo fromRequest(Request req)
        {
            var rh = new RequestHeaderInfo();
            rh.apikey = req.Headers["apikey"].FirstOrDefault();
            rh.appid = req.Headers["appid"].FirstOrDefault();
            return rh;
        }
    };

    /**
     * Request syntax:
     *  method + url + HEADER + body
     */
    public class BaseModule : NancyModule
    {
        private ILog log;

        /// <summary>
        /// Key used to decrypt each of the X1, Y1 and Z1 app settings.
        /// </summary>
        private static string ENCRYPTION_KEY = "<ENCRYPTION_KEY>";
        private static string _CONNSTR = null;
        private static string _APPAPI_APIKEY = null;
        private static Dictionary<string, string> mConfigs = null;

        /// <summary>
        /// Decrypted from app setting X1 on first read and cached in _CONNSTR for all instances.
        /// </summary>
        protected static string CONNSTR
        {
            get
            {
                if (_CONNSTR == null)
                {
                    string X1 = System.Configuration.ConfigurationManager.AppSettings[ASKeyName("X1")];
                    _CONNSTR = NORVOVAN.DRARINO.TML.WSDevKit.EncryptUtils.Decrypt(X1, ENCRYPTION_KEY);
                }
                return _CONNSTR;
            }
        }

        /// <summary>
        /// Decrypted from app setting Y1 the same way. Most apikey checks in the modules compare
        /// against this value.
        /// </summary>
        protected static string APPAPI_APIKEY
        {
            get
            {
                if (_APPAPI_APIKEY == null)
                {
                    string ak = System.Configuration.ConfigurationManager.AppSettings[ASKeyName("Y1")];
                    _APPAPI_APIKEY = NORVOVAN.DRARINO.TML.WSDevKit.EncryptUtils.Decrypt(ak, ENCRYPTION_KEY);
                }
                return _APPAPI_APIKEY;
            }
        }

        /// <summary>
        /// Z1 decrypts to a JSON object of string values, which is deserialized once into mConfigs.
        /// </summary>
        public static Dictionary<string, string> Configs
        {
            get
            {
                if (mConfigs == null)
                {
                    string Z1 = System.Configuration.ConfigurationManager.AppSettings[ASKeyName("Z1")];
                    string configAsString = NORVOVAN.DRARINO.TML.WSDevKit.EncryptUtils.Decrypt(Z1, ENCRYPTION_KEY);

                    mConfigs = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(configAsString);
                }

                return mConfigs;
            }
        }

        /// <summary>
        /// Returns the name unchanged, so setting names are used as written.
        /// </summary>
        private static string ASKeyName(string key)
        {
            return key;
        }

        /// <summary>
        /// The logger is named after the runtime type, so each derived module logs under its own
        /// class name.
        /// </summary>
        public ILog getLogger()
        {
            if (log == null)
            {
                log = LogManager.GetLogger(GetType().ToString());
            }
            return log;
        }

        private PA1022PortalCoreEntityManager coreEntMgr;
        /// <summary>
        /// Created on first use with CONNSTR and kept for this module instance.
        /// </summary>
        public PA1022PortalCoreEntityManager CoreEntMgr
        {
            get
            {
                if (coreEntMgr == null)
                {
                    coreEntMgr = new PA1022PortalCoreEntityManager(CONNSTR);
                }
                return coreEntMgr;
            }
        }

        /// <summary>
        /// Accepts 1, true, 0 and false in any letter case. Any other value returns defaultValue,
        /// and so does a missing header, whose null makes ToLower throw into the catch. Example:
        /// "TRUE" gives true, and "yes" gives defaultValue.
        /// </summary>
        protected bool getHeaderBoolParam(RequestHeaders header, string key, bool defaultValue)
        {
            try
            {
                string val = header[key].FirstOrDefault().ToLower();
                if (val == "1" || val == "true")
                {
                    return true;
                }
                if (val == "0" || val == "false")
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // not exist or not format to bool
            }

            return defaultValue;
        }

        protected string getHeaderStringParam(RequestHeaders header, string key, string defaultValue)
        {
            try
            {
                // A header with no value yields null, which is replaced by defaultValue.
                return header[key].FirstOrDefault() ?? defaultValue;
            }
            catch (Exception)
            {
                // not exist
            }

            return defaultValue;
        }

        public BaseModule() : base()
        {
            Get["dev/dora"] = x =>
            {
                getLogger().Info("dev/dora from client " + Request.UserHostAddress);
                return "emon";
            };

            Get["dev/ver"] = x =>
            {
                getLogger().Info("dev/ver from client " + Request.UserHostAddress);
                return Defs.VERSION_NUMBER;
            };

            // Logs each connection-string part at Debug, skipping entries keyed exactly password
            // or pwd. It then opens and closes a connection as a reachability check.
            Get["dev/nobi"] = x =>
            {
                getLogger().Info("dev/nobi from client " + Request.UserHostAddress);
                try
                {
                    var configMap = Cutils.SQLUtils.parseConnectionString(CONNSTR);

                    if (configMap == null)
                    {
                        getLogger().Error("can not parse connection string");
                    }
                    else
                    {
                        foreach(var k in configMap.Keys)
                        {
                            if(k.Equals("password") || k.Equals("pwd"))
                            {
                                continue;
                            }

                            getLogger().Debug(k + "=" + configMap[k]);
                        }
                    }

                    using (SqlConnection conn = new SqlConnection(CONNSTR))
                    {
                        conn.Open();
                        conn.Close();
                    }

                    // Reached only if the connection opened. Any exception instead answers 400,
                    // with its message logged.
                    return "ta";
                }
                catch (Exception e)
                {
                    getLogger().Error("dev/nobi exception " + e.Message);
                    return HttpStatusCode.BadRequest;
                }
            };
        }
    }
}
