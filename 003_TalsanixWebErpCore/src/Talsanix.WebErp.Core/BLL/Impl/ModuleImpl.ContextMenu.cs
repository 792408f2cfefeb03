/*
 * Resolves lookup ("union") data and right-click menu actions for a module. GetFieldUnionData uses
 * fdtype to pick where a field definition comes from. It then runs that field's union SQL, after
 * DealQuerySql has filled it from the JSON record, left record and parameters, and returns one
 * page of rows. ContextMenuClick decodes its JSON records and passes them to GetContextMenuBtn,
 * which builds a button from the first menu row; DealContextMenuBtn resolves the button's action
 * and parameters against those records by action type before the button goes to
 * GoContextMenuClick. Paging reads the shared startsize and pageSize members and writes the shared
 * tot member, so tot holds the count of the last union query run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;

using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;

using DataTableUtil = Talsanix.Web.Core.Util.DataTableUtil;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 取得union数据（在varparent值列表、或条件等固定数据中取得）

        /// <summary>
        /// Returns success with no data when fieldId is not positive, when no definition row is
        /// found, or when the field has no union SQL; otherwise data holds the current page of
        /// union rows and tot the total row count.
        /// </summary>
        public BaseResponse GetFieldUnionData(int fieldId, string record, string leftRecord, string pams, int fdtype)
        {
            var result = new BaseResponse() { success = true };
            if (fieldId <= 0) return result;

            DataTable dt = null;
            // fdtype chooses which table the field definition is read from; any value other than 1
            // to 5 reads a master table column.
            switch (fdtype)
            {
                case 1://var参数
                    dt = dataImpl.GetCondition(null, fieldId);
                    break;
                case 2://从表
                    dt = dataImpl.GetBillDetailFields(null, user.UserId, user.UserName, fieldId);
                    break;
                case 3://查询模块

                    // The bill module's Fromkey scopes the control lookup, so ModuleCode and
                    // MenuId must identify the module before a query-module field is requested.
                    var module = GetBillModule(ModuleCode, MenuId);
                    dt = dataImpl.GetControlRows(module.Fromkey, user.UserName, null, fieldId);

                    break;
                case 4://独立从表
                    dt = dataImpl.GetBillMasterRows(null, user.UserName, fieldId);
                    break;
                case 5://独立列表查询
                    // This case takes the scheme's union SQL directly without building a Field and
                    // returns early; an empty SQL leaves the default success result with no data.
                    var u = dataImpl.GetSchemeUnionSql(fieldId);
                    if (!string.IsNullOrEmpty(u))
                    {
                        var unionSql = DealQuerySql(u, record, leftRecord, pams, null, null);
                        // ExecuteDataTable returns the page starting at startsize with pageSize
                        // rows and writes the total count into tot, which is copied into the
                        // response.
                        result.data = DataTableUtil.ToHashTable(
                            dbOperator.ExecuteDataTable(unionSql, startsize, pageSize, out tot, true));
                        result.tot = tot;
                        result.success = true;
                    }
                    return result;
                default://主表字段
                    dt = GetColumnRows(null, fieldId);
                    break;
            }
            if (dt.Rows.Count > 0)
            {
                // Only the first definition row is used; any further rows for the same field id
                // are ignored.
                var row = dt.Rows[0];
                var f = new Field(row, util);
                if (!string.IsNullOrEmpty(f.UnionSQL))
                {
                    //调用union SQL
                    var unionSql = DealQuerySql(f.UnionSQL, record, leftRecord, pams, null, null);
                    result.data = DataTableUtil.ToHashTable(
                        dbOperator.ExecuteDataTable(unionSql, startsize, pageSize, out tot, true));
                    result.tot = tot;
                    result.success = true;
                }

            }
            return result;
        }

        #endregion

        #region 通用处理union中的sql

        /// <summary>
        /// An empty JSON string leaves the matching table null. record and leftRecord are cast
        /// directly, so JSON that is not an object throws here, while pams is read with as and
        /// becomes null instead. precise is always passed as false.
        /// </summary>
        public string DealQuerySql(string querySql, string _record, string _leftRecord, string _pams, string keyField, string keyValue, bool readOnly = false, bool convertStr = false, bool doNotSpelling = false)
        {
            Hashtable record = null;
            Hashtable leftRecord = null;
            Hashtable pams = null;
            if (!string.IsNullOrEmpty(_record))
            {
                record = (System.Collections.Hashtable)JSON.Decode(_record);
            }
            if (!string.IsNullOrEmpty(_leftRecord))
            {
                leftRecord = (System.Collections.Hashtable)JSON.Decode(_leftRecord);
            }
            if (!string.IsNullOrEmpty(_pams))
            {
                pams = JSON.Decode(_pams) as System.Collections.Hashtable;
            }
            return util.DealQuerySql(querySql, record, leftRecord, pams, keyField, keyValue, false, readOnly, convertStr, doNotSpelling);
        }

        public string DealQuerySql(string querySql, IDictionary record, Hashtable leftRecord, Hashtable pams, string keyField, string keyValue, bool precise = false, bool readOnly = false, bool convertStr = false)
        {
            // Passes doNotSpelling as false, unlike the string overload, which lets the caller set
            // it.
            return util.DealQuerySql(querySql, record, leftRecord, pams, keyField, keyValue, precise, readOnly, convertStr, false);
        }

        #endregion

        #region 取得右键菜单按钮后架（调用DLL）和内容

        public SysPoPupMenuBtn GetContextMenuBtn(int menuid, Hashtable record)
        {
            // Same as the three-argument overload with no left record.
            return GetContextMenuBtn(menuid, record, null);
        }

        public SysPoPupMenuBtn GetContextMenuBtn(int menuid, Hashtable record, Hashtable leftRecord)
        {
            var subMenuId = menuid;
            SysPoPupMenuBtn btn = null;
            var subDt = GetRightMenuRows("", 0, subMenuId);
            if (subDt.Rows.Count > 0)
            {
                // Only the first menu row becomes a button, and with no rows btn stays null.
                // Column values that convert to null fall back to empty strings. The confirmation,
                // step, operator and remark fields start as brace-wrapped tokens and are passed
                // through util.GetDefaultValue with the records in DealContextMenuBtn.
                btn =
                    subDt.AsEnumerable()
                        .Select(
                            row =>
                                new SysPoPupMenuBtn
                                {
                                    MenuBtnId = subMenuId,
                                    dllname = row["library"]?.ToString() ?? "",
                                    text = row["menucaption"]?.ToString() ?? "",
                                    action = row["action"]?.ToString() ?? "",
                                    actiontype = StructUtil.ToInt32(row["actiontype"]),
                                    dllpar1 = row["param1"]?.ToString() ?? "",
                                    dllpar2 = row["param2"]?.ToString() ?? "",
                                    dllpar3 = row["param3"]?.ToString() ?? "",
                                    dllpar4 = row["param4"]?.ToString() ?? "",
                                    dllpar5 = row["param5"]?.ToString() ?? "",
                                    dllpar6 = row["param6"]?.ToString() ?? "",
                                    dllpar7 = row["param7"]?.ToString() ?? "",
                                    dllpar8 = row["param8"]?.ToString() ?? "",
                                    dllpar9 = row["param9"]?.ToString() ?? "",
                                    dllpar10 = row["param10"]?.ToString() ?? "",
                                    comfirm = ("{comfirm}"),
                                    selectConfirmFlag = ("{selectconfirmflag}"),
                                    nextSelectStepCode = ("{nextselectstepcode}"),
                                    nextSelectStepOper = ("{nextselectstepoper}"),
                                    remark = ("{remark}"),
                                    title = (row["desp"]?.ToString() ?? ""),
                                    comfirmOpers = ("{comfirmopers}"),
                                    maxWindow = StructUtil.ToBoolean(row["maxwindow"]),
                                    showMode = StructUtil.ToInt32(row["showMode"])
                                }).FirstOrDefault();
            }
            return DealContextMenuBtn(btn, record, leftRecord);
        }

        private SysPoPupMenuBtn DealContextMenuBtn(SysPoPupMenuBtn btn, Hashtable record, Hashtable leftRecord = null)
        {
            // A null button is returned unchanged, so callers must handle a menu id with no row.
            if (btn != null)
            {
                var pm = PmType.Sql;
                // actiontype 0 and any unlisted value map to Sql, 1 maps to Dll, and 2 to 4 map to
                // Evn; the chosen type decides how each value below is resolved.
                switch (btn.actiontype)
                {
                    case 0:
                        pm = PmType.Sql;
                        break;
                    case 1:
                        pm = PmType.Dll;
                        break;
                    case 2:
                    case 3:
                    case 4:
                        pm = PmType.Evn;
                        break;
                }
                // The library name is always resolved as Dll, whatever the action type.
                btn.dllname = util.GetDefaultValue(btn.dllname ?? "", record, leftRecord, PmType.Dll);//库名
                // For Dll buttons the stored action is kept as is; every other type resolves the
                // action with its own type.
                btn.action = pm == PmType.Dll ? btn.action : util.GetDefaultValue(btn.action, record, leftRecord, pm == PmType.Dll ? PmType.DllPrcedureCs : pm);//执行动作
                btn.dllpar1 = util.GetDefaultValue(btn.dllpar1, record, leftRecord, pm);//参数1
                btn.dllpar2 = util.GetDefaultValue(btn.dllpar2, record, leftRecord, pm);//参数2
                btn.dllpar3 = util.GetDefaultValue(btn.dllpar3, record, leftRecord, pm);//参数3
                btn.dllpar4 = util.GetDefaultValue(btn.dllpar4, record, leftRecord, pm);//参数4
                btn.dllpar5 = util.GetDefaultValue(btn.dllpar5, record, leftRecord, pm);//参数5
                btn.dllpar6 = util.GetDefaultValue(btn.dllpar6, record, leftRecord, pm);//参数6
                btn.dllpar7 = util.GetDefaultValue(btn.dllpar7, record, leftRecord, pm);//参数7
                btn.dllpar8 = util.GetDefaultValue(btn.dllpar8, record, leftRecord, pm);//参数8
                btn.dllpar9 = util.GetDefaultValue(btn.dllpar9, record, leftRecord, pm);//参数9
                btn.dllpar10 = util.GetDefaultValue(btn.dllpar10, record, leftRecord, pm);//参数10
                btn.comfirm = util.GetDefaultValue(btn.comfirm, record, leftRecord, pm);//确认信息
                btn.selectConfirmFlag = util.GetDefaultValue(btn.selectConfirmFlag, record, leftRecord, pm);//选择确认标记
                btn.nextSelectStepCode = util.GetDefaultValue(btn.nextSelectStepCode, record, leftRecord, pm);//下一步选择步骤代码
                btn.nextSelectStepOper = util.GetDefaultValue(btn.nextSelectStepOper, record, leftRecord, pm);//下一步选择操作员
                btn.comfirmOpers = util.GetDefaultValue(btn.comfirmOpers, record, leftRecord, pm);//确认找谁
                btn.remark = util.GetDefaultValue(btn.remark, record, leftRecord, pm);//备注
                // PmStr is trimmed of carriage returns and tabs at both ends and then of leading
                // '#' characters, so "##select x\r" becomes "select x" before ReqSqlPms fills it
                // from the records.
                if (!string.IsNullOrEmpty(btn.PmStr))
                {
                    var pmSql = PublicUtil.ReqSqlPms(record, leftRecord, btn.PmStr.Trim(new[] { '\r', '\t' }).TrimStart(new[] { '#' }), PmType.Sql, user);
                    // Any failure while running the parameter query is swallowed, leaving Pms
                    // unset and dllpar6 at its resolved value.
                    try
                    {
                        // Only the first result row is kept as Pms, and dllpar6 is cleared only
                        // after the query has succeeded.
                        btn.Pms = Talsanix.Web.Core.Util.DataTableUtil.ToHashTable(dbOperator.ExecuteDataTable(pmSql, true).Rows.Cast<DataRow>().FirstOrDefault());
                        btn.dllpar6 = "";
                    }
                    catch
                    {
                    }
                }
            }
            return btn;
        }

        #endregion



        /// <summary>
        /// 右键执行
        /// </summary>
        /// <param name="menuid"></param>
        /// <param name="moduleId"></param>
        /// <param name="rec"></param>
        /// <param name="leftRec"></param>
        /// <returns></returns>
        public BaseResponse ContextMenuClick(int menuid, string moduleId, string rec, string leftRec)
        {
            // rec is read with as, so JSON that is not an object gives a null record rather than
            // throwing.
            var record = JSON.Decode(rec, typeof(Hashtable)) as Hashtable;
            Hashtable leftRecord = null;
            // leftRec is decoded only when its trimmed text starts with '{'; an empty string or a
            // value such as "[]" leaves leftRecord null.
            if (!string.IsNullOrEmpty(leftRec) && leftRec.Trim().StartsWith("{"))
            {
                leftRecord = JSON.Decode(leftRec, typeof(Hashtable)) as Hashtable;
            }

            // btn can be null when the menu id has no row, and it is passed on to
            // GoContextMenuClick as is.
            var btn = GetContextMenuBtn(menuid, record, leftRecord);

            return GoContextMenuClick(btn, record, leftRecord, moduleId, menuid);

        }
    }
}
