/*
 * Saves a module's master record as an add or an edit, deletes module records and plain table
 * rows, and lists saved search schemes, all within the partial ModuleImpl class.
 * BuildAndSaveAoUData decides add versus edit with CheckIsAdd and fires the before-change event.
 * It then builds field models and save SQL, runs them through dataImpl.BaseDataSave, and retries
 * on two known error messages. On success it resolves the key and identity values, saves string
 * fields, links temporary attachments and prepares print info. Delete builds one delete batch per
 * id, runs it between before and after events, and reports the first failure; module.IdValue is
 * rewritten throughout and read by the event handlers.
 */
#region 引用
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Aspect;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Talsanix.WebErp.Core.BLL.Interface;
#endregion

namespace Talsanix.WebErp.Core.BLL.Impl
{ 
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 数据保存
        /// <summary>
        /// AOU操作通用模板
        /// </summary>
        /// <param name="module">模块信息</param>
        /// <param name="row">本次处理数据对应的Hashtable</param>
        /// <param name="dtColumns">模块的表头字段集合</param>
        /// <param name="leftRecord">下拉组合查询的下拉对象Hashtable集合</param>
        /// <param name="dtTableColumns">下拉查询对应主表的字段信息</param>
        /// <param name="identityField">本次操作对应的表的自增标识字段</param>
        /// <param name="isAdd">为true，强制转为添加，为null则根据实际情况判断</param>
        /// <returns></returns>
        private BaseResponse BuildAndSaveAoUData(BaseModule module, Hashtable row,
          DataTable dtColumns, Hashtable leftRecord, DataTable dtTableColumns, string identityField, bool apply, bool? isAdd, int count = 0, int comfirmFlag = 0)
        {
            var res = new BaseResponse();
            string idField = module.IdField;
            // A row without the key field yields an empty key, which CheckIsAdd always treats as
            // an add.
            string idValue = (row[idField] ?? "").ToString(); //主键值
            module.IdValue = idValue;
            //判断是否存在该条记录，如果不存在则转为添加模式，如果存在则转为修改模式
            bool _isAdd = CheckIsAdd((Module)module); //是否是添加 
            // The condition reduces to isAdd == true || _isAdd, so passing false or null never
            // forces an edit; only true can force an add.
            if ((isAdd == true && !_isAdd) || _isAdd) {
                _isAdd = true;//默认是添加
                //当自增主键model存在并且表头字段idfield为自增字段 
                if (idField == identityField) {
                    idValue = ""; //在添加模式下，对应自增字段的主键值应该传入空值
                    module.IdValue = "";
                    row[idField] = "";
                }
            }
            // MasterData is assigned before the before-change event, so that handler sees the row
            // with any key blanked above.
            module.MasterData = row;

            //执行方法的before事件
            //服务器函数 主表表头信息CUD之前执行  服务器函数
            eventHandler.CallBeforeModuleDataChange(module,
                _isAdd ? ActionType.Add : ActionType.Edit, null);

            #region 拼接Sql和验证
            // The returned field models carry per-field ValidMsg values that are checked next and
            // passed to BuildSaveSql and SaveStrFieldByPms later.
            List<FieldModel> fields = GetAOUFields_TabInfo(module, row,
                dtColumns, leftRecord, dtTableColumns, identityField, _isAdd, null, 0);

            #region 验证
            {
                // Every non-empty message is joined with "<br>", e.g. "A" and "B" give "A<br>B";
                // any message stops the save before SQL is built.
                string validMsg = string.Join("<br>", fields.Where(field => !string.IsNullOrEmpty(field.ValidMsg)).Select(field => field.ValidMsg).ToArray());
                if (!string.IsNullOrEmpty(validMsg))
                {
                    res.msg = validMsg;
                    res.success = false;
                    return res;
                }
                // An empty key is accepted only when the key is the identity column or
                // module.NewVer is set.
                if (string.IsNullOrEmpty(module.IdValue) && idField != identityField
                    && !module.NewVer)//且不是自增主键；增加一个参数，用以判断是否用新的存储过程p_NewBaseSave
                {
                    res.success = false;
                    res.msg = "旧版保存，非自增主键不能为空!请检查主键"+ idField+"的【defaultdata】字段是否有效，或存储过程p_BaseSave是否有效!";
                    return res;
                }
            }
            #endregion

            #region 数据保存并返回结果信息
            string funcCode = "";//接收函数编码
            // funcCode comes back through the out parameter; when it stays empty the string-field
            // and identity follow-up below is skipped.
            var sql = BuildSaveSql(module, module.MasterTable,
              identityField, fields, _isAdd, out funcCode);

            if (!string.IsNullOrEmpty(sql))
            {
                // Action code 1 means add and 2 means edit; Delete passes 3 to the same method.
                res = dataImpl.BaseDataSave(module, sql, _isAdd ? 1 : 2, comfirmFlag);
                //Log
                SysLog(string.Format("{0}->{1}{2}{3}{4}@#@{5}=>{6}", module.Title,
                  user.UserName, _isAdd ? "添加" : "修改", idValue,
                  res.success ? "成功" : "失败：" + res.msg, sql, JSON.Encode(row)), "操作模块");
            }
            else
            {
                res.success = false;
                res.msg = LanguageUtil.GetString("NoneField");
            }

            // A successful result whose other equals "99" returns at once, skipping retries and
            // all post-save work.
            if (res.success && (res.other ?? "").ToString() == "99") return res;//表示不允许保存，等待确认
            #endregion

            #region 失败逻辑处理
            if (!res.success)
            {
                #region 保存自动编号的数据失败，尝试两次

                // A duplicate-number message with a non-empty key clears the key and recurses.
                // count starts at 0 and retries run while count <= 1, so the call stops after at
                // most two retries (three attempts). Each retry re-runs CheckIsAdd and the
                // before-change event.
                if (res.msg.IndexOf("已经存在编号为", StringComparison.Ordinal) > -1
                  && !string.IsNullOrEmpty(module.IdValue) && count <= 1)
                {
                    module.IdValue = "";
                    row[idField] = "";
                    return BuildAndSaveAoUData(module, row,
                      dtColumns, leftRecord, dtTableColumns, identityField, apply, isAdd, ++count,comfirmFlag);
                }
                #endregion
                // This retry keeps the key as it is and shares the same count budget as the
                // duplicate-number retry.
                if (res.msg.IndexOf("EXECUTE 后的事务计数指示 BEGIN 和 COMMIT 语句的数目不匹配") > -1 && count <= 1)
                    return BuildAndSaveAoUData(module, row,
                      dtColumns, leftRecord, dtTableColumns, identityField, apply, isAdd, ++count,comfirmFlag);
                return res;
            }
            #endregion

            bool isPrintFile = false;//打印文件
            // A message starting with "printfile=" in any letter case marks a print result; the
            // message must then be preserved until GetPrintInfo reads it.
            if (res.success && res.msg.StartsWith("printfile=", StringComparison.OrdinalIgnoreCase)) {
                isPrintFile = true;
            }
            //没有字符串设置时直接返回
            if (string.IsNullOrEmpty(funcCode))
            {
                // res.other receives the local idValue, which is empty when the identity key was
                // blanked for an add.
                res.other = idValue;//将保存返回的IdValue写入到页面的form表单对应的主键字段中
                module.IdValue = idValue;
                if (res.success && isPrintFile)
                {
                    res.PrintInfo = GetPrintInfo(module.ModuleId,
                    new Regex("printfile=", RegexOptions.IgnoreCase).Replace(res.msg, ""), row);
                    res.msg = LanguageUtil.Success;
                }
                return res;
            }
            //更新字符串数值、附件和关联数据
            {
                // With a function code set, res.other must be a dictionary keyed by function code,
                // or the response is returned unchanged; a missing key leaves updInfo null.
                var funcInfo = res.other as Dictionary<string, UpdStrModule>;
                if (funcInfo == null) return res;
                UpdStrModule updInfo;
                funcInfo.TryGetValue(funcCode, out updInfo);

                //绑定自增主键格式=isAdd为添加的时候
                var IsNotAllowUpdIdentityInfo = true;
                // For an add whose key differs from the identity column, the saved row's identity
                // value is read back by key and written into updInfo. Setting the flag to false
                // makes the result use module.IdValue below.
                if (_isAdd && !string.IsNullOrEmpty(module.IdValue) && updInfo != null
                  && module.IdField != identityField  //当自增字段和主键不相同的时候
                  && !string.IsNullOrEmpty(identityField)
                  && !string.IsNullOrEmpty(updInfo.IdentityId)
                )
                {
                    string sqlIdentity = string.Format("select top 1 {0} from {1} where {2}='{3}'",
                                 identityField, module.MasterTable, module.IdField, EscapeSqlLiteral(module.IdValue));
                    var idValueIdentity = (dbOperator.ExecuteScalar(sqlIdentity, true) ?? "").ToString();
                    if (!string.IsNullOrEmpty(idValueIdentity))
                    {
                        updInfo.IdValue = idValueIdentity;
                        updInfo.IdentityId = idValueIdentity;
                        IsNotAllowUpdIdentityInfo = false;
                    }
                }

                //保存到的字段设置为只读,应该拿到主表保存后的主键值
                res.success = SaveStrFieldByPms(fields, updInfo);//当存在多个自增列某些列更新失败，则导致存储过程报错

                #region 处理自增主键的附件以及字段是否没有保存
                if (!isPrintFile)
                {
                    // A print result keeps its "printfile=" message here because the print block
                    // below still needs it.
                    res.msg = res.success ? LanguageUtil.Success : "数据已保存，但因自增主键原因导致部分字段以及附件未保存成功，请重新修改保存！";
                }
                #endregion
                if (updInfo != null && res.success)//将返回的自增主键记录
                {
                    // The result key is module.IdValue when the identity lookup above succeeded,
                    // and updInfo.IdValue otherwise.
                    string idValueResult = IsNotAllowUpdIdentityInfo ? updInfo.IdValue : module.IdValue;//是否允许更新idValueResult，试用于非常规格式
                    //需要判断 存储过程返回的 主键值是自身 还是 自动增长的主键值。 

                    //若添加的时候主键值idvalue不存在，修改的时候主键值就是传递进来的值
                    if (IsNotAllowUpdIdentityInfo && (_isAdd || string.IsNullOrEmpty(module.IdValue)) &&
                      //当自增字段和主键不相同的时候 
                      (module.IdField != identityField && !string.IsNullOrEmpty(identityField)) &&
                      //当updInfo.IdentityId存在的时候才赋值理论情况是不会存在为空的
                      //比如人事卡片####当模块的表头字段和模块的主表不存在自增的时候就会存在updInfo.IdentityId为空的情况####
                      !string.IsNullOrEmpty(updInfo.IdentityId))
                    {
                        string sqlIdentity = string.Format("select {0} from {1} where {2}='{3}'",
                          module.IdField, module.MasterTable, identityField, EscapeSqlLiteral(updInfo.IdentityId));
                        idValueResult = (dbOperator.ExecuteScalar(sqlIdentity, true) ?? "").ToString();
                        idValueResult = string.IsNullOrEmpty(idValueResult) ? module.IdValue : idValueResult;
                        module.IdValue = idValueResult;
                    }

                    //添加的时候当module.IdValue为空的情况下，往取updInfo.IdValue
                    if (_isAdd && string.IsNullOrEmpty(module.IdValue) && updInfo != null && !string.IsNullOrEmpty(updInfo.IdValue))
                    {
                        module.IdValue = updInfo.IdValue;
                    }

                    module.IdentityId = updInfo.IdentityId;

                    //将返回的自增主键记录
                    res.other = idValueResult;
                    //修改前台主键值
                    row[module.IdField] = module.IdValue;//前台的主键值不可以随意改变
                    //更新临时附件与记录的关系
                    if (row.ContainsKey("temp_attachment_id") && !string.IsNullOrEmpty(row["temp_attachment_id"]?.ToString()))
                    {
                        UpdateTempAttcInfo(module.ModuleId, row["temp_attachment_id"]?.ToString()??"", module.IdValue);
                    }

                    #region 打印文件处理
                    if (isPrintFile)
                    {
                        res.PrintInfo = GetPrintInfo(module.ModuleId,
                        new Regex("printfile=", RegexOptions.IgnoreCase).Replace(res.msg, ""), row);
                        res.msg = LanguageUtil.Success;
                    }
                    #endregion
                }

            }
            return res;
            #endregion
        }
        #endregion

