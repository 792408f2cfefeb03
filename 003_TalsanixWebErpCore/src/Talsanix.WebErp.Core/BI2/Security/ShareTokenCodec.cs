/*
 * Creates and checks share-link secrets. A token is 32 random bytes in base64url, with an optional
 * "s<id>." server prefix. Callers store the token's SHA-256 hash and, if a password is given, a
 * 16-byte salt with a PBKDF2 hash of 100000 iterations. Verification recomputes both values and
 * compares every byte. TryGetServerId reads the prefix back for BiModuleMenuSharePolicy.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Talsanix.WebErp.Core.BI2.Security
{
    /// <summary>表示新建共享链接时需要持久化的令牌和密码派生信息。</summary>
    public sealed class ShareSecret
    {
        public string Token { get; set; }
        public string TokenHash { get; set; }
        public byte[] PasswordSalt { get; set; }
        public byte[] PasswordHash { get; set; }
    }

    /// <summary>
    /// 生成并校验共享令牌：SHA-256 令牌哈希与 PBKDF2-SHA1 密码字段。
    /// </summary>
    public sealed class ShareTokenCodec
    {
        private const int PasswordIterations = 100000;
        public ShareSecret Create(string password) { return Create(password, null); }
        public ShareSecret Create(string password, int? serverId)
        {
            var raw = RandomBytes(32);
            // 32 bytes give 43 base64url characters once the '=' padding is trimmed.
            var token = Base64Url(raw);
            if (serverId.HasValue)
            {
                if (serverId.Value <= 0) throw new ArgumentOutOfRangeException("serverId");
                // For example, server 7 gives "s7.<43 chars>". The hash covers the prefix, so
                // changing the prefix breaks verification.
                token = "s" + serverId.Value + "." + token;
            }
            var secret = new ShareSecret { Token = token, TokenHash = HashToken(token) };
            // A null or empty password leaves the salt and hash null.
            if (!string.IsNullOrEmpty(password))
            {
                secret.PasswordSalt = RandomBytes(16);
                secret.PasswordHash = DerivePassword(password, secret.PasswordSalt);
            }
            return secret;
        }
        public bool TryGetServerId(string token, out int serverId)
        {
            serverId = 0;
            var value = (token ?? string.Empty).Trim();
            var marker = value.IndexOf('.');
            // Requiring the dot at index 2 or later ensures at least one character lies between
            // 's' and '.'.
            if (marker < 2 || value[0] != 's') return false;
            int parsed;
            // "s12.abc" gives 12, while "s0.abc", "s12." and "sx.abc" all return false.
            if (!int.TryParse(value.Substring(1, marker - 1), out parsed) || parsed <= 0 || marker == value.Length - 1) return false;
            serverId = parsed;
            return true;
        }
        public bool VerifyToken(string token, string expectedHash)
        {
            return FixedTimeEquals(Encoding.UTF8.GetBytes(HashToken(token ?? string.Empty)), Encoding.UTF8.GetBytes(expectedHash ?? string.Empty));
        }
        public bool VerifyPassword(string password, byte[] salt, byte[] expectedHash)
        {
            // With no stored salt or hash, only a null or empty password passes.
            if (salt == null || expectedHash == null) return string.IsNullOrEmpty(password);
            return FixedTimeEquals(DerivePassword(password ?? string.Empty, salt), expectedHash);
        }
        public string HashToken(string token)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? string.Empty)));
        }
        private static byte[] DerivePassword(string password, byte[] salt)
        {
            // This constructor uses HMAC-SHA1 and takes 32 bytes of output.
            using (var derive = new Rfc2898DeriveBytes(password, salt, PasswordIterations)) return derive.GetBytes(32);
        }
        private static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }
        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            int diff = left.Length ^ right.Length;
            var length = Math.Max(left.Length, right.Length);
            for (int i = 0; i < length; i++) { byte a = i < left.Length ? left[i] : (byte)0; byte b = i < right.Length ? right[i] : (byte)0; diff |= a ^ b; }
            return diff == 0;
        }
    }
}
