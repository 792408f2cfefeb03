using Talsanix.Data.Api.BLL;
using Talsanix.Web.Core.Util.safety;

namespace Talsanix.Data.Api.util
{
    /// <summary>
    /// 接口参数值加密，加密类型即 P_systemEventApiPmsTab.valueEncryptType
    /// </summary>
    public static class EncryptHelper
    {
        /// <summary>
        /// 按加密类型加密参数值：0 不加密，1 MD5，2 SHA256，3 HmacSHA256(密钥)，4 AES(密钥)，5 RSA 私钥加密(密钥为 Base64 私钥)
        /// </summary>
        /// <param name="value">参数值</param>
        /// <param name="valueEncryptType">加密类型</param>
        /// <param name="key">加密密钥【encryptKey】</param>
        /// <returns></returns>
        public static string Encrypt(string value, int valueEncryptType, string key)
        {
            // Types outside 1 to 5, including 0, return the value unchanged. The key is used only
            // by types 3, 4 and 5.
            switch (valueEncryptType)
            {
                case 1:
                    return MD5Util.StringToMD5Hash(value);
                case 2:
                    return SHAUtil.SHA256EncryptString(value);
                case 3:
                    return SHAUtil.HmacSHA256(value, key);
                case 4:
                    return AESUtil.Encrypt(value, key);
                case 5:
                    // RSA with the private key. The key is the Base64 private key held in
                    // encryptKey.
                    return EncryptByPrivateKey.RSAEncode(value, key);
                default:
                    return value;
            }
        }
    }
}