        #region InSpec
        /// <summary>
        /// 判断是否是添加状态
        /// </summary>
        protected bool CheckIsAdd(Module module)
        {
            // A null module, empty table name or empty key counts as an add without querying; only
            // the key value is escaped, while table and field names go in as-is.
            if (module != null && !string.IsNullOrEmpty(module.MasterTable) && !string.IsNullOrEmpty(module.IdValue))
                return CheckIsAdd(module.MasterTable, string.Format("and {0}='{1}'", module.IdField, EscapeSqlLiteral(module.IdValue)));
            return true;
        }

        protected bool CheckIsAdd(string tabName, string idWhere)
        {
            // idWhere is appended after "where 1=1", so it must start with "and", e.g. "and
            // Code='A01'"; a count of zero or less means add.
            if (!string.IsNullOrEmpty(tabName) && !string.IsNullOrEmpty(idWhere))
                return (StructUtil.ToInt32(dbOperator.ExecuteScalar(string.Format("select count(1) from {0} where 1=1 {1}", tabName, idWhere), true)) <= 0);
            return true;
        }

        #endregion
        #region IModule 成员

        #region 数据删除
        /// <summary>
        /// 删除模块下的数据
        /// </summary>
        /// <param name="moduleId">模块Id</param>
        /// <param name="ids">数据Id(多个以“,”隔开)</param>
        /// <returns></returns>
        public BaseResponse Delete(string moduleId, string ids)
        {
            var res = new BaseResponse();//对象
            // Only the first failure is kept; the method returns it, otherwise the last response,
            // or a fresh response when no id was processed.
            BaseResponse failRes = null;//记录首个删除失败的结果
            //获取模块实体对象
            var module = GetBaseModule(moduleId, MenuId);
            if (module == null) return res;
            string[] idArry = ids.Split(',');
            // An empty id string skips the loop, and a missing module returns the fresh response
            // untouched.
            if (!string.IsNullOrEmpty(ids)) //idValue in('a','b')
            {
                foreach (string t in idArry)
                {
                    // Each id is trimmed and escaped, and blank entries are skipped, so "1, ,2"
                    // processes 1 and 2.
                    string idValue = EscapeSqlLiteral((t ?? "").Trim());
                    if (string.IsNullOrEmpty(idValue))
                    {
                        continue;
                    }

                    StringBuilder deleteSql = new StringBuilder();

                    //delete组织机构模块-相关表处理-1、先判断父级Id是否是字符串有这个字段，然后
                    if (module.IsSpecModule)
                    {
                        // For modules flagged IsSpecModule, the type of the LeftUnionField parent
                        // column selects how descendants are found.
                        var columnType = dataImpl.GetTableColumnType(module.MasterTable, module.LeftUnionField);
                        if (columnType != null)
                        {
                          if (columnType.IsValueType)
                            {
                                // The recursive CTE starts from rows whose parent column equals
                                // the id and walks down the tree. For example, with children 7 and
                                // 8 of id 5 and child 9 of 7, it deletes 7, 8 and 9; the row
                                // itself goes in the main delete.
                                deleteSql.AppendFormat(@"
                                WITH ttype({0},{1})
                                as
                                (
                                    SELECT  {0},{1} FROM {2} where {1} in('{3}') 
                                    UNION ALL  
                                    SELECT A.{0}, A.{1}  FROM {2} A,ttype b   
                                    where a.{1} = b.{0}
                                )
                                delete {2} where {0} in(select {0} from ttype);"
                                  , module.IdField
                                  , module.LeftUnionField
                                  , module.MasterTable
                                  , idValue);
                            }
                            else
                            {
                                // For a non-value-type parent column, the record's own
                                // LeftUnionField value is read and used as a code prefix.
                                var dt = dbOperator.ExecuteDataTable(
                                  string.Format("select {0} from {1} where {2} in ('{3}')",
                                  module.LeftUnionField, module.MasterTable, module.IdField, idValue), true);
                                var sqlAna = new SqlAnalyzer(module.LeftUnionFieldSql);
                                //组织机构
                                var addWhere = string.IsNullOrEmpty(sqlAna.OldWhere) ? "where 1=1 " : sqlAna.OldWhere; //获取where后的条件
                                foreach (string id in dt.Rows.Cast<DataRow>().Select(row => row[module.LeftUnionField]?.ToString() ?? ""))
                                {
                                    string id2 = EscapeSqlLiteral(id);
                                    if (!string.IsNullOrEmpty(id))
                                    {
                                        // LIKE 'x_%' needs at least one more character, so code
                                        // "01" deletes "0101" and "010203" but not "01" itself.
                                        deleteSql.AppendFormat(
                                          "delete {0} {3} and {1} like '{2}_%';", module.MasterTable,
                                          module.LeftUnionField, id2, addWhere);
                                    }
                                }
                            }
                        };
                    }
                    //----delete 主表
                    deleteSql.AppendFormat("delete {0} where {1} in ('{2}');", module.MasterTable, module.IdField,
                      idValue);

                    // The event handlers get the raw id t, while the SQL uses the trimmed and
                    // escaped value.
                    module.IdValue = t;//deleting 事件中取需要取的IdValue

                    //服务器函数 加载之前
                    eventHandler.CallBeforeModuleDataDelete(module, res);

                    var sql = deleteSql.ToString();
                    res = dataImpl.BaseDataSave(module, sql, 3, 0);
                    if (!res.success && failRes == null) failRes = res;
                    //Log
                    SysLog(string.Format("{0}删除{1}模块数据:{2}{3}@#@{4}", user.UserName, module.Title, t,
                      res.success ? "成功" : "失败", sql), "操作模块");

                    #region 附件处理
                    // Attachments are removed and the after-event fired only when the delete
                    // succeeded, so a refused delete keeps both.
                    if (res.success) DelAttcFile(moduleId, idValue);//删除被拒绝时记录仍在, 附件留下
                    #endregion
                    if (res.success) eventHandler.CallAfterModuleDataDelete(module, res);
                }
            }
            return failRes ?? res;
        }

