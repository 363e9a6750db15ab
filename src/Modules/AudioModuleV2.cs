/*
 * Serves the version 2 audio routes, all behind the same header apikey check against the shared
 * APPAPI_APIKEY. Two batch routes parse a JSON array of recorded-file descriptions item by item
 * and pass each one to the DS1022 store; one of them also binds each file to a request id. Another
 * route returns the files bound to a request, and check-and-match returns the store's result as
 * text. Per-item failures are logged without failing the whole batch. Body or store-level failures
 * answer 400, or 500 for the file lookup.
 */
using Cutils;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HCCAPI.Modules
{
    public class AudioModuleV2 : BaseModule
    {
        public AudioModuleV2()
        {
            // Same flow as the v1 check-and-match route, but it calls the V2 store method.
            Get["v2/audio/checkandmatch"] = x =>
            {
                string apikey = null;
                getLogger().Info("GET v2/audio/checkandmatch");

                try
                {
                    // A missing header leaves apikey null, and the comparison below then answers
                    // 401.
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
                    return "" + CoreEntMgr.DS1022.doCheckAndMatchAudioV2();
                }
                catch(Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }
            };

            // Items are handled one at a time in array order. Each failure is caught inside the
            // loop, so later items still run.
            Post["v2/audio/latest/batch"] = x =>
            {
                getLogger().Info("POST v2/audio/latest/batch");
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
                    string rawbody = Request.Body.AsString();
                    // The body must deserialize to a list. An empty body gives null, and the
                    // foreach then throws into the outer catch, which answers 400.
                    List<Dictionary<string, string>> audiofiles = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(rawbody);
                    // Unlike v1, this list mixes the ids of stored items with "date time" markers
                    // of failed items, so callers must tell them apart by their form.
                    List<string> fileInfoIDs = new List<string>();
                    foreach (Dictionary<string, string> audiofile in audiofiles)
                    {
                        try
                        {
                            getLogger().Info("parse item: " + JsonConvert.SerializeObject(audiofile));
                            string id = audiofile["id"];
                            string fn = audiofile["fn"];
                            string fp = audiofile["fp"];
                            string lno = audiofile["lno"];
                            string dno = audiofile["dno"];
                            string sdt = audiofile["sdt"];
                            // fs must parse as an int. A value such as "12.5", or one beyond Int32
                            // range, throws and sends the item to the per-item catch.
                            int fs = int.Parse(audiofile["fs"]);
                            string date = audiofile["date"];
                            string time = audiofile["time"];

                            string ymdhms = date + " " + time;
                            getLogger().Info("ymdhms: " + ymdhms);
                            Console.Out.WriteLine("ymdhms: " + ymdhms);
                            // date and time must match yyyyMMdd and HHmmss exactly; otherwise
                            // ParseExact throws and the item is reported by its marker.
                            DateTime recordDT = DateTime.ParseExact(ymdhms, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture);
                            getLogger().Info(string.Format("record_time: {0}", recordDT));

                            // date and time are also sent as ints, which drops leading zeros: a
                            // time of "093005" reaches the store as 93005.
                            bool stored = CoreEntMgr.DS1022.uploadLatestAudioV2(fp, fn, fs, 
                                recordDT, int.Parse(date), int.Parse(time), lno, dno, sdt);
                            // A false result from the store adds nothing, neither an id nor a
                            // marker, so such items are absent from the response.
                            if (stored)
                            {                                
                                fileInfoIDs.Add(id);
                                getLogger().Info("upload file info success: " + fp);
                            }
                        }
                        catch (Exception e)
                        {
                            // The marker is built from the raw date and time, with -1 as the
                            // fallback given to DictUtils.getInt. An item that failed after
                            // parsing still reports its real date and time.
                            int date = DictUtils.getInt(audiofile, "date", -1);
                            int time = DictUtils.getInt(audiofile, "time", -1);
                            string idf = string.Format("{0} {1}", date, time);
                            fileInfoIDs.Add(idf);
                            getLogger().Error("Can not upload to db...", e);
                        }
                    }
                    // status is "ok" even when every item failed; only the data list shows the
                    // outcome.
                    Response response = JsonConvert.SerializeObject(new { status = "ok", data = fileInfoIDs });
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch(Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }               
            };

            // Stores each described file and binds it to the request named by the item's rid. The
            // response lists the ids of items the store accepted.
            Post["v2/audio/binding"] = x =>
            {
                getLogger().Info("POST v2/audio/binding");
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
                    string rawbody = Request.Body.AsString();
                    // The body follows the same rules as the batch route, plus a required rid key
                    // on each item.
                    List<Dictionary<string, string>> audiofiles = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(rawbody);
                    List<string> fileInfoIDSucceed = new List<string>();
                    foreach (Dictionary<string, string> audiofile in audiofiles)
                    {
                        try
                        {
                            getLogger().Info("parse item: " + JsonConvert.SerializeObject(audiofile));
                            string id = audiofile["id"];
                            string fn = audiofile["fn"];
                            string fp = audiofile["fp"];
                            string lno = audiofile["lno"];
                            string dno = audiofile["dno"];
                            string sdt = audiofile["sdt"];
                            int fs = int.Parse(audiofile["fs"]);
                            string date = audiofile["date"];
                            string time = audiofile["time"];
                            // rid names the request to bind to and is passed as the first argument
                            // to request_addAudioInfo_andBinding.
                            string reqid = audiofile["rid"];

                            string ymdhms = date + " " + time;
                            // The combined text is logged before parsing, so a rejected date or
                            // time can be read in the log.
                            getLogger().Info("ymdhms: " + ymdhms);
                            Console.Out.WriteLine("ymdhms: " + ymdhms);
                            DateTime recordDT = DateTime.ParseExact(ymdhms, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture);
                            getLogger().Info(string.Format("record_time: {0}", recordDT));

                            bool stored = CoreEntMgr.DS1022.request_addAudioInfo_andBinding(
                                reqid
                                , fp, fn, fs,
                                recordDT, int.Parse(date), int.Parse(time), lno, dno, sdt);
                            // Only items with a true result have their id returned. Failures are
                            // logged with the whole item's JSON and left out of the response.
                            if (stored)
                            {
                                fileInfoIDSucceed.Add(id);
                                getLogger().Info("upload audio info and bind to request [" + reqid + "] success: " + fp);
                            }
                        }
                        catch (Exception e)
                        {
                            getLogger().Error("Can not upload <" + JsonConvert.SerializeObject(audiofile) + "> to db...", e);
                        }
                    }
                    Response response = JsonConvert.SerializeObject(new { status = "ok", data = fileInfoIDSucceed });
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }
            };

            // Returns the file descriptions for the request id in the URL, wrapped as status and
            // data.
            Get["v2/audio/request/files/{requestid}"] = x =>
            {
                getLogger().Info("GET v2/audio/request/files");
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
                    // Concatenating with "" turns Nancy's dynamic route value into a string.
                    string reqid = "" + x.requestid;

                    List<Dictionary<string, string>> files = CoreEntMgr.DS1022.request_getAudioFileInfo(reqid);

                    // A null from the store becomes an empty list, so the response always carries
                    // a data array.
                    if(files == null)
                    {
                        files = new List<Dictionary<string, string>>();
                    }
                    // The result is serialized here and typed as JSON, so the bootstrapper's
                    // response processors are not involved.
                    Response response = JsonConvert.SerializeObject(new { status = "ok", data = files });
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                    
                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    // Lookup failures answer 500 here, where the other routes answer 400.
                    return HttpStatusCode.InternalServerError;
                }
            };

           
        }
    }
}
