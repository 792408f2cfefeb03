/*
 * Holds the timing and on/off rules for an exclusive edit lease. A holder renews every 15 seconds,
 * and a lease counts as expired once more than 60 seconds have passed since its last renewal, so a
 * few missed heartbeats are tolerated. All times are taken as UTC and are never converted.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Leases
{
    /// <summary>
    /// 集中定义独占编辑租约的心跳间隔、过期时长和开关解释。
    /// </summary>
    public sealed class EditLeasePolicy
    {
        public TimeSpan HeartbeatInterval
        {
            get { return TimeSpan.FromSeconds(15); }
        }

        public TimeSpan Expiry
        {
            get { return TimeSpan.FromSeconds(60); }
        }

        public DateTime NextExpiry(DateTime nowUtc)
        {
            return nowUtc.Add(Expiry);
        }

        public bool IsExpired(DateTime lastRenewedAtUtc, DateTime nowUtc)
        {
            // The test is strictly greater than, so a renewal exactly 60 seconds old is still
            // live.
            return nowUtc - lastRenewedAtUtc > Expiry;
        }

        /// <summary>
        /// 统一解释独占编辑租约开关。未配置或为 Auto 时跟随 HTTP debug 编译标记，
        /// 显式布尔值按其含义解释，其余值按独占处理。
        /// </summary>
        public bool IsEnforced(string setting, bool debuggingEnabled)
        {
            // Null and whitespace both become empty here, so they reach the Auto branch below.
            string value = (setting ?? string.Empty).Trim();
            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Blank or Auto enforces the lease only when debugging is off. For example, a null
            // setting with debuggingEnabled true gives false.
            if (value.Length == 0 || string.Equals(value, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                return !debuggingEnabled;
            }
            // Any unrecognised value, such as "maybe", enforces the lease.
            return true;
        }
    }
}