        /// <summary>
        /// （表头编辑，保存表里相关信息）删除数据库表数据
        /// </summary>
        /// <param name="tabName"></param>
        /// <param name="idField"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public BaseResponse DeleteTabData(string tabName, string idField, string ids)
        {
            var res = new BaseResponse();//返回结果
            string[] idArry = ids.Split(',');
            if (!string.IsNullOrEmpty(ids))
            {
                // Both names are re-quoted by the T-SQL parser; an unparsable name makes the call
                // fail without running SQL.
                string tabSqlName = QuoteSqlName(tabName);
                string idSqlName = QuoteSqlName(idField);
                if (string.IsNullOrEmpty(tabSqlName) || string.IsNullOrEmpty(idSqlName))
                {
                    res.success = false;
                    return res;
                }
                ids = EscapeSqlLiteral(ids);
                if (ids.IndexOf(",", StringComparison.Ordinal) > -1)
                {
                    // Escaping comes before the comma replacement, so "a,b" becomes in ('a','b');
                    // spaces are not trimmed, so "a, b" matches ' b'.
                    ids = ids.Replace(",", "','");
                }
                StringBuilder deleteSql = new StringBuilder();
                deleteSql.AppendFormat("delete {0} where {1} in ('{2}');", tabSqlName, idSqlName, ids);
                // Success means at least one row was deleted; no matching rows count as failure.
                res.success = dbOperator.ExecuteNonQuery(deleteSql.ToString(), true) > 0;
            }
            return res;
        }

