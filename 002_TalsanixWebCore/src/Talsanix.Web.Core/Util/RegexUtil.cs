using System.Text.RegularExpressions;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 常用正则表达式校验
    /// </summary>
    public static class RegexUtil
    {
        /// <summary>
        /// 弱密码校验
        /// </summary>
        public static Regex WeekPwdRegex
        {
            get
            {
                // Reads the WeekPwdReg setting and passes the pattern below as the default. A new
                // Regex is built on every read, so keep the instance when testing in a loop.
                string reg = WebConfigUtil.Get("WeekPwdReg", "(?=.*[0-9])(?=.*[a-zA-Z])(?=.*[^a-zA-Z0-9]).{8,18}");
                return new Regex(reg, RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);
            }
        }

        /// <summary>
        /// 是否含有汉字
        /// </summary>
        public static readonly Regex HasCNReg = new Regex(@"[\u4e00-\u9fa5]");

        /// <summary>
        /// 是否含有英文
        /// </summary>
        public static readonly Regex HasENReg = new Regex(@"[a-zA-Z]");

        /// <summary>
        /// 是否只有英文
        /// </summary>
        public static readonly Regex ENOnlyReg = new Regex(@"^[a-zA-Z]+$");

        /// <summary>
        /// 是否含有数字
        /// </summary>
        public static readonly Regex HasNumReg = new Regex(@"\d");

        /// <summary>
        /// 用户名
        /// 4~30个字符，可以是字母、数字、下划线、中文
        /// </summary>
        public static readonly Regex UserNameReg = new Regex(@"^[\w|\S|(\u4e00-\u9fa5)]{4,30}$");

        /// <summary>
        /// 登录密码
        /// 6~20位，可以是字母、数字、下划线、符号
        /// </summary>
        public static readonly Regex PasswordReg = new Regex(@"^[\w|\S]{6,20}$");

        /// <summary>
        /// 支付密码
        /// 6位纯数字
        /// </summary>
        public static readonly Regex PayPasswordReg = new Regex(@"^[\d]{6,6}$");

        /// <summary>
        /// 手机号
        /// </summary>
        public static readonly Regex PhoneReg = new Regex(@"^[0-9]{11,11}$");

        /// <summary>
        /// 数字
        /// </summary>
        public static readonly Regex NumberReg = new Regex(@"^[0-9]+$");

        /// <summary>
        /// 手机验证码，4位数字
        /// </summary>
        public static readonly Regex PhoneCodeReg = new Regex(@"^[0-9]{4,4}$");

        /// <summary>
        /// 系统验证码，4位数字或字母混合
        /// </summary>
        public static readonly Regex CheckCodeReg = new Regex(@"^[0-9a-zA-Z]{4,4}$");

        /// <summary>
        /// 邮箱
        /// </summary>
        public static readonly Regex EmailReg = new Regex(@"^[\w-]+(\.[\w-]+)*@[\w-]+(\.[\w-]+)+$");

        /// <summary>
        /// 时间表达式
        /// </summary>
        public static readonly Regex TimeReg = new Regex(@"^2([0-9]{3})([\-|\/|\:]{1})([0-9]{1,2})([\-|\/|\:]{1})([0-9]{1,2})$");
    }
}
