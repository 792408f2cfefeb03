namespace Talsanix.Web.Core.Resource {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Language_CN {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language_CN() {
        }

        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Talsanix.Web.Core.Resource.Language_CN", typeof(Language_CN).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   使用此强类型资源类，为所有资源查找
        ///   重写当前线程的 CurrentUICulture 属性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   查找类似 密码错误 的本地化字符串。
        /// </summary>
        internal static string DifferentPwd {
            get {
                return ResourceManager.GetString("DifferentPwd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 错误原因未知 的本地化字符串。
        /// </summary>
        internal static string ErrorReason {
            get {
                return ResourceManager.GetString("ErrorReason", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 失败 的本地化字符串。
        /// </summary>
        internal static string Fail {
            get {
                return ResourceManager.GetString("Fail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 文件已存在,您确定要覆盖？ 的本地化字符串。
        /// </summary>
        internal static string FileExistCover {
            get {
                return ResourceManager.GetString("FileExistCover", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 参数无效 的本地化字符串。
        /// </summary>
        internal static string InvalidParameter {
            get {
                return ResourceManager.GetString("InvalidParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 无效SQL参数 的本地化字符串。
        /// </summary>
        internal static string InvalidSql {
            get {
                return ResourceManager.GetString("InvalidSql", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 参数个数不符 的本地化字符串。
        /// </summary>
        internal static string LimitOfTheNumber {
            get {
                return ResourceManager.GetString("LimitOfTheNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 加载失败 的本地化字符串。
        /// </summary>
        internal static string LoadFailed {
            get {
                return ResourceManager.GetString("LoadFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 用户名或密码错误 的本地化字符串。
        /// </summary>
        internal static string NameOrPwdError {
            get {
                return ResourceManager.GetString("NameOrPwdError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 没有访问权限 的本地化字符串。
        /// </summary>
        internal static string NoAuthory {
            get {
                return ResourceManager.GetString("NoAuthory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 没有任何选择 的本地化字符串。
        /// </summary>
        internal static string NoneSelected {
            get {
                return ResourceManager.GetString("NoneSelected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 必填参数 的本地化字符串。
        /// </summary>
        internal static string NotNull {
            get {
                return ResourceManager.GetString("NotNull", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 服务器错误 的本地化字符串。
        /// </summary>
        internal static string ServerError {
            get {
                return ResourceManager.GetString("ServerError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 成功 的本地化字符串。
        /// </summary>
        internal static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 错误 的本地化字符串。
        /// </summary>
        internal static string Wrong {
            get {
                return ResourceManager.GetString("Wrong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 接口名错误 的本地化字符串。
        /// </summary>
        internal static string WrongInterfaceName {
            get {
                return ResourceManager.GetString("WrongInterfaceName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 小区配置错误 的本地化字符串。
        /// </summary>
        internal static string WrongMainCfg {
            get {
                return ResourceManager.GetString("WrongMainCfg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 原密码错误 的本地化字符串。
        /// </summary>
        internal static string WrongOldPwd {
            get {
                return ResourceManager.GetString("WrongOldPwd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 手机号码不符合规范 的本地化字符串。
        /// </summary>
        internal static string WrongPhoneNumber {
            get {
                return ResourceManager.GetString("WrongPhoneNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 验证码错误 的本地化字符串。
        /// </summary>
        internal static string WrongVCode {
            get {
                return ResourceManager.GetString("WrongVCode", resourceCulture);
            }
        }
    }
}
