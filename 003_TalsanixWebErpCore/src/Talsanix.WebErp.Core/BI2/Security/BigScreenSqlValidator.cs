/*
 * Checks bigscreen SQL by parsing it with the ScriptDom T-SQL 110 parser, requiring exactly one
 * batch holding one SELECT, then walking that statement with a visitor. The visitor collects
 * explicit database names, parameter names and flags for external or linked-server access, and
 * these are compared against the allowed database list. The same file holds an envelope protector
 * for data source credentials, which combines RSA-OAEP key transport, AES-256-CBC and HMAC-SHA256.
 * It also holds a wrapper that loads that protector lazily from a certificate found by thumbprint
 * and passes every Protect and Unprotect call to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Talsanix.WebErp.Core.BI2.Security
{
    /// <summary>静态 SQL 校验器：只允许单批次、单条 SELECT/CTE 查询，并检查跨库与外部数据访问。</summary>
    public sealed class BigScreenSqlValidator
    {
        /// <summary>
        /// Errors accumulate in the result. Structural failures return at once, while the later
        /// checks (INTO, databases, external and linked access) each add their own error, so one
        /// call reports all of them. Parameter names are filled in even when errors exist.
        /// </summary>
        public SqlValidationResult Validate(string sql, System.Collections.Generic.IEnumerable<string> allowedDatabases)
        {
            var result = new SqlValidationResult();
            if (string.IsNullOrWhiteSpace(sql)) { result.Errors.Add("SQL 不能为空。"); return result; }
            // The true argument makes the parser treat double-quoted text as identifiers.
            var parser = new TSql110Parser(true);
            System.Collections.Generic.IList<ParseError> parseErrors;
            TSqlFragment fragment;
            using (var reader = new System.IO.StringReader(sql)) fragment = parser.Parse(reader, out parseErrors);
            foreach (var error in parseErrors) result.Errors.Add(string.Format("SQL 语法错误（行 {0}，列 {1}）：{2}", error.Line, error.Column, error.Message));
            // Stops after syntax errors, because the parsed fragment cannot be relied on to
            // inspect.
            if (parseErrors.Count > 0) return result;
            var script = fragment as TSqlScript;
            // Text split by GO produces more than one batch and is rejected here.
            if (script == null || script.Batches.Count != 1) { result.Errors.Add("只允许单批次查询。"); return result; }
            var batch = script.Batches[0];
            if (batch.Statements.Count != 1) { result.Errors.Add("只允许单条 SELECT/CTE 查询。"); return result; }
            var select = batch.Statements[0] as SelectStatement;
            if (select == null) { result.Errors.Add("只允许 SELECT/CTE，不允许 DDL、DML 或 EXEC。"); return result; }
            if (select.Into != null) result.Errors.Add("不允许 SELECT INTO 或临时表。");
            // A null list becomes an empty set, so any explicit database prefix then fails.
            // Matching ignores case, and names without a database part are never collected, so
            // they always pass.
            var allowed = new HashSet<string>(allowedDatabases ?? System.Linq.Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var visitor = new QueryInspectionVisitor();
            select.Accept(visitor);
            foreach (var database in visitor.DatabaseNames)
                if (!allowed.Contains(database)) result.Errors.Add("不允许访问未授权跨库对象：" + database + "。");
            if (visitor.HasExternalDataAccess) result.Errors.Add("不允许 OPENROWSET、OPENQUERY 或外部数据源访问。");
            if (visitor.HasLinkedServerAccess) result.Errors.Add("不允许访问链接服务器。");
            // The set has already removed names differing only in case (such as @Id and @id),
            // keeping the first seen. The names are sorted with the default string comparer.
            foreach (var parameter in visitor.ParameterNames.OrderBy(name => name)) result.ParameterNames.Add(parameter);
            return result;
        }

        /// <summary>
        /// Each override calls base so the walk continues into child nodes, which means subqueries,
        /// CTEs and joins inside the single SELECT are inspected as well.
        /// </summary>
        private sealed class QueryInspectionVisitor : TSqlConcreteFragmentVisitor
        {
            private readonly HashSet<string> _databaseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _parameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public IEnumerable<string> DatabaseNames { get { return _databaseNames; } }
            public IEnumerable<string> ParameterNames { get { return _parameterNames; } }
            public bool HasExternalDataAccess { get; private set; }
            public bool HasLinkedServerAccess { get; private set; }

            public override void ExplicitVisit(NamedTableReference node)
            {
                // Only an explicit database part is recorded. For example, OtherDb.dbo.T adds
                // OtherDb, while dbo.T adds nothing.
                if (node.SchemaObject != null && node.SchemaObject.DatabaseIdentifier != null && !string.IsNullOrWhiteSpace(node.SchemaObject.DatabaseIdentifier.Value)) _databaseNames.Add(node.SchemaObject.DatabaseIdentifier.Value);
                // A server identifier appears only in a four-part name, which marks linked-server
                // access.
                if (node.SchemaObject != null && node.SchemaObject.ServerIdentifier != null) HasLinkedServerAccess = true;
                base.ExplicitVisit(node);
            }
            public override void ExplicitVisit(SchemaObjectFunctionTableReference node)
            {
                if (node.SchemaObject != null && node.SchemaObject.DatabaseIdentifier != null && !string.IsNullOrWhiteSpace(node.SchemaObject.DatabaseIdentifier.Value)) _databaseNames.Add(node.SchemaObject.DatabaseIdentifier.Value);
                if (node.SchemaObject != null && node.SchemaObject.ServerIdentifier != null) HasLinkedServerAccess = true;
                base.ExplicitVisit(node);
            }
            public override void ExplicitVisit(OpenRowsetTableReference node) { HasExternalDataAccess = true; base.ExplicitVisit(node); }
            public override void ExplicitVisit(OpenQueryTableReference node) { HasExternalDataAccess = true; base.ExplicitVisit(node); }
            /// <summary>
            /// Ad hoc data source references count as external access, as do OPENROWSET and
            /// OPENQUERY.
            /// </summary>
            public override void ExplicitVisit(AdHocTableReference node) { HasExternalDataAccess = true; base.ExplicitVisit(node); }
            public override void ExplicitVisit(VariableReference node)
            {
                var name = node.Name ?? string.Empty;
                // Strips the leading '@', so "@from" is recorded as "from".
                if (name.StartsWith("@", StringComparison.Ordinal)) name = name.Substring(1);
                if (!string.IsNullOrWhiteSpace(name)) _parameterNames.Add(name);
                base.ExplicitVisit(node);
            }
        }
    }

    /// <summary>
    /// RSA-OAEP + AES-256-CBC + HMAC-SHA256 信封。RSA 携带会话密钥，
    /// AES 保护可变长度凭据，HMAC 进行绑定完整性校验。
    /// </summary>
    public sealed class RsaSecretProtector : IDataSourceSecretProtector
    {
        private readonly RSACryptoServiceProvider _rsa;
        /// <summary>
        /// Holds the RSA key used for every envelope, and stores the version label callers attach
        /// to what it produces.
        /// </summary>
        public RsaSecretProtector(RSACryptoServiceProvider rsa, string keyVersion)
        {
            if (rsa == null) throw new ArgumentNullException("rsa");
            if (string.IsNullOrWhiteSpace(keyVersion)) throw new ArgumentException("密钥版本不能为空。", "keyVersion");
            _rsa = rsa;
            KeyVersion = keyVersion;
        }
        public string KeyVersion { get; private set; }
        /// <summary>
        /// The envelope is a 4-byte ASCII marker, version byte 1, three length-prefixed blocks (the
        /// RSA-encrypted 64 bytes of key material, the IV and the ciphertext), then a 32-byte HMAC
        /// over all of the preceding bytes. New AES and HMAC keys and a new IV are made on every
        /// call, so the same plaintext encrypts differently each time. Null is encrypted as an
        /// empty string.
        /// </summary>
        public byte[] Protect(string plaintext)
        {
            var aesKey = RandomBytes(32);
            var hmacKey = RandomBytes(32);
            var sessionMaterial = aesKey.Concat(hmacKey).ToArray();
            // The true argument selects OAEP padding, and the 64 bytes must fit within the RSA
            // key's capacity for that padding.
            var encryptedKey = _rsa.Encrypt(sessionMaterial, true);

            byte[] iv, ciphertext;
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = aesKey;
                aes.GenerateIV();
                iv = aes.IV;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(plaintext ?? string.Empty);
                    ciphertext = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                }
            }

            var authenticated = BuildAuthenticated(encryptedKey, iv, ciphertext);
            byte[] tag;
            // The tag is computed over the encrypted output, including the header and the wrapped
            // key, so altering any of them changes it.
            using (var hmac = new HMACSHA256(hmacKey)) tag = hmac.ComputeHash(authenticated);
            return authenticated.Concat(tag).ToArray();
        }

        public string Unprotect(byte[] envelope)
        {
            // The minimum is 49 bytes: 4 for the marker, 1 for the version, three 4-byte lengths
            // and the 32-byte tag.
            if (envelope == null || envelope.Length < 49)
                throw new CryptographicException("连接凭据密文格式无效。");

            byte[] encryptedKey, iv, ciphertext;
            int authenticatedLength;
            try
            {
                using (var stream = new System.IO.MemoryStream(envelope, false))
                using (var reader = new System.IO.BinaryReader(stream))
                {
                    if (!FixedTimeEquals(reader.ReadBytes(Magic.Length), Magic) || reader.ReadByte() != 1) throw new CryptographicException("连接凭据密文版本无效。");
                    // The upper limits are checked before anything is read, which bounds
                    // allocation: 8192 bytes for the key, 64 for the IV and 16 MiB for the
                    // ciphertext.
                    encryptedKey = ReadBlock(reader, 8192);
                    iv = ReadBlock(reader, 64);
                    ciphertext = ReadBlock(reader, 16 * 1024 * 1024);
                    // The stream position after the third block is where the authenticated part
                    // ends, and exactly 32 tag bytes must follow it.
                    authenticatedLength = checked((int)stream.Position);
                    if (envelope.Length - authenticatedLength != 32) throw new CryptographicException("连接凭据密文长度无效。");
                }
            }
            catch (CryptographicException) { throw; }
            catch (Exception error) { throw new CryptographicException("连接凭据密文格式无效。", error); }

            byte[] sessionMaterial;
            try { sessionMaterial = _rsa.Decrypt(encryptedKey, true); }
            catch (Exception error) { throw new CryptographicException("无法使用部署证书解密连接凭据。", error); }
            if (sessionMaterial.Length != 64) throw new CryptographicException("连接凭据密钥材料无效。");
            var aesKey = sessionMaterial.Take(32).ToArray();
            var hmacKey = sessionMaterial.Skip(32).Take(32).ToArray();
            var actualTag = envelope.Skip(authenticatedLength).Take(32).ToArray();
            byte[] expectedTag;
            // The HMAC is checked before AES runs, so a tampered envelope is rejected before any
            // padding is processed.
            using (var hmac = new HMACSHA256(hmacKey)) expectedTag = hmac.ComputeHash(envelope, 0, authenticatedLength);
            if (!FixedTimeEquals(expectedTag, actualTag)) throw new CryptographicException("连接凭据密文完整性校验失败。");

            try
            {
                using (var aes = new AesCryptoServiceProvider())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = aesKey;
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var plaintext = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                        return System.Text.Encoding.UTF8.GetString(plaintext);
                    }
                }
            }
            catch (Exception error) { throw new CryptographicException("连接凭据解密失败。", error); }
        }

        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("BI2S");
        private static byte[] BuildAuthenticated(byte[] encryptedKey, byte[] iv, byte[] ciphertext)
        {
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write((byte)1);
                WriteBlock(writer, encryptedKey);
                WriteBlock(writer, iv);
                WriteBlock(writer, ciphertext);
                writer.Flush();
                return stream.ToArray();
            }
        }
        /// <summary>
        /// BinaryWriter writes the length as a little-endian Int32, followed by the raw bytes,
        /// which is the layout ReadBlock expects.
        /// </summary>
        private static void WriteBlock(System.IO.BinaryWriter writer, byte[] value) { writer.Write(value.Length); writer.Write(value); }
        private static byte[] ReadBlock(System.IO.BinaryReader reader, int maximumLength)
        {
            var length = reader.ReadInt32();
            // Zero-length blocks are rejected. Protect never writes one, because PKCS7 output is
            // always at least one 16-byte block.
            if (length < 1 || length > maximumLength) throw new CryptographicException("连接凭据密文区段长度无效。");
            var value = reader.ReadBytes(length);
            if (value.Length != length) throw new CryptographicException("连接凭据密文不完整。");
            return value;
        }
        private static byte[] RandomBytes(int length) { var bytes = new byte[length]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return bytes; }
        /// <summary>
        /// Visits every index up to the longer length, treating missing bytes as 0 and folding the
        /// length difference into diff, so arrays of different lengths never compare equal.
        /// </summary>
        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            var diff = left.Length ^ right.Length;
            var length = Math.Max(left.Length, right.Length);
            for (int i = 0; i < length; i++) { byte a = i < left.Length ? left[i] : (byte)0; byte b = i < right.Length ? right[i] : (byte)0; diff |= a ^ b; }
            return diff == 0;
        }
    }

    /// <summary>
    /// 通过证书指纹加载带私钥的部署证书，使用 CryptoAPI 的 RSACryptoServiceProvider。
    /// </summary>
    public sealed class CertificateSecretProtector : IDataSourceSecretProtector
    {
        private readonly string _thumbprint;
        private readonly System.Security.Cryptography.X509Certificates.StoreLocation _storeLocation;
        private readonly Lazy<RsaSecretProtector> _inner;
        public CertificateSecretProtector(string thumbprint) : this(thumbprint, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine) { }
        public CertificateSecretProtector(string thumbprint, string storeLocation) : this(thumbprint, ParseStoreLocation(storeLocation)) { }
        private CertificateSecretProtector(string thumbprint, System.Security.Cryptography.X509Certificates.StoreLocation storeLocation)
        {
            // Spaces are removed and letters upper-cased, so "ab cd" becomes "ABCD". The result is
            // also used as the KeyVersion.
            _thumbprint = (thumbprint ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            _storeLocation = storeLocation;
            // The certificate is loaded once, on the first Protect or Unprotect call, with
            // concurrent first calls sharing one load. If Load throws, Lazy keeps that exception
            // and throws it again on later calls.
            _inner = new Lazy<RsaSecretProtector>(Load, LazyThreadSafetyMode.ExecutionAndPublication);
        }
        /// <summary>
        /// Returns the thumbprint without loading the certificate.
        /// </summary>
        public string KeyVersion { get { return _thumbprint; } }
        public byte[] Protect(string plaintext) { return _inner.Value.Protect(plaintext); }
        public string Unprotect(byte[] envelope) { return _inner.Value.Unprotect(envelope); }

        private RsaSecretProtector Load()
        {
            if (_thumbprint.Length == 0) throw new InvalidOperationException("缺少 BI2.SecretCertificateThumbprint 配置。");
            var certificate = FindCertificate(_thumbprint, _storeLocation);
            var rsa = certificate.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider;
            // Reset releases the certificate's resources before the error is thrown.
            if (rsa == null) { certificate.Reset(); throw new InvalidOperationException("BI2 部署证书必须包含可访问的 RSA 私钥。"); }
            return new RsaSecretProtector(rsa, _thumbprint);
        }
        private static System.Security.Cryptography.X509Certificates.StoreLocation ParseStoreLocation(string value)
        {
            // A blank value selects LocalMachine.
            if (string.IsNullOrWhiteSpace(value) || value.Equals(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine.ToString(), StringComparison.OrdinalIgnoreCase)) return System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
            if (value.Equals(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser.ToString(), StringComparison.OrdinalIgnoreCase)) return System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser;
            throw new ArgumentException("BI2.SecretCertificateStoreLocation 只允许 LocalMachine 或 CurrentUser。", "storeLocation");
        }
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 FindCertificate(string thumbprint, System.Security.Cryptography.X509Certificates.StoreLocation storeLocation)
        {
            var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, storeLocation);
            try
            {
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                // Passing false means expired or untrusted certificates still match. The first
                // match is used.
                var matched = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint, false);
                if (matched.Count == 0) throw new InvalidOperationException("在 " + storeLocation + " 证书库中找不到 BI2 连接凭据部署证书：" + thumbprint + "。");
                // A copy is returned so it stays usable after the store is closed in finally.
                return new System.Security.Cryptography.X509Certificates.X509Certificate2(matched[0]);
            }
            finally { store.Close(); }
        }
    }
}
