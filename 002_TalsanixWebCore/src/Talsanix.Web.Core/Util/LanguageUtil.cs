/*
 * Looks up localized message text from embedded resources in the assembly that holds Language_CN.
 * The resource manager is built lazily from WebConfigUtil.language on first lookup, unless
 * SetLanguage has already replaced it. Every later GetString call and every message property uses
 * whichever manager is current at that moment. Translate builds on GetString: it fills in format
 * arguments, and it falls back to the key itself when no text is found.
 */
using System.Resources;
using Talsanix.Web.Core.Resource;

namespace Talsanix.Web.Core.Util
{
    public static class LanguageUtil
    {
        /// <summary>
        /// Shared by all callers; replaced by SetLanguage or created on demand by lrm.
        /// </summary>
        static ResourceManager _lrm = null; //语言资源资源对象
        internal static readonly string _defaultLanguage = "Language_CN";
        static ResourceManager lrm
        {
            // The base name is the namespace of Language_CN plus the configured language. With
            // language "Language_EN", for example, it reads the resources named
            // <namespace>.Language_EN.
            get { return _lrm ?? (_lrm = new ResourceManager(string.Format("{0}.{1}", typeof(Language_CN).Namespace, WebConfigUtil.language), typeof(Language_CN).Assembly)); }
        }
        public static void SetLanguage(string lgname)
        {
            // lgname must not be null. "en" in any letter case selects Language_EN, and every
            // other value, "cn" included, selects Language_CN.
            string lgckey = "Language_";
            switch (lgname.ToLower())
            {
                case "en": lgckey += "EN"; break;
                case "cn": lgckey += "CN"; break;
                default: lgckey += "CN"; break;
            }
            // The namespace is written out here, so it must match the namespace of Language_CN for
            // the lookup to find the embedded resources.
            string resname = string.Format("Talsanix.Web.Core.Resource.{0}", lgckey);
            // A new manager is built only when the base name changes, so repeated calls with the
            // same language keep the existing instance.
            if (_lrm == null || _lrm.BaseName != resname)
            {
                _lrm = new ResourceManager(resname, typeof(Language_CN).Assembly);
            }
        }
        public static string GetString(string key)
        {
            try
            {
                // ResourceManager returns null for a key that has no entry. Any exception thrown
                // during the lookup is swallowed and gives an empty string instead.
                return lrm.GetString(key);
            }
            catch { return ""; }
        }
        /// <summary>
        /// 取资源文本并代入参数; 资源中没有该键时返回键名与参数
        /// </summary>
        public static string Translate(string key, params object[] args)
        {
            // Example: when "X" has no text, Translate("X", 1, 2) returns "X:1,2". When the text
            // is "Hi {0}", Translate with argument 5 returns "Hi 5".
            var text = GetString(key);
            if (string.IsNullOrEmpty(text))
                return args == null || args.Length == 0 ? key : key + ":" + string.Join(",", args);
            // Text with placeholders but no arguments is returned with the placeholders left as
            // they are.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
        #region 指定的资源字段
        #region 通用信息提示
        /// <summary>
        /// Fail
        /// </summary>
        public static string Fail
        {
            // Each property in these regions reads the resource entry of the same name on every
            // access, so it follows the language in effect at that moment. A key with no entry
            // gives null.
            get { return GetString("Fail"); }
        }
        /// <summary>
        /// 无效的参数
        /// </summary>
        public static string InvalidParameter
        {
            get { return GetString("InvalidParameter"); }
        }
        /// <summary>
        /// 无效的SQL
        /// </summary>
        public static string InvalidSql
        {
            get { return GetString("InvalidSql"); }
        }
        /// <summary>
        /// 加载失败
        /// </summary>
        public static string LoadFailed
        {
            get { return GetString("LoadFailed"); }
        }
        /// <summary>
        /// 用户名或密码错误
        /// </summary>
        public static string NameOrPwdError
        {
            get { return GetString("NameOrPwdError"); }
        }
        /// <summary>
        /// 服务器发生错误
        /// </summary>
        public static string ServerError
        {
            get { return GetString("ServerError"); }
        }
        /// <summary>
        /// 您输入的旧密码不正确
        /// </summary>
        public static string WrongOldPwd
        {
            get { return GetString("WrongOldPwd"); }
        }
        /// <summary>
        /// Success
        /// </summary>
        public static string Success
        {
            get { return GetString("Success"); }
        }
        /// <summary>
        /// 您尚未获取此权限
        /// </summary>
        public static string NoAuthory
        {
            get { return GetString("NoAuthory"); }
        }
        /// <summary>
        /// 请检查您输入的接口编号或名称是否正确
        /// </summary>
        public static string WrongInterfaceName
        {
            get { return GetString("WrongInterfaceName"); }
        }
        /// <summary>
        /// 主配置文件配置错误
        /// </summary>
        public static string WrongMainCfg
        {
            get { return GetString("WrongMainCfg"); }
        }
        /// <summary>
        /// 两次输入密码不一致
        /// </summary>
        public static string DifferentPwd
        {
            get { return GetString("DifferentPwd"); }
        }
        /// <summary>
        /// 文件已存在,您确定要覆盖？
        /// </summary>
        public static string FileExistCover
        {
            get { return GetString("FileExistCover"); }
        }
        /// <summary>
        /// 您尚未选中任何内容
        /// </summary>
        public static string NoneSelected
        {
            get { return GetString("NoneSelected"); }
        }
        /// <summary>
        /// 错误原因
        /// </summary>
        public static string ErrorReason
        {
            get { return GetString("ErrorReason"); }
        }
        /// <summary>
        /// 您输入的手机号格式不正确
        /// </summary>
        public static string WrongPhoneNumber
        {
            get { return GetString("WrongPhoneNumber"); }
        }
        /// <summary>
        /// 您输入的验证码不正确
        /// </summary>
        public static string WrongVCode
        {
            get { return GetString("WrongVCode"); }
        }
        /// <summary>
        /// 输入有误
        /// </summary>
        public static string Wrong
        {
            get { return GetString("Wrong"); }
        }


        #endregion
        #region 通用页
        /// <summary>
        /// 不能为空
        /// </summary>
        public static string NotNull
        {
            get { return GetString("NotNull"); }
        }
        #endregion
        #region 账户管理页
        /// <summary>
        /// 账户个数超出限制
        /// </summary>
        public static string LimitOfTheNumber
        {
            get { return GetString("LimitOfTheNumber"); }
        }
        /// <summary>
        /// Follows the same pattern and reads the IllegalOperation entry.
        /// </summary>
        public static string IllegalOperation
        {
            get { return GetString("IllegalOperation"); }
        }


        #endregion
        #endregion
    }
}
