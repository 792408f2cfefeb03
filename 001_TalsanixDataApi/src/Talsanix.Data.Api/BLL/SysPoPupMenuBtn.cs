/*
 * Describes a popup-menu button whose behaviour is keyed by _dllname. That short lowercased name
 * comes from the dot-separated segments of dllname or, when dllname is empty and actiontype is 1,
 * from the first word of action. ModuleId, Updateable, IdValue, UnionCond, UnionValue, UnionField,
 * PmStr and PmOffset each switch on that name to choose which of the positional strings dllpar1 to
 * dllpar10 holds their value, so one slot means different things for different names. PopPms
 * gathers Pms and the non-empty dllpar values into one table under the keys p_1 to p_10 and caches
 * it.
 */
using Talsanix.Data.Api.DAL;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Mvc;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities.Page.Controls;
using Talsanix.Base.DAL;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Talsanix.Data.Api.BLL
{
    public class SysPoPupMenuBtn : Talsanix.WebErp.Core.Entities.Control.Button
    {
        /// <summary>
        /// Cache for the name parsed from dllname. It is never cleared, so changing dllname after
        /// the first read of _dllname has no effect unless the cached value is empty.
        /// </summary>
        private string __dllname = null;
        private System.Collections.Hashtable _popPms;
        [JsonIgnore]
        public override string xtype { set; get; }
        [JsonIgnore]
        public Int32 MenuBtnId { set; get; }
        //业务操作类组件
        protected internal string dllname { get; set; }
        public string _dllname
        {
            get
            {
                if (string.IsNullOrEmpty(dllname) && !string.IsNullOrEmpty(storeName))
                {
                    return storeName.ToLower();
                }
                else
                {
                    if (string.IsNullOrEmpty(__dllname))
                    {
                        // Reaching this point with an empty dllname means storeName is empty too,
                        // so the name is "" and, being empty, is recalculated on the next read.
                        if (string.IsNullOrEmpty(dllname)) return "";
                        var temp = dllname.ToLower().Split('.');
                        __dllname = temp.Length > 1 ? temp[1] : "";
                        if (temp.Length > 3)
                        {
                            // The third segment can replace the second only when there are more
                            // than three segments, and only for these four names.
                            Object[] c = { "tpladd", "wordadd", "batchadd", "tableadd" };
                            if (ListUtil.IndexOf(c, temp[2]) > -1)
                            {
                                __dllname = temp[2];
                            }
                        }
                    }
                    return __dllname;
                }
            }
        }
        //store action
        protected internal string action { get; set; }
        protected internal string storeName
        {
            get
            {
                // Only action type 1 yields a stored name: the first space-separated word of the
                // trimmed action. Every other type gives "".
                if (actiontype == 1 && !string.IsNullOrEmpty(action))
                {
                    return action.Trim().Split(' ')[0];
                }
                else return "";
            }
        }
        public Int32 actiontype { get; set; }
        /// <summary>
        /// 类参数
        /// </summary>
        protected internal string dllpar1 { get; set; }
        protected internal string dllpar2 { get; set; }
        protected internal string dllpar3 { get; set; }
        protected internal string dllpar4 { get; set; }
        protected internal string dllpar5 { get; set; }
        protected internal string dllpar6 { get; set; }
        protected internal string dllpar7 { get; set; }
        protected internal string dllpar8 { get; set; }
        protected internal string dllpar9 { get; set; }
        protected internal string dllpar10 { get; set; }
        protected internal string comfirm { get; set; }
        /// <summary>
        /// 0-单选，1-可多选
        /// </summary>
        protected internal string selectConfirmFlag { get; set; }
        /// <summary>
        /// 0-当前步骤，1-下一步骤
        /// </summary>
        protected internal string nextSelectStepCode { get; set; }
        /// <summary>
        /// 0-当前按钮，1-后一按钮
        /// </summary>
        protected internal string nextSelectStepOper { get; set; }
        /// <summary>
        /// 0-不需要确认，1-需要确认，2-需要确认有条件
        /// </summary>
        protected internal string comfirmOpers { set; get; }
        protected internal string remark { set; get; }
        protected internal bool maxWindow { get; set; }
        protected internal Int32 showMode { set; get; }
        protected internal bool toBar { get; set; }
        protected internal bool multi { get; set; }
        [JsonIgnore]
        public string ModuleId
        {
            get
            {
                // In these switches, "add-style names" means pubadd, pubadd2, pubadd3, tpladd,
                // wordadd, batchadd and tableadd. Here they read the module id from dllpar1, as do
                // names not listed; module, report, bill, detail and accreditation names read
                // dllpar2, photoview reads dllpar4 and pubattachment reads dllpar3.
                switch (_dllname)
                {
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "pubpagedetail":
                    case "pubbillinfo":
                    case "pubchart":
                    case "pubmoduletd":
                        return dllpar1;
                    case "pubmodule":
                    case "report":
                    case "baseinfo":
                    case "pubbill":
                    case "pubmoduledetailinfo":
                    case "pubmoduledetail":
                        return dllpar2;
                    case "photoview":
                        return dllpar4;
                    case "pubattachment":
                        return dllpar3;
                    case "pubaccraditation":
                    case "baseaccraditation":
                        return dllpar2;
                    default:
                        return dllpar1;
                }
            }
        }
        protected internal Boolean Updateable
        {
            get
            {
                // For the add-style names and photoview, a true dllpar2 makes the button not
                // updateable; for baseinfo, dllpar1 plays that role; every other name is
                // updateable.
                switch (_dllname)
                {
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "photoview":
                        return !Talsanix.Web.Core.Util.StructUtil.ToBoolean(dllpar2);
                    case "baseinfo":
                        return !Talsanix.Web.Core.Util.StructUtil.ToBoolean(dllpar1);
                    default:
                        return true;
                }
            }
        }
        /// <summary>
        /// id值
        /// </summary>
        [JsonIgnore]
        public string IdValue
        {
            get
            {
                // The default slot is dllpar2. Add-style names and baseinfo read dllpar3, pubbill
                // reads dllpar10, photoview reads dllpar1 and the two accreditation names read
                // dllpar4.
                switch (_dllname)
                {
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                        return dllpar3;
                    case "pubbillinfo":
                        return dllpar2;
                    case "pubbill":
                        return dllpar10;
                    case "photoview":
                        return dllpar1;
                    case "pubaccraditation":
                    case "baseaccraditation":
                        return dllpar4;
                    case "baseinfo":
                        return dllpar3;
                    default:
                        return dllpar2;
                }
            }
        }
        /// <summary>
        /// 关联条件名
        /// </summary>
        [JsonIgnore]
        public string UnionCond
        {
            get
            {
                // Only these three names carry a condition name, which they read from dllpar7; all
                // other names give "".
                switch (_dllname)
                {
                    case "pubpagedetail":
                    case "pubmodule":
                    case "pubmoduledetailinfo":
                        return dllpar7;
                    default: return "";
                }
            }
        }
        protected internal string UnionValue
        {
            get
            {
                // pubpagedetail and pubbillinfo both read dllpar2, while pubmodule, the add-style
                // names and pubmoduledetailinfo read dllpar5; names not listed give "".
                switch (_dllname)
                {
                    case "pubpagedetail":
                        return dllpar2;
                    case "pubbillinfo":
                        return dllpar2;
                    case "photoview":
                    case "pubattachment":
                        return dllpar1;
                    case "baseinfo":
                        return dllpar3;
                    case "pubmodule":
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "pubmoduledetailinfo":
                        return dllpar5;
                    default:
                        return "";
                }
            }
        }

        [JsonIgnore]
        protected internal string UnionField
        {
            get
            {
                // Uses the same names as the dllpar5 branch of UnionValue, paired here with
                // dllpar4.
                switch (_dllname)
                {
                    case "pubmodule":
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "pubmoduledetailinfo":
                        return dllpar4;
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// 参数值串
        /// </summary>
        [JsonIgnore]
        public string PmStr
        {
            get
            {
                // pubmoduledetailinfo always returns dllpar3. For other names, a non-empty IdValue
                // makes the string empty, and only add-style names fall back to dllpar6.
                if (_dllname == "pubmoduledetailinfo")
                {
                    return dllpar3;
                }
                else
                if (!String.IsNullOrEmpty(IdValue)) return "";
                else
                {
                    switch (_dllname)
                    {
                        case "pubadd":
                        case "pubadd2":
                        case "pubadd3":
                        case "tpladd":
                        case "wordadd":
                        case "batchadd": 
                        case "tableadd": 
                            return dllpar6;
                    }
                }
                return "";
            }
        }
        protected internal System.Collections.Hashtable Pms { get; set; }
        public Int32 PmOffset
        {
            get
            {
                // An empty name gives 0, pubbill gives 2, and every other name, report included,
                // gives 3.
                if (string.IsNullOrEmpty(_dllname)) return 0;
                switch (_dllname)
                {
                    case "report":
                        return 3;
                    case "pubbill":
                        return 2;
                }
                return 3;
            }
        }
        [JsonIgnore]
        public System.Collections.Hashtable PopPms
        {
            get
            {
                // Built once and then reused, so later changes to Pms or to the dllpar fields are
                // not reflected.
                if (_popPms != null) return _popPms;
                // Starts from a copy of Pms and adds p_1 to p_10 with Add, so Pms must not already
                // hold any of those keys, or the initializer throws ArgumentException.
                var tb = new System.Collections.Hashtable((Pms ?? new System.Collections.Hashtable()))
                {
                    { "p_1", dllpar1 },
                    { "p_2", dllpar2 },
                    { "p_3", dllpar3 },
                    { "p_4", dllpar4 },
                    { "p_5", dllpar5 },
                    { "p_6", dllpar6 },
                    { "p_7", dllpar7 },
                    { "p_8", dllpar8 },
                    { "p_9", dllpar9 },
                    { "p_10", dllpar10 },
                };
                var newTb = new System.Collections.Hashtable();
                foreach (System.Collections.DictionaryEntry item in tb)
                {
                    // Null and empty values are dropped. For example, with only dllpar1 and
                    // dllpar6 set, newTb holds p_1, p_6 and those entries from Pms whose values
                    // are not empty.
                    if (!string.IsNullOrEmpty((item.Value ?? "").ToString()))
                    {
                        newTb.Add(item.Key, item.Value);
                    }
                }
                // Only pubadd, pubadd2, pubadd3 and tpladd lose p_6; wordadd, batchadd and
                // tableadd keep it.
                if (newTb.ContainsKey("p_6"))//p_6是单据表名
                {
                    switch (_dllname)
                    {
                        case "pubadd":
                        case "pubadd2":
                        case "pubadd3":
                        case "tpladd":
                            //处理弹出框加载参数子表中存在同名字段问题
                            newTb.Remove("p_6");
                            break;

                    }
                }
                _popPms = newTb;
                return newTb;
            }
        }
    }
}
