/*
 * Caches the return value of an intercepted method and replays it on later calls. OnInvoke builds
 * a key from the method name, the arguments and the connection in use, looks it up in CacheUtil,
 * and runs the real method only on a miss, storing its result for a set time.
 */
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Talsanix.Web.Core.Attributes
{
    [Serializable, HasInheritedAttribute]
    public class CacheAttribute : MethodInterceptionAspect
    {
        /// <summary>
        /// Lifetime in minutes. TimeSpan(0, 0, ExpirationPeriod, 0) is days, hours, minutes,
        /// seconds, so the default of 30 gives 30 minutes.
        /// </summary>
        public int ExpirationPeriod = 30;

        public bool AlwaysCache { get; set; } = false;
        public bool SqlDep;
        public string SqlDepCmd;
        public string ConStr;

        public override void OnInvoke(MethodInterceptionArgs args)
        {

            TimeSpan time = new TimeSpan(0, 0, ExpirationPeriod, 0);
            // Unless AlwaysCache is set or the "Cache" setting reads as true, entries live only 10
            // seconds instead of ExpirationPeriod minutes.
            if (!AlwaysCache && !WebConfigUtil.Get("Cache", "").ToLower().ToBoolean())
            {
                time = new TimeSpan(0, 0, 0, 10);
            }

            string conStr = ConfigUtil.ConnectionString;
            // When the intercepted instance is a BaseImpl with an operator, its connection string
            // and driver flag go into the key, so calls against different databases get separate
            // entries.
            var db = args.Instance as BaseImpl;
            bool isWinDriver = true;
            if (db != null && db.dbOperator != null)
            {
                conStr = db.dbOperator.ConnectionString;
                isWinDriver = db.IsWindowsDirver;
            }
            string key = GetCacheKey(args.Method.Name, args.Arguments.ToList(), conStr, isWinDriver);

            object ret = CacheUtil.Get(key, null);

            // A null result counts as a miss, so a method that returns null runs again on every
            // call.
            if (ret != null)
            {
                args.ReturnValue = ret;
                return;
            }
            else
            {
                base.OnInvoke(args);
                CacheUtil.Set(key, args.ReturnValue, time);
            }

        }

        /// <summary>
        /// The key holds only the method name, not the declaring type, and each argument's ToString
        /// with "&lt;Null&gt;" for null. For example, GetUser(5, null) on connection "c" gives
        /// "GetUser_(5_&lt;Null&gt;)_c_True" before MD5Util.UserMd5 hashes it. Arguments with the
        /// same ToString text share an entry.
        /// </summary>
        static string GetCacheKey(string methodname, IEnumerable<object> arguments, string conStr, bool winDriv)
        {
            return MD5Util.UserMd5(string.Format("{0}_({1})_{2}_{3}", methodname, string.Join("_", arguments.Select(x =>
               (x != null ? x.ToString() : "<Null>"))), conStr, winDriv));
        }
    }


}
