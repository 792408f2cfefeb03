/*
 * Wraps one menu DataRow, with an optional whole menu table and the logged-in user, as a
 * JSON-serializable menu node. Most string properties read the row on first access and cache the
 * result in a backing field that a setter can overwrite. ModuleId and ModuleName also change
 * shared state: ModuleId parses app.html query parameters into _library, idValue and pagePms, and
 * ModuleName converts the library name once through ConvertToModuleName and sets href for URLs.
 * Because both touch _library, reading ModuleId before ModuleName lets a URL's xtype become the
 * converted library. ReadAble and OperAble combine per-user and per-role id lists from the row,
 * and Children builds child nodes lazily from the shared table.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities
{
    public class SystemMenu
    {
        private readonly DataRow _row;

        /// <summary>
        /// The full menu table; when it is null, Children returns only what was assigned to it.
        /// </summary>
        private readonly DataTable _soure;

        private string _text;
        private string _moduleId;
        /// <summary>
        /// Null means serverid has not been read yet; see serverId.
        /// </summary>
        public int? _serverId;
        private string _moduleId1;
        private string _menuStruct;
        private string _library;
        private string _defaultImage;
        private string _hoverImage;
        private string _hoverMenuTip;
        private string _billFlag;
        private SystemMenu()
        {

        }
        /// <summary>
        /// Without a source table, Children stays null unless it is set.
        /// </summary>
        public SystemMenu(DataRow row, LoginUserInfo user)
        {
            _row = row;
            this.user = user;
        }
        public SystemMenu(DataRow row, DataTable soure, LoginUserInfo user)
        {
            _row = row;
            _soure = soure;
            this.user = user;
        }

        private HttpContext ctx
        {
            get { return HttpContext.Current; }
        }

        /// <summary>
        /// Supplies UserId and RoleIds for the permission checks and is passed on to every child
        /// node.
        /// </summary>
        private LoginUserInfo user { get; set; }

        /// <summary>
        /// Makes ModuleName convert _library only once; after that, values assigned to ModuleName
        /// are returned as they are.
        /// </summary>
        private bool _converted = false;

        public int MenuId
        {
            // Looks up the id or menuid column, with 0 as the default.
            get { return DataTableUtil.GetRowVal(_row, new[] { "id", "menuid" }, 0).ToInt32(); }
        }

        public string GroupCaption
        {
            get { return DataTableUtil.GetRowVal(_row, "GroupCaption", null) as string; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string text
        {
            get
            {
                // If the column is null, _text stays null and the row is read again on every
                // access; the same holds for the other `??` caches below.
                return _text ?? (_text = (DataTableUtil.GetRowVal(_row, "MenuCaption", null) as string));
            }
            set { _text = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ModuleId
        {
            get
            {
                // Example: MenuCode "app.html?xtype=plugins.x.Index&moduleId=M01&id=5" gives pms
                // {xtype, moduleid, id}, sets ModuleId to "M01", _library to "plugins.x.Index" and
                // idValue to "5". Later reads no longer see "app.html", so the parsing runs only
                // once, unless no module id was found.
                _moduleId = _moduleId ?? (DataTableUtil.GetRowVal(_row, "MenuCode", null) as string);
                //“ModuleId”包含“app.html”时为URL类型的。
                if (!string.IsNullOrEmpty(_moduleId) && _moduleId.IndexOf("app.html") > -1)
                {
                    try
                    {
                        var pms = new Dictionary<string, string>();
                        //获取“app.html”问号后面的参数
                        var list = _moduleId.Split('?').Last().Split('&');

                        foreach (var item in list)
                        {
                            var v = item.Split('=');
                            var k = v[0];
                            // A pair without exactly one '=' is skipped, for example "a=b=c".
                            // Credentials are excluded because pagePms is serialized.
                            if (k.ToLower() != "username" && k.ToLower() != "password" && v.Length == 2)
                            {
                                pms[k.ToLower()] = v[1];
                            }
                        }

                        if (pms != null && pms.ContainsKey("xtype"))
                        {
                            //“ModuleId”先等于“moduleId”问号后面的参数
                            var mId = pms.ContainsKey("moduleid")
                                ? pms["moduleid"]
                                : pms.ContainsKey("dllcoid") ? pms["dllcoid"] : "";
                            // moduleid wins over dllcoid; idvalue wins over id.
                            if (!string.IsNullOrEmpty(mId))
                            {
                                // Goes through the setter, so the getter returns mId instead of
                                // the app.html string.
                                ModuleId = mId;
                                _library = pms["xtype"];
                                idValue = pms.ContainsKey("idvalue") ? pms["idvalue"] : pms.ContainsKey("id") ? pms["id"] : "";
                            }
                            // Stored even when no module id was found, so the page still gets its
                            // parameters.
                            this.pagePms = pms;
                        }
                    }
                    catch
                    {
                    }
                }
                //以上几行额外的工作是，兼容标准版的流程跳转。

                return _moduleId;
            }
            set { _moduleId = value; }
        }

        public int? serverId
        {
            get
            {
                 // Example: serverid 3 gives 3; a missing or 0 value gives 0, which is returned as
                 // null (and omitted from JSON) without reading the row again.
                 if (!_serverId.HasValue)
                {
                    _serverId = DataTableUtil.Get(_row, "serverid", "0").ToInt32();
                }
                    return _serverId > 0 ? _serverId : null;
                
            }
            set { _serverId = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ModuleId1
        {
            get { return _moduleId1 ?? (_moduleId1 = (DataTableUtil.GetRowVal(_row, "MenuCode1", null) as string)); }
            set { _moduleId1 = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MenuStruct
        {
            get { return _menuStruct ?? (_menuStruct = (DataTableUtil.GetRowVal(_row, "MenuStruct", null) as string)); }
            set { _menuStruct = value; }
        }

        public string ParentId
        {
            // Returned as a string; the default 0 becomes "0".
            get { return (DataTableUtil.GetRowVal(_row, "ParentId", 0) + ""); }
        }

        [JsonIgnore]
        public int Level
        {
            get { return DataTableUtil.GetRowVal(_row, "level", 0).ToInt32(); }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ModuleName
        {
            get
            {
                //“_library”应该是从数据库加载出来是xxx.dll格式的。
                _library = _library ?? (DataTableUtil.GetRowVal(_row, "Library", null) as string);

                //这样可以保证执行一次
                if (!_converted)
                {
                    bool isUrl;
                    _library = ConvertToModuleName(_library, 1, out isUrl);
                    _converted = true;
                    if (isUrl)
                    {
                        // isUrl is set only for http/www/ftp, "/" or ".html?" values, so href
                        // appears only for link menus.
                        href = PublicUtil.ToEnUrl(_library);
                    }
                }
                return _library;
            }
            set { _library = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string href { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string idValue { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object pagePms { get; set; }

        public bool ReadAble
        {
            get
            {
                // With no user list and no role list, everyone may read.
                var readable = true;

                if (!string.IsNullOrEmpty(ReadUserIds))
                {
                    // Commas around both sides stop partial matches: user 1 is not found in
                    // ",12,3,".
                    readable = string.Format(",{0},", ReadUserIds).IndexOf(string.Format(",{0},", user.UserId), System.StringComparison.Ordinal) > -1;
                }

                // Example: ReadPurview "5,7", user 9, RoleReadPurview "3": the user check fails,
                // so the role check decides.
                if ((!readable || string.IsNullOrEmpty(ReadUserIds)) && !string.IsNullOrEmpty(RoleReadIds))
                {
                    readable = RoleReadAble;
                }

                if (!readable)
                {
                    // Operate permission implies read permission: a user refused read access may
                    // still read if OperAble grants it.
                    if (!string.IsNullOrEmpty(OperuserIds) || !string.IsNullOrEmpty(RoleOperIds))
                    {
                        return OperAble;
                    }
                }

                return readable;
            }
        }

        public bool OperAble
        {
            get
            {
                // Same user-then-role order as ReadAble, without any fallback to the read lists.
                var operable = true;
                if (!string.IsNullOrEmpty(OperuserIds))
                {
                    operable = string.Format(",{0},", OperuserIds).IndexOf(string.Format(",{0},", user.UserId)) > -1;
                }


                if ((!operable || string.IsNullOrEmpty(OperuserIds)) && !string.IsNullOrEmpty(RoleOperIds))
                {
                    return RoleOperAble;
                }

                return operable;
            }
        }

        private string ReadUserIds
        {
            get { return DataTableUtil.GetRowVal(_row, "ReadPurview", null) as string; }
        }
        private string OperuserIds
        {
            get { return DataTableUtil.GetRowVal(_row, "OperPurview", null) as string; }
        }

        public bool RoleReadAble
        {
            get
            {
                bool readable = true;

                if (!string.IsNullOrEmpty(RoleReadIds))
                {
                    // Once a role list exists, the default flips to deny; a user with an empty
                    // RoleIds stays denied.
                    readable = false;
                    if (user.RoleIds.Length > 0)
                    {
                        // Grants access if any listed role appears in the user's comma-separated
                        // roles; for example, "2,4" against "4,6" matches on 4.
                        foreach (var s1 in RoleReadIds.Split(','))
                        {
                            var roleIds = this.user.RoleIds.Split(',');
                            if (ListUtil.IndexOf(roleIds, s1) > -1)
                            {
                                readable = true;
                                break;
                            }
                        }
                    }
                }
                //角色没有打开权限
                if (!readable)
                {
                    // A role that may operate may also read.
                    if (!string.IsNullOrEmpty(RoleOperIds))
                    {
                        return RoleOperAble;
                    }
                }

                return readable;
            }
        }
        public bool RoleOperAble
        {
            get
            {
                bool operable = true;
                if (!string.IsNullOrEmpty(RoleOperIds))
                {
                    operable = false;
                    if (user.RoleIds.Length > 0)
                    {
                        foreach (var s1 in RoleOperIds.Split(','))
                        {
                            var roleIds = this.user.RoleIds.Split(',');
                            if (ListUtil.IndexOf(roleIds, s1) > -1)
                            {
                                operable = true;
                                break;
                            }
                        }
                    }
                }

                return operable;
            }
        }

        private string RoleReadIds
        {
            get { return (DataTableUtil.GetRowVal(_row, "RoleReadPurview", null) as string); }
        }
        private string RoleOperIds
        {
            get { return (DataTableUtil.GetRowVal(_row, "RoleOperPurview", null) as string); }
        }

        [JsonIgnore]
        public bool AppUseAble
        {
            // Inverted: a true AppUseFlag means the menu is not usable.
            get { return !(DataTableUtil.GetRowVal(_row, "AppUseFlag", null).ToBoolean()); }
        }

        public bool ShowCount
        {
            get { return DataTableUtil.GetRowVal(_row, "needcount", null).ToBoolean(); }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultImage
        {
            get { return _defaultImage ?? (_defaultImage = DataTableUtil.GetRowVal(_row, "DefaultImage", null) as string); }
            set { _defaultImage = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string HoverImage
        {
            get { return _hoverImage ?? (_hoverImage = DataTableUtil.GetRowVal(_row, "HoverImage", null) as string); }
            set { _hoverImage = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string HoverMenuTip
        {
            get { return _hoverMenuTip ?? (_hoverMenuTip = DataTableUtil.GetRowVal(_row, "HoverMenuTip", null) as string); }
            set { _hoverMenuTip = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BillFlag
        {
            get { return _billFlag ?? (_billFlag = DataTableUtil.GetRowVal(_row, "BillFlag", null) as string); }
            set { _billFlag = value; }
        }
        [JsonIgnore]
        public int OrderId
        {
            // -1 marks "not read yet"; see _orderId.
            get { return _orderId == -1 ? _orderId = DataTableUtil.GetRowVal(_row, "OrderID", 0).ToInt32() : _orderId; }
        }

        private IList<SystemMenu> _children;

        private int _orderId = -1;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<SystemMenu> Children
        {
            get
            {
                if (_soure != null)
                {
                    // Built once, from rows whose ParentId string equals MenuId. Each child shares
                    // the same table and user, so the tree unfolds lazily as serialization walks
                    // it.
                    return _children ?? (_children =
                     _soure.AsEnumerable().Where(row => (row["ParentId"] + "") == (MenuId + ""))
                         .Select(row => new SystemMenu(row, _soure, user))
                         .ToList());
                }
                // With no table, returns the assigned list or null, which JSON omits.
                return _children;
            }
            set { _children = value; }
        }

        /// <summary>
        /// Turns a stored library name into a front-end module name or a URL. dllType is not read
        /// by this method.
        /// </summary>
        public static string ConvertToModuleName(string dllName, int dllType, out bool isUrl)
        {
            string moduleName = "";
            // The lower-cased, trimmed copy is used for the suffix checks, while the URL test
            // below uses the original text as given.
            var dllName1 = (dllName ?? "").Trim().Replace("\r\n", "").ToLower();

            isUrl = false;
            // Null or empty input gives "" with isUrl false.
            if (string.IsNullOrEmpty(dllName))
            {
                return "";
            }

            //转换URL 类型
            if (dllName.StartsWith("http") || dllName.StartsWith("www") || dllName.StartsWith("ftp") || dllName.StartsWith("/") || dllName.IndexOf(".html?") > -1)
            {
                isUrl = true;

                // The URL is passed through PublicUtil.ReqSqlPms with PmType.FORMLOAD before it is
                // returned.
                return PublicUtil.ReqSqlPms(null, null, dllName, Talsanix.Web.Core.Entities.Enums.PmType.FORMLOAD);

            }

            if (!dllName1.EndsWith(".dll") && !dllName1.EndsWith(".lsp"))
            {
                // Names without .dll or .lsp, such as an xtype taken from ModuleId, come back
                // unchanged in their original case.
                return dllName;
            }

            //特殊化转换
            if (dllName1 == "miniblink.dll")
            {
                return "plugins.PubBrower.Index";
            }
            else if (dllName1 == "talsanix.billinfo.dll")   //这个元素不建议单据自已使用。
            {
                return "plugins.pubbillinfo.Index";
            }
            else
            {
                // Example: "Talsanix_Sale_Order.dll" becomes "talsanix.sale.order.dll", which has
                // four parts, and ends as "plugins.sale.order".
                moduleName = dllName1.Replace("_", ".");
                var ss = moduleName.Split('.');

                //这样存为了以后的重构和移动方便。
                if (ss.Length == 3)
                {
                    // Example: "talsanix.sale.dll" splits into three parts, becomes
                    // "talsanix.sale.index", then "plugins.sale.index".
                    if (moduleName.StartsWith("talsanix"))     //这是旧标准，有些专用版还在用
                    {
                        moduleName = moduleName.Replace(".dll", ".index");
                    }
                }

                moduleName = moduleName.Replace("talsanix.", "plugins.").Replace(".dll", "");
                // Matched anywhere in the name, so any pubadd variant maps to the one shared
                // module.
                if (moduleName.IndexOf("pubadd", System.StringComparison.Ordinal) > -1)
                {
                    moduleName = "plugins.PubModule.PubAdd";
                }
                else if (moduleName == "pubspec")
                {
                    moduleName = "plugins.pubspec.index";
                }
                else if (moduleName == "leftgridiframe")
                {
                    moduleName = "plugins.leftgridiframe.index";
                }
                else if (moduleName.IndexOf("pubprint.lsp") > -1)
                {
                    moduleName = "plugins.pubprint.index";
                }
                else if (moduleName.EndsWith(".lsp"))  //兼容报表、窗口作为菜单项。如果用dll窗口的管理类，窗口与更新类会报错。尽量不用窗口作为菜单项，方便。
                {
                    // Example: "reports\\sales.lsp" becomes "reports.sales".
                    moduleName = moduleName.Replace("\\", ".").Replace(".lsp", "");
                }
            }

            return moduleName;
        }
    }
}
