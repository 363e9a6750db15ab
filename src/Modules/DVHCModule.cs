/*
 * Registers two routes. In the setup route, an app posts its apikey encrypted with a key derived
 * from its app id. The list route returns its model to Nancy, which renders it through the
 * bootstrapper's JSON processor.
 */
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;
using System;

namespace HCCAPI.Modules
{
    public class DVHCModule : BaseModule
    {
        public DVHCModule()
        {

            Post["1022/api/setup/{appid}"] = x =>
            { 
                string appid = "" + x.appid;
              
                string setupEncryptionKey = ApiSecure.getSetupEncryptionKey(appid);

                string encryptedDataAsString = Request.Body.AsString();

                // Decryption runs before the try, so a failure here does not turn into the null
                // result below.
                string data = ApiSecure.decryptText(encryptedDataAsString, setupEncryptionKey);
  

                try
                {
                    var decodedData = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(data);
                    AppApiManager.setupAppApikey(CONNSTR, appid, decodedData["apikey"]);
                    return new DataResult<int>(1);
                }
                catch(Exception)
                {
                }

                // Reached when the decrypted text is not JSON, has no apikey key, or cannot be
                // stored.
                return null;
            };

            Get["1022/api/v1/list/huyen_phuong"] = x =>
            {
                return CoreEntMgr.dvhc_listHuyenPhuong();
            };

        }
    }
}
