using System;
using JWT.Algorithms;
using JWT.Builder;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;

namespace Talsanix.WebErp.Core.Util
{
    /// <summary>
    /// 登录凭证(JWT)：登录时签发，登录用户按凭证缓存(键为 BaseImpl.TokenCachePrefix+凭证，BaseImpl.user 按请求带的凭证取)
    /// </summary>
    public static class JwtSecureHelp
    {
        /// <summary>
        /// 签名密钥：appSettings JwtSecret，未配置时取默认连接串的MD5(每套部署各不相同)
        /// </summary>
        private static string Secret => WebConfigUtil.Get("JwtSecret", MD5Util.UserMd5(ConfigUtil.ConnectionString ?? ""));

        /// <summary>
        /// 为登录用户签发凭证
        /// </summary>
        public static string CreateToken(LoginUserInfo user, int seconds)
        {
            // exp is in Unix seconds. jti is random per token, so two tokens for the same user in
            // the same second still differ.
            return JwtBuilder.Create()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(Secret)
                .AddClaim("exp", DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds())
                .AddClaim("jti", Guid.NewGuid().ToString("N"))
                .AddClaim("uid", user.UserId)
                .AddClaim("uname", user.UserName)
                .AddClaim("sid", user.ServerId)
                .Encode();
        }

        /// <summary>
        /// 按凭证缓存登录用户
        /// </summary>
        public static void SetUserCache(LoginUserInfo user, int seconds)
        {
            // A user without a token is not cached. The entry expires after seconds.
            if (user == null || string.IsNullOrEmpty(user.Token)) return;
            CacheUtil.Set(BaseImpl.TokenCachePrefix + user.Token, user, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// 退出登录时移除凭证缓存
        /// </summary>
        public static void RemoveUserCache(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            CacheUtil.Remove(BaseImpl.TokenCachePrefix + token);
        }
    }
}
