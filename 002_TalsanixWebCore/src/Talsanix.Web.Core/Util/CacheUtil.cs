/*
 * Wraps the application-wide HttpRuntime.Cache with reads and writes that tolerate empty keys and
 * null values. Every entry sits in the one cache shared by all requests, so keys must be unique
 * across callers. Set always uses a fixed expiry time, while GetCacheItem can instead expire an
 * entry after a period with no access.
 */
using System;
using System.Web;
using System.Web.Caching;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 缓存工具 (应用程序缓存 HttpRuntime.Cache)
    /// </summary>
    public static class CacheUtil
    {
        private static Cache cache { get { return HttpRuntime.Cache; } }

        public static object Get(string key, object def)
        {
            // An empty or null key, a missing entry and an expired entry all give back def.
            if (string.IsNullOrEmpty(key)) return def;
            return cache.Get(key) ?? def;
        }

        /// <summary>
        /// 写入缓存, time 后过期 (空值不缓存)
        /// </summary>
        public static void Set(string key, object val, TimeSpan time)
        {
            if (string.IsNullOrEmpty(key)) return;
            // A null value removes whatever is stored under the key, because the cache cannot hold
            // null.
            if (val == null)
            {
                cache.Remove(key);
                return;
            }
            // Insert replaces an existing entry. With time of 5 minutes the entry expires five
            // minutes from now, however often it is read.
            cache.Insert(key, val, null, DateTime.Now.Add(time), Cache.NoSlidingExpiration);
        }

        /// <summary>
        /// 取缓存项, 没有时用 getValue 取值并缓存
        /// </summary>
        /// <param name="dependency">缓存依赖(可空)</param>
        /// <param name="sliding">是否按最后访问时间顺延过期</param>
        public static object GetCacheItem(string key, Func<object> getValue, TimeSpan time, CacheDependency dependency = null, bool sliding = false)
        {
            var val = cache.Get(key);
            if (val != null) return val;
            // A null result is not cached, so getValue runs again on the next call.
            val = getValue();
            if (val != null)
            {
                // With sliding, each read pushes expiry forward by time; otherwise expiry is fixed
                // at now plus time.
                if (sliding)
                    cache.Insert(key, val, dependency, Cache.NoAbsoluteExpiration, time);
                else
                    cache.Insert(key, val, dependency, DateTime.Now.Add(time), Cache.NoSlidingExpiration);
            }
            return val;
        }

        public static object Remove(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return cache.Remove(key);
        }
    }
}
