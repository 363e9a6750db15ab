/*
 * Serves request-related routes on top of BaseModule. Two routes check an apikey and appid header
 * pair per app through AppApiManager. Several others compare a header or body apikey with the
 * shared APPAPI_APIKEY, and the portal routes call the core entity manager directly. Most results
 * are serialized with JsonConvert and returned as JSON text, and nearly every failure answers 400.
 */
using Nancy;
using Cutils;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Data.SqlClient;

namespace HCCAPI.Modules
{
    public class RequestModule : BaseModule
    {
        public RequestModule() : base()
        {

            #region For test
            Get["v1/dora"] = x =>
            {
                getLogger().Info("dora");
                return "emon";
            };

            /* requests_countAllByStatus  */
            Get["v1/requests/count/all"] = x =>
            {
                // Returns the manager's request counts by status as JSON, once the app's apikey
                // and appid pass the database check.
                getLogger().Info("v1/requests/count/all");
                try
                {
                    // Both headers are read, and a missing one becomes null before the
                    // stored-procedure check.
                    RequestHeaderInfo requestHeaderInfo = RequestHeaderInfo.fromRequest(this.Request);
                    // isApikeyValid handles its own errors and returns false, so database trouble
                    // here also reads as 401.
                    bool isApikeyValid = AppApiManager.isApikeyValid(BaseModule.CONNSTR, requestHeaderInfo);
                    if (!isApikeyValid)
                    {
                        return HttpStatusCode.Unauthorized;
                    }
                    Response response = JsonConvert.SerializeObject(CoreEntMgr.requests_countAllByStatus());
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch (Exception e)
                {
                    // Header reads, serialization and the manager call all fall into this catch,
                    // which answers 400.
                    return HttpStatusCode.BadRequest;
                }
            };

            Get["v1/requests/xulycapdo/{capdo}/{acccode}"] = x =>
            {
                try
                {
                    RequestHeaderInfo requestHeaderInfo = RequestHeaderInfo.fromRequest(this.Request);
                    bool isApikeyValid = AppApiManager.isApikeyValid(BaseModule.CONNSTR, requestHeaderInfo);
                    if (isApikeyValid)
                    {
                        // Concatenating with "" turns the dynamic route value into a string. A
                        // non-numeric capdo throws inside the try and answers 400.
                        int capdo = Int32.Parse("" + x.capdo);
                        string acccode = "" + x.acccode;

                        Response response = JsonConvert.SerializeObject(CoreEntMgr.requests_xulycapdo(capdo, acccode));
                        response.ContentType = "application/json; charset=utf-8";
                        return response;
                    
                    } else
                    {
                        return HttpStatusCode.Unauthorized;

                    }
                    
                } 
                catch (Exception e)
                {
                    return HttpStatusCode.BadRequest;
                }
            };


            #endregion


            #region Portal API
            // Returns the manager's latest accepted list as JSON, with the full text also logged
            // at Debug.
            Get["v1/requests/portal/latest/acceptedlist"] = x =>
            {
                getLogger().Info("v1/requests/portal/latest/acceptedlist");
                try
                {
                    List<Dictionary<string, object>> latestAcceptedList = CoreEntMgr.portal_latestAcceptedList();
                    string result = JsonConvert.SerializeObject(latestAcceptedList);
                    getLogger().Debug(result);
                    Response response = result;
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch (Exception e)
                {
                    // Only the exception message is logged here, not the stack trace.
                    getLogger().Error(e.Message);
                    return HttpStatusCode.BadRequest;
                }
            };

            // Passes this module's logger to portal_latestSections and logs the full list, then
            // each section, at Info.
            Get["v1/requests/portal/latest/sections"] = x =>
            {
                getLogger().Info("v1/requests/portal/latest/sections");

                try
                {
                    List<Dictionary<string, object>> sections = CoreEntMgr.portal_latestSections(getLogger());
                    getLogger().Info(JsonConvert.SerializeObject(sections));

                    // Each section is logged as key = value pairs joined with no separator, for
                    // example "id = 1name = A".
                    foreach (Dictionary<string, object> sec in sections)
                    {
                        string secInfo = "";
                        foreach (string key in sec.Keys)
                        {
                            secInfo += String.Format("{0} = {1}", key, sec[key]);
                        }

                        getLogger().Info(secInfo);
                    }

                    Response response = JsonConvert.SerializeObject(sections);
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }
            };

            Get["v1/requests/portal/section/loadmore/{id}/{segment}"] = x =>
            {
                try
                {
                    // Parsing runs inside the try, so a non-numeric id or segment answers 400.
                    int id = Int32.Parse("" + x.id);
                    int segment = Int32.Parse("" + x.segment);
                    getLogger().Info(String.Format("v1/requests/portal/section/loadmore/{0}/{1}", id, segment));
                    // portal_sectionLoadMore receives the parsed id and segment, and its list is
                    // serialized as it is.
                    List<Dictionary<string, object>> requests = CoreEntMgr.portal_sectionLoadMore(id, segment);
                    string result = JsonConvert.SerializeObject(requests);
                    Response response = result;
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }
            };

            /* portal_searchRequestByPhoneAndCode */
            Post["v1/requests/portal/search/phoneandcode"] = x =>
            {
                try
                {
                    string rawbody = this.Request.Body.AsString();
                    getLogger().Info("v1/requests/portal/search/phoneandcode: " + rawbody);
                    // The body must be a JSON object with sdt and code. A missing key throws
                    // KeyNotFoundException and answers 400; the client address is logged
                    // alongside.
                    Dictionary<string, string> bodyinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawbody);
                    getLogger().Info("v1/requests/portal/search/phoneandcode: sdt: " + bodyinfo["sdt"] + " code " + bodyinfo["code"] + " client " + Request.UserHostAddress);
                    string result = JsonConvert.SerializeObject(CoreEntMgr.portal_searchRequestByPhoneAndCode(bodyinfo["sdt"], bodyinfo["code"]));
                    Response response = result;
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }
            };

            #endregion

            #region util
            /* requests_phonecallBetween update 260118 */
            Get["v1/requests/phonecall/fdtd/{fromYYYYMMDD}/{toYYYYMMDD}"] = x =>
            {
                // Returns phone-call requests between the two route dates, each with any redirect
                // info attached. The dates are passed to the store as route text, without parsing
                // here.
                string fromDate = x.fromYYYYMMDD;
                string toDate = x.toYYYYMMDD;
                string apikey = null;
                string logDetailLevel = Defs.LOG_DETAIL;
                getLogger().Info("GET v1/requests/phonecall/fdtd/" + fromDate + "/" + toDate);

                // Per-row and redirect logging is on only when LOG_DETAIL contains the text
                // [audio].
                bool debug = false;
                if (logDetailLevel.Contains("[audio]"))
                    debug = true;


                try  //check apikey in request header
                {
                    apikey = Request.Headers["apikey"].FirstOrDefault();
                }
                catch (Exception e)
                {
                    getLogger().Error("apikey not exist in header: ", e);
                    return HttpStatusCode.BadRequest;
                }

                // Compared with the shared APPAPI_APIKEY, not with the per-app database check used
                // by the count route.
                bool validApikey = apikey == BaseModule.APPAPI_APIKEY;

                // The miss_audio_only header is read through getHeaderBoolParam, defaults to
                // false, and is passed to requests_phonecallBetween.
                bool missAudio = getHeaderBoolParam(Request.Headers, "miss_audio_only", false);

                if (missAudio)
                {
                    getLogger().Info("   missing audio only...");
                }

                // The flag is read and logged before this check, so a rejected call still leaves
                // it in the log.
                if (!validApikey)
                {
                    getLogger().Error("Invalid apikey: " + apikey);
                    return HttpStatusCode.Unauthorized;
                }


                List<Dictionary<string, object>> lstResult = new List<Dictionary<string, object>>();
                try
                {
                    lstResult = CoreEntMgr.DS1022.requests_phonecallBetween(fromDate, toDate, missAudio);
                    foreach (Dictionary<string, object> r in lstResult)
                    {
                        // With debug on, each row's JSON is logged before its redirect lookup.
                        if (debug)
                            getLogger().Info(JsonConvert.SerializeObject(r));
                        // Redirect info is looked up by the row's id, with 0 as the second
                        // argument, and attached under "redir" when found.
                        Dictionary<string, object> redir = CoreEntMgr.DS1022.request_getPhoneRedirectInfo(r["id"].ToString(), 0);
                        if (redir != null)
                        {
                            // Dictionary.Add throws if the row already has a "redir" key, which
                            // sends the whole request to the 400 below.
                            r.Add("redir", redir);
                            if(debug)
                                getLogger().Info(JsonConvert.SerializeObject(redir));
                        }

                    }
                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;
                }


                string resultStr = "";

                // A serialization failure answers 500, and resultStr is still empty when it is
                // logged; failed lookups above answer 400 instead.
                try
                {
                    resultStr = JsonConvert.SerializeObject(lstResult);
                    Response response = resultStr;
                    response.ContentType = "application/json; charset=utf-8";
                    return response;
                    
                }
                catch (Exception e)
                {
                    getLogger().Error("Error when convert result to string: "+ resultStr, e);
                    return HttpStatusCode.InternalServerError;
                }

            };//end request_phonecallBetween


            // Returns requests_getListMissAudio as JSON when the body's apikey matches.
            Post["v1/requests/audio/list/missaudio"] = x =>
            {
                getLogger().Info("v1/requests/requests/audio/list/missaudio");

                try
                {
                    string rawbody = this.Request.Body.AsString();
                    getLogger().Info("v1/requests/audio/list/missaudio");
                    Dictionary<string, string> bodyinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawbody);

                    // This route and the upload and list routes below read the apikey from the
                    // JSON body, not a header. A missing apikey key throws and answers 400.
                    string apikey = bodyinfo["apikey"];

                    // Ordinal string equality with the decrypted Y1 setting.
                    if (apikey == BaseModule.APPAPI_APIKEY)
                    {
                        string result = JsonConvert.SerializeObject(CoreEntMgr.requests_getListMissAudio());
                        Response response = result;
                        response.ContentType = "application/json; charset=utf-8";
                        return response;

                    }
                    else
                    {
                        return HttpStatusCode.Unauthorized;
                    }

                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;

                }
            };

            Post["v1/requests/audio/upload"] = x =>
            {
                getLogger().Info("v1/requests/requests/audio/upload");

                try
                {
                    string rawbody = this.Request.Body.AsString();
                    Dictionary<string, string> bodyinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawbody);

                    string apikey = bodyinfo["apikey"];
                    string hotlineid = bodyinfo["id"];
                    string filename = bodyinfo["file_name"];
                    string filepath = bodyinfo["file_path"];
                    // file_size must parse as Int32; otherwise the request answers 400 before the
                    // apikey is checked.
                    int filesize = Int32.Parse(bodyinfo["file_size"]);
                    string uploader_id = bodyinfo["uploader_id"];
                    getLogger().Info(String.Format("v1/requests/audio/upload yeucau_id {0} filePath {1} uploader_id {2} fizesize {3}", hotlineid, filepath, uploader_id, filesize));

                    // A wrong apikey answers 401 only after every body field has been read and
                    // parsed.
                    if (apikey == BaseModule.APPAPI_APIKEY)
                    {
                        // The store's integer code is returned unchanged inside DataResult.
                        int returnCode = CoreEntMgr.requests_uploadAudio(hotlineid, filepath, filename, uploader_id, filesize);
                        Response response = JsonConvert.SerializeObject(new DataResult<int>(returnCode));
                        response.ContentType = "application/json; charset=utf-8";
                        return response;

                    }
                    else
                    {
                        return HttpStatusCode.Unauthorized;
                    }

                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;

                }
            };


