using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Talsanix.Web.Core.Util.safety
{
    /// <summary>
    /// RSA 工具 (与 Java 端 Cipher 用法一致：PKCS#8 Base64 私钥，算法串如 RSA/ECB/PKCS1Padding)
    /// </summary>
    public static class RASUtil
    {
        /// <summary>
        /// 用私钥加密 (签名式加密，对方用公钥解密)，返回 Base64
        /// </summary>
        /// <param name="privateKey">Base64 编码的 PKCS#8 私钥</param>
        /// <param name="data">明文</param>
        /// <param name="transformation">算法，如 RSA/ECB/PKCS1Padding</param>
        /// <returns></returns>
        public static string EncryptWithPrivateKey(string privateKey, byte[] data, string transformation)
        {
            // The key must be Base64 of a PKCS#8 private key. Bad Base64 throws a FormatException
            // here.
            AsymmetricKeyParameter key = PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
            IBufferedCipher cipher = CipherUtilities.GetCipher(transformation);
            // Initialising for encryption with a private key produces output that the public key
            // opens.
            cipher.Init(true, key);
            // DoFinal handles a single RSA block, so with PKCS1Padding the data can be at most the
            // key size minus 11 bytes. For a 2048-bit key that is 245 bytes.
            return Convert.ToBase64String(cipher.DoFinal(data));
        }
    }
}
