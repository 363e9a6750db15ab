/*
 * Registers two Nancy routes in the constructor: a GET returning a random numeric string of the
 * requested length, and a POST that resets a user's password through a stored procedure when the
 * request's API key matches, taking its inputs from request headers.
 */
using Nancy;
using System;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using Cutils;


namespace HCCAPI.Modules
{
    public class UserModule : BaseModule
    {
        public UserModule()
        {
            Get["tool/otp/{len}"] = x =>
            {
                // The dynamic route value is concatenated with "" so Int32.Parse receives a
                // string; a non-numeric length throws here.
                return StringUtils.randNumString(Int32.Parse("" + x.len));
            };

            Post["v1/user/resetpass/{id}"] = x =>
            {
                int user_id = Int32.Parse(x.id + "");
                getLogger().Info(string.Format("v1/user/resetpass/{0}", user_id));
                try
                {
                    RequestHeaderInfo hi = RequestHeaderInfo.fromRequest(Request);
                    if (hi.apikey == APPAPI_APIKEY)
                    {
                        String ssendSMS = ((Request.Headers["sendSMS"].FirstOrDefault()) ?? "").Trim().ToLower();
                        Boolean sendSMS = ssendSMS == "true";
                        String snewpass = ((Request.Headers["newpass"].FirstOrDefault()) ?? "").Trim();
                        // A missing or whitespace-only newpass header trims to "" and returns 400
                        // before any database work.
                        if (snewpass == "")
                        {
                            return HttpStatusCode.BadRequest;
                        }
                        using (SqlConnection conn = new SqlConnection(CONNSTR))
                        {
                            conn.Open();
                            // The response is true only when the procedure's result, cast to int,
                            // equals 1.
                            return (int)SqlStore.init(conn, "p_user_resetPassword")
                                .addParam("@id", user_id)
                                .addParam("@password", snewpass)
                                .exec() == 1;
                        }
                    }//end apikey
                    // A non-matching API key falls through to a null response.
                    return null;
                }
                catch (Exception)
                {
                    // Any exception inside the try, including connection or procedure errors,
                    // becomes a 400.
                    return HttpStatusCode.BadRequest;
                }
            };
        }
    }
}
