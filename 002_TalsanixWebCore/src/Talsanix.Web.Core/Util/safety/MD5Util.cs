/*
 * Produces MD5 hex digests and a DES encrypt/decrypt pair. The 8-byte DES key comes from the MD5
 * of a key string. DesKey turns a key string, or DefaultKey when it is null or empty, into the
 * same bytes on both sides. A value encrypted with key k therefore decrypts only with k, or with
 * another empty value when k was empty. Encrypt outputs uppercase hex, and Decrypt parses exactly
 * that form.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talsanix.Web.Core.Util.safety
{
    /// <summary>
    /// MD5 摘要与基于MD5密钥的 DES 加解密
    /// </summary>
    public static class MD5Util
    {
        /// <summary>
        /// 未给密钥时使用的密钥 (加密、解密两端一致)
        /// </summary>
        private const string DefaultKey = "YOUR_ENCRYPTION_KEY";

        /// <summary>
        /// 字符串的 MD5 (32位小写十六进制, UTF-8)
        /// </summary>
        public static string StringToMD5Hash(string str)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(str ?? ""));
                var sb = new StringBuilder(32);
                // "x2" writes two lowercase hex digits per byte, so the 16-byte digest becomes 32
                // characters.
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// 用户密码、缓存键的 MD5 (32位大写)
        /// </summary>
        public static string UserMd5(string str)
        {
            // Same digest as StringToMD5Hash, only uppercased, so the two outputs differ only in
            // letter case.
            return StringToMD5Hash(str).ToUpper();
        }

        private static byte[] DesKey(string key)
        {
            // The key string is hashed with UserMd5 and the first 8 uppercase hex characters are
            // taken as ASCII bytes. A null and an empty key both map to DefaultKey, so they give
            // identical keys.
            return Encoding.ASCII.GetBytes(UserMd5(string.IsNullOrEmpty(key) ? DefaultKey : key).Substring(0, 8));
        }

        /// <summary>
        /// DES 加密, 返回大写十六进制
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                // Decrypt sets Key and IV the same way. Changing this on one side only breaks
                // round trips.
                des.Key = des.IV = DesKey(key);
                var input = Encoding.UTF8.GetBytes(text ?? "");
                using (var ms = new MemoryStream())
                {
                    // Disposing the CryptoStream writes the final padded block, so ms.ToArray must
                    // be read after this using ends.
                    using (var cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(input, 0, input.Length);
                    }
                    var sb = new StringBuilder();
                    foreach (var b in ms.ToArray()) sb.Append(b.ToString("X2"));
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// DES 解密 (Encrypt 的逆过程)
        /// </summary>
        public static string Decrypt(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Two hex characters make one byte. With an odd length the last character is ignored,
            // and a non-hex pair throws FormatException.
            var input = new byte[text.Length / 2];
            for (int i = 0; i < input.Length; i++)
                input[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            using (var des = new DESCryptoServiceProvider())
            {
                des.Key = des.IV = DesKey(key);
                using (var ms = new MemoryStream())
                {
                    // Disposing flushes the last block and removes the padding. A wrong key or a
                    // damaged text may throw at this point.
                    using (var cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(input, 0, input.Length);
                    }
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }
}
