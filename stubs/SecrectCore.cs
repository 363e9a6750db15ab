// Stand-in for SecrectCore: decrypts the setup body, AES-256-CBC with PKCS7 padding. The body is Base64,
// its first 16 bytes the IV; the key is 64 hex digits.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SecrectCore
{
    public static class SimpleAuthenticator
    {
        public static string Decrypt(string data, string key)
        {
            byte[] raw = Convert.FromBase64String(data.Trim());
            byte[] keyBytes = Enumerable.Range(0, key.Length / 2).Select(i => Convert.ToByte(key.Substring(2 * i, 2), 16)).ToArray();
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(keyBytes, raw.Take(16).ToArray()))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(raw, 16, raw.Length - 16));
            }
        }
    }
}
