namespace Talsanix.Web.Core.Resource {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Language_EN {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language_EN() {
        }

        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Talsanix.Web.Core.Resource.Language_EN", typeof(Language_EN).Assembly);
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
        ///   查找类似 The password error 的本地化字符串。
        /// </summary>
        internal static string DifferentPwd {
            get {
                return ResourceManager.GetString("DifferentPwd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 ErrorReason 的本地化字符串。
        /// </summary>
        internal static string ErrorReason {
            get {
                return ResourceManager.GetString("ErrorReason", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Fail 的本地化字符串。
        /// </summary>
        internal static string Fail {
            get {
                return ResourceManager.GetString("Fail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 The file already exists, do you want to overwrite it? 的本地化字符串。
        /// </summary>
        internal static string FileExistCover {
            get {
                return ResourceManager.GetString("FileExistCover", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Invalid parameter 的本地化字符串。
        /// </summary>
        internal static string InvalidParameter {
            get {
                return ResourceManager.GetString("InvalidParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Invalid SQL parameter 的本地化字符串。
        /// </summary>
        internal static string InvalidSql {
            get {
                return ResourceManager.GetString("InvalidSql", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Number of arguments do not match 的本地化字符串。
        /// </summary>
        internal static string LimitOfTheNumber {
            get {
                return ResourceManager.GetString("LimitOfTheNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 加载 的本地化字符串。
        /// </summary>
        internal static string LoadFailed {
            get {
                return ResourceManager.GetString("LoadFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Username or Password Error 的本地化字符串。
        /// </summary>
        internal static string NameOrPwdError {
            get {
                return ResourceManager.GetString("NameOrPwdError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 No Access Rights 的本地化字符串。
        /// </summary>
        internal static string NoAuthory {
            get {
                return ResourceManager.GetString("NoAuthory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Nothing to choose 的本地化字符串。
        /// </summary>
        internal static string NoneSelected {
            get {
                return ResourceManager.GetString("NoneSelected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Required 的本地化字符串。
        /// </summary>
        internal static string NotNull {
            get {
                return ResourceManager.GetString("NotNull", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 The Sever Error 的本地化字符串。
        /// </summary>
        internal static string ServerError {
            get {
                return ResourceManager.GetString("ServerError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Success 的本地化字符串。
        /// </summary>
        internal static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Wrong 的本地化字符串。
        /// </summary>
        internal static string Wrong {
            get {
                return ResourceManager.GetString("Wrong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Interface name error 的本地化字符串。
        /// </summary>
        internal static string WrongInterfaceName {
            get {
                return ResourceManager.GetString("WrongInterfaceName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Wrong MainCfg 的本地化字符串。
        /// </summary>
        internal static string WrongMainCfg {
            get {
                return ResourceManager.GetString("WrongMainCfg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Original password error 的本地化字符串。
        /// </summary>
        internal static string WrongOldPwd {
            get {
                return ResourceManager.GetString("WrongOldPwd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Mobile number does not meet the specifications 的本地化字符串。
        /// </summary>
        internal static string WrongPhoneNumber {
            get {
                return ResourceManager.GetString("WrongPhoneNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Authentication code error 的本地化字符串。
        /// </summary>
        internal static string WrongVCode {
            get {
                return ResourceManager.GetString("WrongVCode", resourceCulture);
            }
        }
    }
}
