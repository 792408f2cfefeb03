/*
 * Reads and drives bill approval workflow data through the shared dbOperator: common audit
 * remarks, step history and current flow state per document, per-user step-group counts, and
 * submitting or withdrawing a bill. Each query picks a base-data table set (p_base...) or a bill
 * table set (wms_bill...) by the isBase flag. Flow operation table names get an "ex" suffix when
 * exitFlowExOper is set. Columns are probed with col_length before SQL is built, so optional
 * columns are used only where the schema has them. BillApply logs the action, builds parameters
 * for p_billApply and hands off to ExecSelectOperStore.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 单据审批
    /// </summary>
    public partial class DataImpl : Impl.OptBaseImpl
    {
        #region 单据审批

        /// <summary>
        /// 获取常用审批意见
        /// </summary>
        /// <returns></returns>
        public DataTable GetAuditRemark()
        {
            try
            {
                // Rows are numbered by orderid descending but returned ascending, so orderids
                // 1,2,3 come out with values 3,2,1; only rows tagged 1201 are read.
                string sql = @"select row_number() over (order by orderid desc) value,mix_apellation text from p_basemixinfotab a " +
                    "where a.tag ='1201' order by orderid";
                var dt = dbOperator.ExecuteDataTable(sql, true);
                return dt;
            }
            catch (Exception ex)
            {

                // Rethrows with the original stack so callers see the database error unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取流程步骤
        /// </summary>
        /// <param name="idValue"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetBaseFlowStep(string idValue, bool isBase)
        {
            try
            {
                // col_length receives the dbo-qualified name; when operSignature exists it is
                // spliced into the select list through placeholder {1}, otherwise the empty string
                // leaves the list as is, so the result has one column more or less depending on
                // the database.
                string tableName = isBase ? "p_baseflowstep" : "wms_billflowstep";
                //是否存在签名，启用电子签名
                string signature = StructUtil.ToBoolean(dbOperator.ExecuteScalar(@"select case when col_length(@tableName, 'operSignature') is null then 0 else 1 end",
                    dbOperator.GetParameter("@tableName", "dbo." + tableName, DbType.String))) ? ",operSignature as opersignature" : "";
                // Each replace maps a direction letter wherever it appears, r to 已退回, f to 已审核, z
                // to 转发, j to 转交, while sta keeps the raw code; rows with a nonzero autostep are
                // dropped, a null autostep counting as 0, and the newest step comes first.
                var sql = string.Format("select replace(replace(replace(replace(operdirection,'r','已退回'),'f','已审核'),'z','转发'),'j','转交') as sh,operdirection," +
                    "stepname,operadvice,operatorname{1},applytime,stepcode,operdirection sta " +
                    "from {0} where flowsourcekey=@idValue and isnull(autostep,0)=0 order by id desc", tableName, signature);
                var dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@idValue", idValue, DbType.String));
                return dt;
            }
            catch (Exception ex)
            {

                throw;
            }
        }
        /// <summary>
        /// 获取流程步骤记录
        /// </summary>
        /// <param name="idValue"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetFlowStepHis(string idValue, bool isBase)
        {
            try
            {
                // stepTme is the seconds from happenTime to operTime, e.g. 10:00:00 to 10:01:30
                // gives 90; unlike GetBaseFlowStep, automatic steps are kept here.
                var sql = string.Format(@"select stepCode, stepName, happenTime, operTime, " +
                    @"datediff(SECOND  ,happenTime, operTime) as stepTme, operatorId, operatorName, " +
                    @"operAdvice, operDirection, autoStep from {0} where flowSourceKey=@idValue " +
                    @"order by id desc", isBase ? "p_baseflowstep" : "wms_billflowstep");
                var dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@idValue", idValue, DbType.String));
                return dt;
            }
            catch (Exception ex)
            {

                throw;
            }
        }
        /// <summary>
        /// 获取当前流程状态
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetFlowStepState(string moduleId, string idValue, bool isBase)
        {
            try
            {
                // Table name is composed from both flags, e.g. isBase false with exitFlowExOper
                // true reads wms_BillflowOperex.
                var sql = string.Format("select * from {0}{1} where keyvalue=@idValue and modid=@moduleId",
                    isBase ? "p_baseflowOper" : "wms_BillflowOper", exitFlowExOper ? "ex" : "");
                var dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@idValue", idValue, DbType.String),
                 dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
                return dt;
            }
            catch (Exception ex)
            {

                throw;
            }
        }

        /// <summary>
        /// 流程环节统计
        /// </summary>
        /// <param name="masterTab"></param>
        /// <param name="menuPrefix"></param>
        /// <param name="userName"></param>
        /// <param name="moduleId"></param>
        /// <param name="idField"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetStepDataCounts(string masterTab, string menuPrefix, string userName, string moduleId, string idField, bool isBase)
        {
            try
            {
                var sql = "";
                // An empty or null table name returns null rather than an empty table, so callers
                // must handle null.
                if (string.IsNullOrEmpty(masterTab))
                    return null;
                else
                {
                    // These names are spliced into SQL text, so each must exist as a column;
                    // otherwise an ArgumentException is thrown before any query runs.
                    if (!ColumnExists(masterTab, menuPrefix + "stepOver") || !ColumnExists(masterTab, menuPrefix + "stepcode")
                        || !ColumnExists(masterTab, idField))
                        throw new ArgumentException("单据表或字段不存在");
                    if (isBase)
                    {
                        // Finished documents (stepOver=1) get step code 100 and the group 已完成单据,
                        // so the outer sum collapses them into one row. The inner join drops
                        // documents whose step code has no matching step for @moduleId. A document
                        // counts only if the user is in its browsers or operators list; wrapping
                        // both sides in commas makes "li" match ",zhang,li," but not "lin".
                        sql = string.Format(@"select sum(tot) tot,stepgroup,stepover from (
	                                         select case when a.{1}stepOver=1 then '100' else a.{1}stepcode end stepcode,isnull(a.{1}stepOver,0) stepover,
                                             case when a.{1}stepOver=1 then '已完成单据' else b.stepgroup end stepgroup, count(1) tot from {0} a  
	                                         inner join {4} b on a.{1}stepcode=b.stepcode and b.typecode=@moduleId
	                                         where  exists(select 1 from {5} where keyvalue=a.{6}   
	                                         and (charindex(','+@userName+',',','+browsers+',')>0 or charindex(','+@userName+',',','+operators+',')>0))
	                                         group by {1}stepcode,{1}stepOver,b.stepgroup
                                         ) a group by stepgroup,stepover", masterTab, menuPrefix, userName, moduleId,
                                         "p_systemdlltabflow", "p_baseflowoper" + (exitFlowExOper ? "ex" : ""), idField);
                    }
                    else
                    {
                        // Batch returns 1 when the column exists on the table and 0 otherwise.
                        sql = "if col_length(@tableName, @columnName) is not null \r\n " +
                                        "exec('select 1;')\r\n " +
                                   "else \r\n" +
                                   "exec('select 0');";

                        var whereSql = "";
                        //判断是否拆滚处理
                        var isSplite = StructUtil.ToInt32(dbOperator.ExecuteScalar(sql,
                            dbOperator.GetParameter("@tableName", masterTab, DbType.String),
                            dbOperator.GetParameter("@columnName", menuPrefix + "colseid", DbType.String)));
                        // When the close column exists, only rows with it null or 0 are counted;
                        // whereSql ends in "and" so it joins the exists clause, and stays empty
                        // otherwise.
                        if (isSplite > 0)
                        {
                            whereSql = string.Format("isnull({0}colseid,0)=0 and", menuPrefix);
                        }
                        // Same shape as the base query, but over P_systembillflow and the wms flow
                        // operation table, with the optional close filter in {6}.
                        sql = string.Format(@"select sum(tot) tot,stepgroup,stepover from (
	                                         select case when a.{1}stepOver=1 then '100' else a.{1}stepcode end stepcode,isnull(a.{1}stepOver,0) stepover,
                                             case when a.{1}stepOver=1 then '已完成单据' else b.stepgroup end stepgroup, count(1) tot from {0} a  
	                                         inner join {4} b on a.{1}stepcode=b.stepcode and b.typecode=@moduleId
	                                         where {6} exists(select 1 from {5} where keyvalue=a.{7}  
	                                         and (charindex(','+@userName+',',','+browsers+',')>0 or charindex(','+@userName+',',','+operators+',')>0))
	                                         group by {1}stepcode,{1}stepOver,b.stepgroup
                                         ) a group by stepgroup,stepover", masterTab, menuPrefix, userName, moduleId,
                                         "P_systembillflow", "wms_billflowoper" + (exitFlowExOper ? "ex" : ""), whereSql, idField);
                    }
                    // Only @userName and @moduleId are bound; every other value is already in the
                    // SQL text.
                    var dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@userName", userName, DbType.String),
                        dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
                    return dt;
                }
            }
            catch (Exception ex)
            {

                throw;
            }
        }
        /// <summary>
        /// True when col_length finds the column, false when the table or column is missing.
        /// </summary>
        private bool ColumnExists(string tableName, string columnName)
        {
            return StructUtil.ToBoolean(dbOperator.ExecuteScalar("select case when col_length(@tableName, @columnName) is null then 0 else 1 end",
                dbOperator.GetParameter("@tableName", tableName, DbType.String),
                dbOperator.GetParameter("@columnName", columnName, DbType.String)));
        }
        /// <summary>
        /// 单据审批申请
        /// </summary>
        /// <param name="module"></param>
        /// <param name="stateEn"></param>
        /// <param name="applyType"></param>
        /// <returns></returns>
        public BaseResponse BillApply(BillModule module, BillStateEn stateEn, int applyType)
        {
            try
            {
                // applyType 2 is logged as 撤回 and any other value as 提交.
                SysLog($"{module.MenuName}->{user.UserName}{(applyType == 2 ? "撤回" : "提交")}{module.IdValue}", "单据审批");
                var model = new Web.Core.Entities.BaseResponse();
                try
                {
                    // applyType is bound as a string under @comfirmType; type code and bill id
                    // carry sizes 10 and 100.
                    List<DbParameter> parms = new List<DbParameter>()
                    {
                        dbOperator.GetParameter("@typeCode",module.TypeCode,DbType.String,10),
                        dbOperator.GetParameter("@billDocumentId",module.IdValue,DbType.String,100),
                        dbOperator.GetParameter("@operatorId",user.UserId,DbType.Int32),
                        dbOperator.GetParameter("@operatorName",user.UserName,DbType.String),
                        dbOperator.GetParameter("@comfirmType",applyType,DbType.String),
                    };
                    //存储过程包含某些参数
                    var storeParam = dbOperator.GetStoreParams("p_billApply");
                    // Procedure parameters are compared in lower case, so @confirmflag is passed
                    // only when p_billApply declares it under any casing.
                    if (storeParam.Any(pm => pm.ParameterName.ToLower() == "@confirmflag"))
                    {
                        parms.Add(dbOperator.GetParameter("@confirmflag", stateEn.comfirmFlag, DbType.Int32));
                    }
                    // On success the stored procedure result is returned directly; model is filled
                    // only on failure.
                    return ExecSelectOperStore("p_billApply", module, stateEn, parms);
                }
                catch (Exception ex)
                {
                    // Inner failures become a response with success false and data 0 instead of an
                    // exception, so the outer catch only sees errors from logging or setup.
                    model.success = false;
                    // Carriage returns in the error text become <br /> so the message renders as
                    // HTML lines.
                    model.msg = $"提交失败{ex.GetErrMsg().Replace("\r", "<br />")}";
                    model.data = 0;
                }
                return model;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        #endregion
    }
}
