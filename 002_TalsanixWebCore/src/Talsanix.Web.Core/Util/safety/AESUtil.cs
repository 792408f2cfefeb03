/*
 * Encrypts text with AES (ECB mode, PKCS7 padding) and returns Base64. KeyBytes fits the UTF-8
 * bytes of the key string to an AES key size. MobileEncrypt uses the same routine with a key read
 * from app settings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Talsanix.Web.Core.Util.safety
{
    /// <summary>
    /// AES 加密 (ECB, PKCS7, 密钥为 UTF-8 字节补零到16/24/32位, 结果 Base64)
    /// </summary>
    public static class AESUtil
    {
        private static byte[] KeyBytes(string key)
        {
            var raw = Encoding.UTF8.GetBytes(key ?? "");
            // The size comes from the UTF-8 byte count. A 10-byte key is zero-padded to 16, a
            // 20-byte key to 24, and a 40-byte key is cut to its first 32 bytes. A null key is
            // treated as "".
            int len = raw.Length <= 16 ? 16 : raw.Length <= 24 ? 24 : 32;
            var bytes = new byte[len];
            Array.Copy(raw, bytes, Math.Min(raw.Length, len));
            return bytes;
        }

        public static string Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = KeyBytes(key);
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                var input = Encoding.UTF8.GetBytes(text ?? "");
                using (var enc = aes.CreateEncryptor())
                {
                    // PKCS7 padding always adds bytes, so an empty text still gives one 16-byte
                    // block, which is 24 Base64 characters.
                    return Convert.ToBase64String(enc.TransformFinalBlock(input, 0, input.Length));
                }
            }
        }

        /// <summary>
        /// 用手机端约定的密钥 (appSettings: MobileAesKey) 加密
        /// </summary>
        public static string MobileEncrypt(string text)
        {
            // The key setting is read again on every call.
            return Encrypt(text, WebConfigUtil.Get("MobileAesKey", ""));
        }
    }
}
