/*
 * Drives the request routes that check appid and apikey, the encrypted setup route, the password
 * reset and the district list, seeding rows directly with Server.Sql. A per-instance tag serves as
 * app id, key, status and name, so assertions can pick out this test's rows among those left by
 * other tests.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCCAPI.Tests
{
    public class HandlerTests
    {
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 12);

        // AES-256-CBC with the setup key, the IV before the cipher text, all in Base64.
        private static string Encrypt(string text, string hexKey)
        {
            using (Aes aes = Aes.Create())
            {
                // Each pair of hex digits becomes one byte, so a 64-character key gives the 32
                // bytes AES-256 needs; for example "0a" becomes 10.
                aes.Key = Enumerable.Range(0, 32).Select(i => Convert.ToByte(hexKey.Substring(2 * i, 2), 16)).ToArray();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // Aes.Create makes a fresh random IV for each instance, so the IV is sent ahead of
                // the cipher text for the receiver to split off.
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        [Fact]
        public void SetupStoresTheAppsApikey()
        {
            // The encryption key is derived from the same tag that names the app in the route.
            string body = Encrypt("{\"apikey\":\"" + tag + "\"}", ApiSecure.getSetupEncryptionKey(tag));
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":1}"), Server.Call("POST", "1022/api/setup/" + tag, body));
            // A 200 from a route that checks appid and apikey shows that the decrypted key was
            // stored for the app.
            Assert.Equal(200, Server.Call("GET", "v1/requests/count/all", null, "appid", tag, "apikey", tag).Item1);
        }

        [Fact]
        public void CountAllCountsByStatusForAValidApp()
        {
            Server.Sql("INSERT INTO app VALUES ($1, $1)", tag);
            // Using the tag as the status means exactly these two rows fall into that group of the
            // count.
            Server.Sql("INSERT INTO request (status) VALUES ($1), ($1)", tag);
            var (status, rows) = Server.Call("GET", "v1/requests/count/all", null, "appid", tag, "apikey", tag);
            Assert.Equal(200, status);
            Assert.Equal(2, (int)JArray.Parse(rows).Single(r => (string)r["status"] == tag)["count"]);
            Assert.Equal(401, Server.Call("GET", "v1/requests/count/all", null, "appid", tag, "apikey", "wrong").Item1);
        }

        [Fact]
        public void XulyCapdoListsTheLevelsRequestsOfThatAccount()
        {
            Server.Sql("INSERT INTO app VALUES ($1, $1)", tag);
            int id = Server.AddRequest(tag, capdo: 3, acccode: tag);
            // The level-2 request of the same account must be left out of the level-3 list.
            Server.AddRequest(tag, capdo: 2, acccode: tag);
            string route = "v1/requests/xulycapdo/3/" + tag;
            Assert.Equal(new[] { id }, JArray.Parse(Server.Call("GET", route, null, "appid", tag, "apikey", tag).Item2).Select(r => (int)r["id"]));
            Assert.Equal(401, Server.Call("GET", route, null, "appid", tag, "apikey", "wrong").Item1);
        }

        [Fact]
        public void ResetPassSetsThePasswordOfAnExistingUser()
        {
            // A positive id makes -id negative, and the last call expects a negative id to answer
            // false.
            int id = new Random().Next(1000, int.MaxValue);
            Server.Sql("INSERT INTO users VALUES ($1, 'old')", id);
            // A blank new password is refused with 400.
            Assert.Equal(400, Server.Call("POST", "v1/user/resetpass/" + id, "", "apikey", "dev-apikey", "newpass", " ").Item1);
            Assert.Equal((200, "true"), Server.Call("POST", "v1/user/resetpass/" + id, "", "apikey", "dev-apikey", "newpass", tag, "sendSMS", "false"));
            Assert.Equal(tag, Server.Sql("SELECT password FROM users WHERE id = $1", id));
            Assert.Equal((200, "false"), Server.Call("POST", "v1/user/resetpass/" + (-id), "", "apikey", "dev-apikey", "newpass", tag));
        }

        [Fact]
        public void HuyenPhuongListsTheStoredRows()
        {
            Server.Sql("INSERT INTO dvhc VALUES ($1, 'P1')", tag);
            // The inserted row should appear in the list as a huyen/phuong object.
            Assert.Contains("{\"huyen\":\"" + tag + "\",\"phuong\":\"P1\"}", Server.Call("GET", "1022/api/v1/list/huyen_phuong").Item2);
        }
    }
}
