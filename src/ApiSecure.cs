/*
 * Derives a per-app setup key and decrypts setup payloads with it. getSetupEncryptionKey hashes a
 * fixed date's short-date text joined with the app id, and decryptText hands the data and that key
 * to SimpleAuthenticator.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using SecrectCore;

namespace HCCAPI
{
    public class ApiSecure
    {
        public static string getSetupEncryptionKey(string appid)
        {
            DateTime date = new DateTime(2019, 3, 10);
            // ToShortDateString follows the current thread culture, so the derived key changes if
            // the server's culture changes.
            var dateAsString = date.ToShortDateString();
            return GetStringSha256Hash(dateAsString + appid);
        }

        internal static string GetStringSha256Hash(string text)
        {
            if (String.IsNullOrEmpty(text))
                return String.Empty;

            using (var sha = new SHA256Managed())
            {
                byte[] textData = System.Text.Encoding.UTF8.GetBytes(text);
                byte[] hash = sha.ComputeHash(textData);
                // The 32 hash bytes become 64 uppercase hex digits once BitConverter's dashes are
                // removed.
                return BitConverter.ToString(hash).Replace("-", String.Empty);
            }
        }

        internal static string decryptText(string data, string key)
        {
            return SimpleAuthenticator.Decrypt(data, key);
        }
    }
}
