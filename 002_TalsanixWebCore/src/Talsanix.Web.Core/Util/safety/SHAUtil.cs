/*
 * Static helpers that return the SHA-256 and HMAC-SHA256 digests of UTF-8 text as lowercase hex
 * strings.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Talsanix.Web.Core.Util.safety
{
    public static class SHAUtil
    {
        #region 64位哈希加密
        /// <summary>
        /// 64位哈希加密
        /// </summary>
        public static string SHA256EncryptString(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            // The "64" in the name is the length of the hex string: 32 hash bytes make 64
            // characters for any input.
            byte[] hash = SHA256.Create().ComputeHash(bytes);

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }
            return builder.ToString();
        }
        #endregion

        #region 
        public static string HmacSHA256(string message, string secret)
        {
            // A null secret is treated as empty, so the HMAC is computed with an empty key instead
            // of failing.
            secret = secret ?? "";
            var encoding = new UTF8Encoding();
            byte[] keyByte = encoding.GetBytes(secret);
            byte[] messageBytes = encoding.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < hashmessage.Length; i++)
                {
                    builder.Append(hashmessage[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
        #endregion
    }
}