            Post["v1/requests/getlist/overdue/{capdo}"] = x =>
            {
                // capdo is parsed before the try, so a non-numeric value throws out of the route
                // instead of answering 400 here.
                int capdo = Int32.Parse("" + x.capdo);

                // Only levels 1 to 4 are accepted. For example, 0 or 5 answers 400 before the body
                // is read.
                if (capdo < 1 || capdo > 4)
                {
                    return HttpStatusCode.BadRequest;
                }

                getLogger().Info(String.Format("v1/requests/requests/getlist/overdue/{0}", capdo));

                try
                {

                    string rawbody = Request.Body.AsString();
                    // A body that is not a JSON object, or lacks apikey or user_id, throws and
                    // answers 400.
                    Dictionary<string, string> bodyinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawbody);
                    string apikey = bodyinfo["apikey"];
                    // user_id is only written to the log.
                    string userid = bodyinfo["user_id"];
                    getLogger().Info("   user_id " + userid);
                    if (apikey == BaseModule.APPAPI_APIKEY)
                    {


                        List<Dictionary<string, object>> requests = CoreEntMgr.requests_getList_Overdue(capdo);
                        // The list is wrapped in DataResult before serialization, unlike the
                        // portal routes, which return bare lists.
                        Response response = JsonConvert.SerializeObject(new DataResult<List<Dictionary<string, object>>>(requests));
                        response.ContentType = "application/json; charset=utf-8";
                        return response;

                    }
                    else
                    {
                        getLogger().Error("Invalid apikey " + apikey);
                        return HttpStatusCode.Unauthorized;
                    }

                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;

                }
            };

