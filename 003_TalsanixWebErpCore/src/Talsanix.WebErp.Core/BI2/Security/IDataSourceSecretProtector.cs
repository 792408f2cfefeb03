namespace Talsanix.WebErp.Core.BI2.Security
{
    /// <summary>
    /// 大屏外部数据源 DSN 字段级加密的门面。
    /// </summary>
    public interface IDataSourceSecretProtector
    {
        /// <summary>对 DSN 明文加密。</summary>
        byte[] Protect(string plaintext);

        /// <summary>解密信封。</summary>
        string Unprotect(byte[] envelope);

        /// <summary>当前写入使用的密钥版本标识。</summary>
        string KeyVersion { get; }
    }
}
