/*
 * Serves the version 1 audio routes. Each handler reads the apikey header and compares it with the
 * shared APPAPI_APIKEY, and only then calls the core entity manager's DS1022 store. The
 * check-and-match route returns the store's result as text. The batch route stores a list of
 * recorded-file descriptions and reports which ones were saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Nancy;
using Nancy.Extensions;

namespace HCCAPI.Modules
{
    public class AudioModule : BaseModule
    {
        public AudioModule()
        {
            Get["v1/audio/checkandmatch"] = x =>
            {
                string apikey = null;
                getLogger().Info("GET v1/audio/checkandmatch");

                try
                {
                    // A missing header leaves apikey null, and the comparison below then decides
                    // the 401.
                    apikey = Request.Headers["apikey"].FirstOrDefault();
                }
                catch (Exception e)
                {
                    getLogger().Error("apikey not exist in header: ", e);
                    return HttpStatusCode.BadRequest;
                }

                bool isValid = apikey == APPAPI_APIKEY;
                if (!isValid)
                {
                    getLogger().Error("Invalid apikey: " + apikey);
                    return HttpStatusCode.Unauthorized;
                }

                try
                {
                    // Concatenating with "" turns whatever the store returns into the response
                    // text.
                    return "" + CoreEntMgr.DS1022.doCheckAndMatchAudio();
                }
                catch(Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }
            };

            Post["v1/audio/latest/batch"] = x =>
            {
                getLogger().Info("POST v1/audio/latest");
                // authenticate apikey
                string apikey = null;
                try
                {
                    apikey = Request.Headers["apikey"].FirstOrDefault();
                }
                catch (Exception e)
                {
                    getLogger().Error("apikey not exist in header: ", e);
                    return HttpStatusCode.BadRequest;
                }

                bool isValid = apikey == APPAPI_APIKEY;
                if (!isValid)
                {
                    getLogger().Error("Invalid apikey: " + apikey);
                    return HttpStatusCode.Unauthorized;
                }

                
                try
                {
                    // The body must be a JSON array of objects with string values. A body of
                    // another shape throws into the outer catch and answers 400. So does an empty
                    // body, which deserializes to null and breaks the foreach.
                    string rawbody = Request.Body.AsString();
                    List<Dictionary<string, string>> audiofiles = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(rawbody);
                    List<string> fileInfoIDSucceed = new List<string>();
                    foreach (Dictionary<string, string> audiofile in audiofiles)
                    {
                        // Each item has its own try, so a bad item is logged and skipped while the
                        // rest are still stored.
                        try
                        {
                            getLogger().Info("parse item: " + JsonConvert.SerializeObject(audiofile));
                            // A missing key among id, fn, fp, lno, dno, sdt, fs, date and time
                            // throws KeyNotFoundException and skips the item.
                            string id = audiofile["id"];
                            string fn = audiofile["fn"];
                            string fp = audiofile["fp"];
                            string lno = audiofile["lno"];
                            string dno = audiofile["dno"];
                            string sdt = audiofile["sdt"];
                            int fs = int.Parse(audiofile["fs"]);
                            string date = audiofile["date"];
                            string time = audiofile["time"];

                            string ymdhms = date + " " + time;
                            // date must be exactly eight digits and time exactly six. A time sent
                            // as "93005" instead of "093005" fails ParseExact, and the item is
                            // skipped.
                            DateTime recordDT = DateTime.ParseExact(ymdhms, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture);

                            bool stored = CoreEntMgr.DS1022.uploadLatestAudio(fp, fn, fs, 
                                recordDT, lno, dno, sdt);
                            // Items the store reports as not stored are dropped without a log
                            // line, so the response lists only ids that were saved.
                            if (stored)
                            {                                
                                fileInfoIDSucceed.Add(id);
                                getLogger().Info("upload file info success: " + fp);
                            }
                        }
                        catch (Exception e)
                        {
                            getLogger().Error("Can not upload to db...", e);
                        }
                    }
                    Response response = JsonConvert.SerializeObject(new { status = "ok", data = fileInfoIDSucceed });
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch(Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }               
            };            
        }
    }
}