            Post["v1/requests/getlist/processing/{userid}/{capdo}"] = x =>
            {
                int capdo = Int32.Parse("" + x.capdo);
                // Both route values are parsed before the try, as in the overdue route.
                int userid = Int32.Parse("" + x.userid);

                if (capdo < 1 || capdo > 4)
                {
                    return HttpStatusCode.BadRequest;
                }

                getLogger().Info(String.Format("v1/requests/getlist/processing/{0}/{1}", userid, capdo));

                try
                {

                    string rawbody = Request.Body.AsString();
                    Dictionary<string, string> bodyinfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawbody);
                    string apikey = bodyinfo["apikey"];
                    string reqUserid = bodyinfo["user_id"];
                    getLogger().Info("   user_id " + reqUserid);
                    if (apikey == BaseModule.APPAPI_APIKEY )
                    {
                        // userid from the route and user_id from the body are only logged. The
                        // result is the same requests_getList_Overdue(capdo) list that the overdue
                        // route returns.
                        List<Dictionary<string, object>> requests = CoreEntMgr.requests_getList_Overdue(capdo);
                        Response response = JsonConvert.SerializeObject(new DataResult<List<Dictionary<string, object>>>(requests));
                        response.ContentType = "application/json; charset=utf-8";
                        return response;

                    }
                    else
                    {
                        getLogger().Error("Invalid apikey " + apikey);
                        return HttpStatusCode.Unauthorized;
                    }

                }
                catch (Exception e)
                {
                    getLogger().Error(e);
                    return HttpStatusCode.BadRequest;

                }
            };


            #endregion

        }


    }
}
