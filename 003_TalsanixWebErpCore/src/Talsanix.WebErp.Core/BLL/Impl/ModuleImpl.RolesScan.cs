/*
 * Extends ModuleImpl with handlers for audit-step grids, print templates, audit messages, role and
 * user permissions, comments, barcode scanning, app printing and scheme trees. Most of them wrap a
 * dataImpl call in a BaseResponse, whose success, msg, data and other fields carry the outcome
 * back. JSON payloads go through DecodeRows, which accepts either a single object or an array.
 * Permission saves write their rows first and only then call UpdRolePurview or UpdUserPurview, so
 * the refresh works from stored data. The scan methods all start with GetScanDatas, which runs the
 * bill module's ScanSql, and then apply their own checks to the rows it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Resource;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Audit;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 模块业务-打印模板、审核消息、角色权限、评论、扫描、App打印、方案
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region SQL参数处理
        /// <summary>
        /// 用记录和左树记录的字段值替换SQL中的参数
        /// </summary>
        /// <param name="querySql">SQL</param>
        /// <param name="pms">记录(字段=值)</param>
        /// <param name="leftPms">左树选中的记录</param>
        /// <param name="pams">其它参数</param>
        public string DealQuerySql(string querySql, IDictionary pms = null, Hashtable leftPms = null, Hashtable pams = null)
        {
            // Only the three value sources are forwarded. The remaining arguments of
            // util.DealQuerySql are fixed at null or false, so every caller of this overload gets
            // the same substitution behaviour.
            return util.DealQuerySql(querySql, pms, leftPms, pams, null, null, false, false, false, false);
        }

        /// <summary>
        /// 用 json 记录的字段值替换SQL中的参数
        /// </summary>
        public string DealQuerySql(string querySql, string pms)
        {
            // An empty string gives a null record. Text that decodes to something other than an
            // object, such as an array, also becomes null through the as cast.
            return DealQuerySql(querySql, string.IsNullOrEmpty(pms) ? null : JSON.Decode(pms) as IDictionary);
        }
        #endregion

        #region 审核步骤、右键打印
        /// <summary>
        /// 审核步骤分组下每个步骤的数据表格
        /// </summary>
        /// <param name="steps">同一分组的审核步骤</param>
        /// <param name="module">模块</param>
        /// <param name="idField">主键字段</param>
        private List<Component> GetComponents(IGrouping<string, DataRow> steps, ModuleBase module, string idField)
        {
            // isBase is taken from the runtime type once and shared by every step grid built
            // below.
            bool isBase = module is BaseModule;
            // Each row of the group becomes an AuditStep, and each step becomes one GridPanel, in
            // the group's row order. A group of three steps yields three grids.
            return steps.Select(row => new AuditStep(row)).Select(step => (Component)new GridPanel
            {
                title = step.StepName,
                IdField = idField,
                columns = GetAuditStepColumns(module.ModuleId, step.ItemId + "", step.StepCode, isBase),
                MobileCards = WindowsDirver ? null : GetPubModuleColumnCards(module.ModuleId, step.StepCode, isBase),
                store = new DataStore { extraParams = new { StepId = step.ItemId, module.ModuleId } }
            }).ToList();
        }

        /// <summary>
        /// 右键打印: 模块是否提示再次打印 (p_systemdlltab.printflag)
        /// </summary>
        private object ToPrintCommand(SysPoPupMenuBtn btn)
        {
            // isnull(printflag,0) turns an unset flag into 0. A null ModuleId is sent as an empty
            // string rather than as a null parameter.
            return StructUtil.ToInt32(dbOperator.ExecuteScalar("select isnull(printflag,0) from p_systemdlltab where dllcoid=@moduleId",
                dbOperator.GetParameter("@moduleId", btn.ModuleId ?? "", DbType.String)));
        }
        #endregion

        #region Word打印模板
        /// <summary>
        /// 取Word打印模板内容及打印数据
        /// </summary>
        /// <param name="moduleId">模块编号</param>
        /// <param name="printName">模板名</param>
        /// <param name="recStr">当前记录(json)</param>
        /// <param name="printId">打印任务编号(p_systemWebPrintTab), 大于0时按任务取打印SQL</param>
        /// <param name="isBase">是否基础模块</param>
        public BaseResponse GetWebPrintInfo(string moduleId, string printName, string recStr, int printId, bool isBase = true)
        {
            BaseResponse response = new BaseResponse();
            DataTable dt = dataImpl.GetWebPrintInfo(moduleId, printName);
            //模板: id, content; 没有模板时返回空模板由客户端新建
            response.data = dt.Rows.Count > 0 ? dt.Rows[0].ToHashTable(false, true) : new Hashtable { { "id", "" }, { "content", "" } };
            // The print data for the record is built regardless of whether a template was found.
            response.other = BuildWebPrintDataContext(GetPrintData(moduleId, recStr, isBase, printId));
            response.success = true;
            return response;
        }

        /// <summary>
        /// 新增或更新Word打印模板, 返回模板编号
        /// </summary>
        public string AddOrUpdWebPrint(string moduleId, string printName, string content, string id)
        {
            return dataImpl.AddOrUpdWebPrint(moduleId, printName, content, id);
        }

        /// <summary>
        /// 更新打印模板的下载次数
        /// </summary>
        public void AddDownloadCount(string moduleId, string ids)
        {
            dataImpl.AddDownloadCount(moduleId, ids);
        }
        #endregion

        #region 审核消息
        /// <summary>
        /// 取用户的审核消息和通知
        /// </summary>
        public BaseResponse GetAuditMsgTab(string userid)
        {
            BaseResponse response = new BaseResponse();
            response.data = dataImpl.GetAuditMsgTab(userid);
            response.success = true;
            return response;
        }

        /// <summary>
        /// 读取一条消息(通知删除, 消息置为已读)
        /// </summary>
        public BaseResponse SeeOneAuditMsg(string userid, Hashtable record)
        {
            BaseResponse response = new BaseResponse();
            // A null record fails right away with the invalid-parameter message, and success is
            // never set to true.
            if (record == null)
            {
                response.msg = LanguageUtil.InvalidParameter;
                return response;
            }
            response.data = dataImpl.SeeOneAuditMsg(userid, record);
            response.success = true;
            return response;
        }

        /// <summary>
        /// 当前用户的消息全部置为已读
        /// </summary>
        public BaseResponse SeeAllAuditMsg()
        {
            BaseResponse response = new BaseResponse();
            // The user id comes from the current session user rather than from a parameter, so a
            // caller can only mark its own messages.
            response.data = dataImpl.SeeAllAuditMsg(user.UserId);
            response.success = true;
            return response;
        }

        /// <summary>
        /// 当前用户确认(知会)单据
        /// </summary>
        public bool ComfirmMsg(string moduleId, string idValue, string remark)
        {
            // Returns true when the count from dataImpl.ComfirmMsg is greater than zero; zero or a
            // negative count gives false.
            return dataImpl.ComfirmMsg(moduleId, idValue, user.UserId, remark) > 0;
        }

        /// <summary>
        /// 取消息详情
        /// </summary>
        /// <param name="id">消息编号</param>
        /// <param name="type">读取模式</param>
        public BaseResponse GetMsg(int id, int type)
        {
            BaseResponse response = new BaseResponse();
            DataTable dt = dataImpl.GetMsg(id, type);
            // Both a null table and an empty one give the "message does not exist" reply.
            // Otherwise only the first row is returned.
            if (dt == null || dt.Rows.Count == 0)
            {
                response.msg = "消息不存在";
                return response;
            }
            response.data = dt.Rows[0].ToHashTable(false, true);
            response.success = true;
            return response;
        }
        #endregion

        #region 角色权限
        /// <summary>
        /// 取角色列表
        /// </summary>
        public DataTable GetRoles()
        {
            return dataImpl.GetEnabledRoles();
        }

        /// <summary>
        /// 停用角色
        /// </summary>
        public BaseResponse DelRoles(string ids)
        {
            return dataImpl.DelRoles(ids);
        }

        /// <summary>
        /// 角色下添加用户, datas: [{roleId, userId}], 保存后按角色刷新用户权限
        /// </summary>
        public BaseResponse SaveRoleUser(string data)
        {
            BaseResponse response = new BaseResponse();
            // rows may hold one entry (the payload was a single object) or many (it was an array);
            // malformed JSON gives an empty list.
            ArrayList rows = DecodeRows(data);
            ArrayList adds = new ArrayList();
            List<string> roleIds = new List<string>();
            foreach (Hashtable row in rows)
            {
                // Both key casings are tried. A missing key concatenates null with "" to give an
                // empty string, which the next check then skips.
                string roleId = (row["roleId"] ?? row["roleid"]) + "";
                // userId falls back to roleOperatorId, so rows in the link table's own shape are
                // accepted too.
                string userId = (row["userId"] ?? row["userid"] ?? row["roleOperatorId"] ?? row["roleoperatorid"]) + "";
                if (string.IsNullOrEmpty(roleId) || string.IsNullOrEmpty(userId)) continue;
                // The role is recorded before the duplicate check. A role whose listed users are
                // all already linked is therefore still refreshed.
                if (!roleIds.Contains(roleId)) roleIds.Add(roleId);
                // Existing users of the role are queried for each row, and a user already linked
                // is not added again. Example: rows {roleId:'1',userId:'a'} and
                // {roleid:'1',userid:'b'}, with 'a' already in role 1. This gives one add for 'b',
                // and roleIds holds just '1'.
                if (dataImpl.GetRoleUsers(roleId).AsEnumerable().Any(r => (r["userid"] + "") == userId)) continue;
                adds.Add(new Hashtable { { "roleid", roleId }, { "roleoperatorid", userId } });
            }
            // If no row carried both ids, the call fails and nothing is written.
            if (roleIds.Count == 0)
            {
                response.msg = LanguageUtil.InvalidParameter;
                return response;
            }
            if (adds.Count > 0)
            {
                // New links are written in one AddOrUpdTable call. On failure the method returns
                // before any permission refresh.
                response = AddOrUpdTable(adds, "p_systemRoleOperSetTab", "id", true);
                if (!response.success) return response;
            }
            // Each distinct role is refreshed once, however many rows named it.
            foreach (string roleId in roleIds)
            {
                dataImpl.UpdRolePurview(roleId);
            }
            response.success = true;
            response.msg = LanguageUtil.Success;
            return response;
        }

        /// <summary>
        /// 删除角色用户
        /// </summary>
        public BaseResponse DelRoleUser(string ids)
        {
            return dataImpl.DelRoleUser(ids);
        }

        /// <summary>
        /// 取角色下的用户
        /// </summary>
        public DataTable GetRoleUsers(string roleId)
        {
            return dataImpl.GetRoleUsers(roleId);
        }

        /// <summary>
        /// 按姓名、工号查询在职用户
        /// </summary>
        public DataTable GetUsers(string name, string code)
        {
            return dataImpl.GetUsers(name, code);
        }

        /// <summary>
        /// 取用户的操作权限和查看权限
        /// </summary>
        public BaseResponse GetUserPrev(string userId)
        {
            return dataImpl.GetUserPrev(userId, 0);
        }

        /// <summary>
        /// 保存角色(含权限), 再把角色权限刷新到角色下的用户
        /// </summary>
        public BaseResponse SaveRolePrev(string data)
        {
            // The role rows are saved first. The refresh loop only runs if that save succeeded.
            BaseResponse response = AddOrUpdTable(data, "p_systemRoleSetTab", "id");
            if (!response.success) return response;
            // The same JSON is decoded again here to find the role ids. Rows with no id under any
            // of the three spellings are skipped.
            foreach (Hashtable row in DecodeRows(data))
            {
                string roleId = (row["id"] ?? row["Id"] ?? row["ID"]) + "";
                if (string.IsNullOrEmpty(roleId)) continue;
                BaseResponse r = dataImpl.UpdRolePurview(roleId);
                // A refresh message replaces the response's msg, with later roles overwriting
                // earlier ones, but it does not clear success.
                if (!string.IsNullOrEmpty(r.msg)) response.msg = r.msg;
            }
            return response;
        }

        /// <summary>
        /// 保存用户权限, 再刷新用户权限
        /// </summary>
        public BaseResponse SaveUserPrev(string data)
        {
            // Same save-then-refresh order as SaveRolePrev, applied to p_employeetab keyed by
            // employeeid, with each user refreshed through UpdUserPurview.
            BaseResponse response = AddOrUpdTable(data, "p_employeetab", "employeeid");
            if (!response.success) return response;
            foreach (Hashtable row in DecodeRows(data))
            {
                string userId = (row["employeeid"] ?? row["employeeId"] ?? row["EmployeeID"] ?? row["userId"]) + "";
                if (string.IsNullOrEmpty(userId)) continue;
                BaseResponse r = dataImpl.UpdUserPurview(userId);
                if (!string.IsNullOrEmpty(r.msg)) response.msg = r.msg;
            }
            return response;
        }

        /// <summary>
        /// json 对象或数组转成行列表
        /// </summary>
        private static ArrayList DecodeRows(string data)
        {
            // Empty input yields null, which falls through both type tests and produces an empty
            // list.
            object obj = string.IsNullOrEmpty(data) ? null : JSON.Decode(data);
            ArrayList rows = new ArrayList();
            if (obj is Hashtable)
            {
                rows.Add(obj);
            }
            else if (obj is IList)
            {
                // Array elements that are not objects are dropped. Example: [{a:1},5] gives one
                // row.
                foreach (object o in (IList)obj)
                {
                    if (o is Hashtable) rows.Add(o);
                }
            }
            return rows;
        }
        #endregion

        #region 评论
        /// <summary>
        /// 取单据(或流程配置)的审核评论
        /// </summary>
        public IList<Hashtable> GetCommentList(string moduleId, string idVal, string stepCode)
        {
            DataTable dt = dataImpl.GetCommentList(moduleId, idVal, stepCode);
            // A null table becomes an empty list, so callers never receive null.
            return dt == null ? new List<Hashtable>() : dt.ToHashTable();
        }
        #endregion

        #region 扫描
        /// <summary>
        /// 按扫描值执行单据的扫描SQL, 取扫描到的数据
        /// </summary>
        public BaseResponse GetScanDatas(string moduleId, string scanVal, string idValue)
        {
            BaseResponse response = new BaseResponse();
            // The module is resolved with the current MenuId. Every scan method below depends on
            // this lookup.
            BillModule module = GetBillModule(moduleId, MenuId);
            // A missing module, or one without scan SQL, fails with the ScanSqlIsNull resource
            // key.
            if (module == null || string.IsNullOrEmpty(module.ScanSql))
            {
                response.msg = ResourceKeys.ScanSqlIsNull;
                return response;
            }
            // data holds an IList<Hashtable>, which the callers below cast back.
            response.data = ExecScanSql(module, scanVal, idValue);
            response.success = true;
            return response;
        }

        /// <summary>
        /// 扫描重复检查: 扫描值在本单明细里已有时, 不允许重复则提示
        /// </summary>
        /// <param name="repeat">是否允许重复扫描</param>
        /// <param name="dataIndex">扫描到的第几行</param>
        public BaseResponse CheckScanRepeat(string moduleId, string scanVal, string idValue, bool repeat, int dataIndex)
        {
            BaseResponse response = GetScanDatas(moduleId, scanVal, idValue);
            if (!response.success) return response;
            IList<Hashtable> rows = (IList<Hashtable>)response.data;
            if (rows.Count == 0)
            {
                response.success = false;
                response.msg = string.Format("扫描值[{0}]没有对应的数据", scanVal);
                return response;
            }
            // dataIndex picks one of the scanned rows. A negative value, or one at or past the row
            // count, is rejected as an invalid parameter.
            if (dataIndex < 0 || dataIndex >= rows.Count)
            {
                response.success = false;
                response.msg = LanguageUtil.InvalidParameter;
                return response;
            }
            // The duplicate check runs only when repeats are disallowed and a bill id is given. It
            // resolves the module again and searches the bill's detail rows.
            if (!repeat && !string.IsNullOrEmpty(idValue) && ScanValueInDetail(GetBillModule(moduleId, MenuId), scanVal, idValue))
            {
                response.success = false;
                response.msg = string.Format("扫描值[{0}]已扫描过, 不能重复扫描", scanVal);
                return response;
            }
            // success is still true from GetScanDatas; only data is narrowed to the chosen row.
            response.data = rows[dataIndex];
            return response;
        }

        /// <summary>
        /// 扫描后检查: 扫描到的记录与当前记录的相同字段值须一致
        /// </summary>
        public BaseResponse ScanAfterCheck(string moduleId, string scanVal, string idValue, string record)
        {
            BaseResponse response = GetScanDatas(moduleId, scanVal, idValue);
            if (!response.success) return response;
            IList<Hashtable> rows = (IList<Hashtable>)response.data;
            // A record that is empty or not a JSON object becomes null and is reported the same
            // way as a scan with no data.
            Hashtable current = string.IsNullOrEmpty(record) ? null : JSON.Decode(record) as Hashtable;
            if (rows.Count == 0 || current == null)
            {
                response.success = false;
                response.msg = string.Format("扫描值[{0}]没有对应的数据", scanVal);
                return response;
            }
            // Every column of the first scanned row is compared as a string with the current
            // record. Fields of the current record that are missing, null or empty are skipped.
            // Example: scanned {matno:'A1', qty:5} against current {matno:'', qty:'5'} passes.
            // Against {matno:'A2'} it fails on matno.
            foreach (DictionaryEntry de in rows[0])
            {
                string key = de.Key + "";
                object cur = current.ContainsKey(key) ? current[key] : null;
                if (cur != null && (cur + "") != "" && (cur + "") != (de.Value + ""))
                {
                    response.success = false;
                    response.msg = string.Format("扫描数据的[{0}]为[{1}], 与当前记录的[{2}]不一致", key, de.Value, cur);
                    return response;
                }
            }
            response.data = rows[0];
            return response;
        }

        /// <summary>
        /// App快速扫描: 取扫描数据并合并为一行返回, 已在明细中的扫描值不再返回
        /// </summary>
        public BaseResponse AppFastScan(string moduleId, string idValue, string scanVal)
        {
            BaseResponse response = GetScanDatas(moduleId, scanVal, idValue);
            if (!response.success) return response;
            IList<Hashtable> rows = (IList<Hashtable>)response.data;
            if (rows.Count == 0)
            {
                response.success = false;
                response.msg = string.Format("扫描值[{0}]没有对应的数据", scanVal);
                return response;
            }
            // other is a boolean saying whether the scan value already appears in the bill's
            // detail. data still carries the first scanned row either way, and an empty idValue
            // gives false.
            response.other = !string.IsNullOrEmpty(idValue) && ScanValueInDetail(GetBillModule(moduleId, MenuId), scanVal, idValue);
            response.data = rows[0];
            return response;
        }

        /// <summary>
        /// 执行扫描SQL: SQL中的参数都取扫描值, 主键参数取单据编号
        /// </summary>
        private IList<Hashtable> ExecScanSql(BillModule module, string scanVal, string idValue)
        {
            // Every parameter found in ScanSql is keyed in lower case and bound to the scan value.
            var pms = PublicUtil.GetParamValue(module.ScanSql).ToDictionary(p => p.ToLower(), p => scanVal);
            // The parameter named like the module's id field is then overwritten with the bill id.
            // Example: with parameters barcode and billid, IdField "billid", scanVal "X9" and
            // idValue "12", this gives {barcode:X9, billid:12}.
            if (!string.IsNullOrEmpty(module.IdField) && pms.ContainsKey(module.IdField.ToLower()))
            {
                pms[module.IdField.ToLower()] = idValue;
            }
            // The dictionary is handed to the IDictionary overload, which substitutes the values
            // straight into the SQL text.
            string sql = DealQuerySql(module.ScanSql, pms);
            return dbOperator.ExecuteDataTable(sql, true).ToHashTable();
        }

        /// <summary>
        /// 扫描值是否已在单据明细中
        /// </summary>
        private bool ScanValueInDetail(BillModule module, string scanVal, string idValue)
        {
            if (module == null || string.IsNullOrEmpty(module.DetailSql)) return false;
            // The detail SQL is filled from a one-field JSON object {IdField:'idValue'}. Single
            // quotes in the id are doubled before embedding, and a null id becomes an empty
            // string.
            string sql = DealQuerySql(module.DetailSql, string.Format("{{{0}:'{1}'}}", module.IdField, (idValue ?? "").Replace("'", "''")));
            DataTable dt = dbOperator.ExecuteDataTable(sql, true);
            // A match is any column of any detail row whose string form equals scanVal exactly, so
            // the comparison is case-sensitive and ignores which column holds it.
            return dt.AsEnumerable().Any(row => row.ItemArray.Any(v => (v + "") == scanVal));
        }
        #endregion

        #region App打印
        /// <summary>
        /// App打印数据: 每条记录按模块打印SQL取数据集
        /// </summary>
        /// <param name="_recs">记录(json 对象或数组)</param>
        /// <param name="printType">打印任务编号, 大于0时按任务取打印SQL</param>
        public BaseResponse GetAppPrintData(string _recs, string moduleId, int printType)
        {
            BaseResponse response = new BaseResponse();
            // The base-module check runs once and applies to every record in the batch.
            bool isBase = dataImpl.IsBaseModule(moduleId);
            ArrayList result = new ArrayList();
            foreach (Hashtable rec in DecodeRows(_recs))
            {
                // Each record is re-encoded to JSON because GetPrintData takes record text. This
                // gives one data context per record, in input order.
                result.Add(BuildWebPrintDataContext(GetPrintData(moduleId, JSON.Encode(rec), isBase, printType)));
            }
            response.data = result;
            // other carries the module's app print rows from dataImpl, alongside the per-record
            // data.
            response.other = dataImpl.GetAppPrintRows(moduleId);
            response.success = true;
            return response;
        }

        /// <summary>
        /// App标签打印: 用已发布的标签模板编译出打印任务
        /// </summary>
        /// <param name="recs">记录(json 对象或数组)</param>
        /// <param name="printType">标签模板编号</param>
        public BaseResponse GetAppLabelPrintData(string recs, string moduleId, int printType)
        {
            BaseResponse response = new BaseResponse();
            DataTable tpl = dataImpl.GetAppLabelTemplate(moduleId, printType, true);
            // A missing table, no rows, or a first row with empty content all fail with the same
            // "template not found" message.
            if (tpl == null || tpl.Rows.Count == 0 || string.IsNullOrEmpty(DataTableUtil.Get(tpl.Rows[0], "content", "") + ""))
            {
                response.msg = "未找到已发布的标签模板";
                return response;
            }
            DataRow row = tpl.Rows[0];
            var contexts = BuildAppLabelDataContexts(moduleId, DecodeRows(recs));
            // Compile receives the template content and one context per record. Name,
            // publishedVersion and printCount are read from the row with defaults "", 0 and 1 when
            // absent.
            var compileResult = AppLabelTemplateCompiler.Compile(DataTableUtil.Get(row, "content", "") + "", contexts, printType,
                DataTableUtil.Get(row, "printName", "") + "", StructUtil.ToInt32(DataTableUtil.Get(row, "publishedVersion", 0)),
                StructUtil.ToInt32(DataTableUtil.Get(row, "printCount", 1)), false);
            response.success = compileResult.Success;
            // On success data is the compiled Job; otherwise it is the error list. Warnings are
            // returned in other in both cases.
            response.data = compileResult.Success ? (object)compileResult.Job : compileResult.Errors;
            response.other = compileResult.Warnings;
            if (!compileResult.Success) response.msg = "标签模板编译失败";
            return response;
        }
        #endregion

        #region 方案
        /// <summary>
        /// 方案树: 模块在左树选中节点(modCode)下的方案组 (P_SystemModuleSchemeTab)
        /// </summary>
        public IList<Hashtable> GetTreeScheme(string moduleId, string _leftRecord)
        {
            // Empty or non-object left-tree JSON becomes an empty table, so modCode ends up as an
            // empty string rather than an error.
            Hashtable left = string.IsNullOrEmpty(_leftRecord) ? new Hashtable() : (JSON.Decode(_leftRecord) as Hashtable ?? new Hashtable());
            // The node code is looked up under modcode first, then under the speciesno spellings.
            string modCode = (left["modcode"] ?? left["modCode"] ?? left["speciesno"] ?? left["speciesNo"]) + "";
            // The SQL text comes from dataImpl, and modCode and moduleId are bound as parameters;
            // a null moduleId is sent as an empty string.
            DataTable dt = dbOperator.ExecuteDataTable(dataImpl.GetTreeSchemeSql(moduleId),
                dbOperator.GetParameter("@modCode", modCode, DbType.String),
                dbOperator.GetParameter("@moduleId", moduleId ?? "", DbType.String));
            return dt.ToHashTable();
        }

        /// <summary>
        /// 取方案组的规则
        /// </summary>
        public BaseResponse GetSchemeRule(int groupId)
        {
            BaseResponse response = new BaseResponse();
            response.data = dataImpl.GetDynamicSchemeRule(groupId);
            response.success = true;
            return response;
        }
        #endregion
    }
}