        /// <summary>
        /// 将表名或字段名解析为（可带架构的）对象名，并以方括号分隔各部分
        /// </summary>
        private static string QuoteSqlName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            IList<ParseError> errors;
            // Parses the name as a schema object name with quoted identifiers off; parse errors or
            // no identifiers return null.
            var parsed = new TSql100Parser(false).ParseSchemaObjectName(new StringReader(name), out errors);
            if (parsed == null || (errors != null && errors.Count > 0) || parsed.Identifiers.Count == 0) return null;
            // Each name part is bracketed with "]" doubled, e.g. "dbo.Order" becomes
            // "[dbo].[Order]".
            return string.Join(".", parsed.Identifiers.Select(i => "[" + i.Value.Replace("]", "]]") + "]").ToArray());
        }
        #endregion

        #region 方案管理

        private string ctJson(string vals)
        {
            // Turns "a=1|b=2" into "{a:1,b:2}" by character replacement alone; no quotes are
            // added.
            return "{" + vals.Replace("=", ":").Replace("|", ",") + "}";
        }

        private Hashtable ctHtb(string vals)
        {
            Hashtable htb = new Hashtable();
            string[] ss = vals.Split(new char[] { '|' });
            foreach (string s in ss)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    // Appending "=" guarantees a second element, so "a" maps to "", "a=1=2" keeps
                    // only "1", and a repeated key keeps its last value.
                    string[] s2 = (s + "=").Split(new char[] { '=' });
                    htb[s2[0]] = s2[1];
                }
            }
            return htb;
        }

        /// <summary>
        /// 获取方案管理列表
        /// </summary>
        /// <param name="menuId"></param>
        /// <returns></returns>
        public IList<Hashtable> GetSchemesList(string menuId)
        {
            // Schemes are loaded for the given menu and the current user; a null searchvalue
            // becomes "{}".
            DataTable dt = dataImpl.GetReportProjectList(menuId, user.UserId);
            var lstHt = dt.Rows.Cast<DataRow>().Select(row => new Hashtable
                            {
                                {"name", row["projectname"]},
                                {"vals", this.ctJson(row["searchvalue"]?.ToString()??"")}
                            }).ToList();
            return lstHt;

        }

        #endregion
        #endregion
    }
}
