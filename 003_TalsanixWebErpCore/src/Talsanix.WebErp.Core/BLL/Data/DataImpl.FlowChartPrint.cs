/*
 * Reads and writes the flow-chart and print settings kept in system tables for modules and bills,
 * all through the shared dbOperator. Flow-chart steps come from base-module or bill tables, chosen
 * by the module's runtime type, and are joined with the operation rows of one record. When a
 * record id is given and the record exists, each step row is then filtered through
 * IsFlowStepShown. Flow-chart display options are stored one row per option name, in a table
 * picked by GetFlowChartStepCfgTable, with each value held as JSON text. The print members read
 * print SQL, web print content and app label templates, and insert or update web print content.
 */
namespace Talsanix.WebErp.Core.BLL.Data
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web;
    using Talsanix.Web.Core.Entities;
    using Talsanix.Web.Core.Util;
    using Talsanix.WebErp.Core.BLL.Impl;
    using Talsanix.WebErp.Core.Entities;

    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        ///     获取流程图数据
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public DataTable GetFlowChartData(ModuleBase module)
        {
            try
            {
                var idValue = module.IdValue ?? "";
                var typeCode = module.ModuleId ?? "";
                var billType = module.BillType?.ToString() ?? "";
                string sql = null, operTableName = null, stepTableName = null;

                // The runtime type of the module picks the table pair: BaseModule instances use
                // the base-module step and operation tables, and every other ModuleBase uses the
                // bill tables.
                if (module is BaseModule)
                {
                    operTableName = "p_baseflowoper";
                    stepTableName = "P_Systemdlltabflowtypestep";
                }
                else
                {
                    operTableName = "wms_billflowOper";
                    stepTableName = "p_systembillflowtypestep";
                }

                // The oper join matches the step's own operation row for this record, using the
                // table name with an "ex" suffix when exitFlowExOper is set. oper1 matches every
                // operation row of the record, whatever its step, so a step row repeats once per
                // recorded step, with oversteps holding that step's code. When no oper row exists,
                // the isnull calls fall back to the step's viewUser and operUser, and stepover
                // becomes -1.
                sql =
                    $@"select oper1.pstepcode oversteps, step.*,isnull(oper.browsers,step.viewUser) operbrowsers,isnull(oper.operators,step.operUser) operoperators,isnull(oper.stepover,-1) stepover from {stepTableName} step
            left join {operTableName}{(this.exitFlowExOper ? "ex" : "")} oper on oper.modid=step.typecode and oper.billtype=step.billtype and oper.stepcode=step.stepcode and oper.keyvalue=@idValue
            left join {operTableName} oper1 on oper1.modid=step.typecode and oper1.billtype=step.billtype  and oper1.keyvalue=@idValue
            where step.typecode=@typeCode and step.billtype=@billType order by step.stepcode;";

                var data = this.dbOperator.ExecuteDataTable(sql,
                    this.dbOperator.GetParameter("@idValue", idValue, DbType.String),
                    this.dbOperator.GetParameter("@typeCode", typeCode, DbType.String),
                    dbOperator.GetParameter("@billType", billType, DbType.String));

                // With an empty idValue, or no configured steps, the steps come back unfiltered,
                // with no per-record data.
                if (!string.IsNullOrEmpty(idValue) && data.Rows.Count > 0) // 模块有数据，对流程图处理审核例外作后处理
                {
                    // MasterTable and IdField go into the SQL text as they are; only the id value
                    // is bound as a parameter.
                    var curTab = this.dbOperator.ExecuteDataTable(
                        $"select top 1 * from {module.MasterTable} where {module.IdField}=@idValue",
                        this.dbOperator.GetParameter("@idValue", idValue, DbType.String));
                    // If the record is not found, the unfiltered step data is returned.
                    if (curTab.Rows.Count > 0)
                    {
                        // Clone copies only the schema, and the CopyToDataTable overload that
                        // takes a target table leaves it empty when no row passes. The overload
                        // without a target throws on an empty sequence.
                        var shownData = data.Clone();
                        data.Rows.Cast<DataRow>()
                            .Where(row => this.IsFlowStepShown(row, module, idValue, curTab))
                            .CopyToDataTable(shownData, LoadOption.OverwriteChanges);
                        data = shownData;
                    }
                }

                return data;
            }
            catch (Exception ex)
            {
                throw;
            }
        }



        /// <summary>
        ///     获取流程图显示设置options
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="moduleType"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public DataTable GetFlowChartOption(string moduleId, int moduleType, string billType)
        {
            moduleId = moduleId ?? "";
            billType = billType ?? "";
            // An unknown moduleType gives no table name, and the caller gets an empty DataTable
            // with no columns.
            var optionTableName = GetFlowChartStepCfgTable(moduleType);
            if (string.IsNullOrEmpty(optionTableName))
            {
                return new DataTable();
            }

            var sql = $"select * from {optionTableName} where typecode=@typecode and billtype=@billType";
            var ds = dbOperator.ExecuteDataTable(sql,
                this.dbOperator.GetParameter("@typecode", moduleId, DbType.String),
                this.dbOperator.GetParameter("@billType", billType, DbType.String));
            return ds;
        }

        /// <summary>
        ///     更新流程图显示设置options
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="moduleType"></param>
        /// <param name="billType"></param>
        /// <param name="options"></param>
        /// <param name="ifDelete">是否删除原有options</param>
        /// <returns></returns>
        public BaseResponse UpdateFlowChartOption(string moduleId, int moduleType, string billType, Hashtable options, bool ifDelete)
        {
            var rtn = new BaseResponse();
            moduleId = moduleId ?? "";
            billType = billType ?? "";
            var optionTableName = GetFlowChartStepCfgTable(moduleType);
            // The write statements bind billType as Int32, while GetFlowChartOption binds the same
            // column as a string.
            var intBillType = billType.ToInt32();

            // The message tells a bad module type apart from a missing moduleId or options.
            if (string.IsNullOrEmpty(optionTableName) || string.IsNullOrEmpty(moduleId) || options == null)
            {
                rtn.success = false;
                rtn.msg = (string.IsNullOrEmpty(optionTableName) ? "错误的流程图模块类型" : "上传流程图options失败");
                return rtn;
            }

            try
            {
                // With ifDelete, all options for this module and bill type are removed first, so
                // keys missing from options disappear. Without it, only the given keys are
                // touched. An empty Hashtable with ifDelete true just clears the options.
                if (ifDelete)
                {
                    dbOperator.ExecuteNonQuery($"delete from {optionTableName} where typecode=@typecode and billType=@billType",
                        this.dbOperator.GetParameter("@typecode", moduleId, DbType.String),
                        this.dbOperator.GetParameter("@billType", intBillType, DbType.Int32));
                }

                // Each key is upserted: a lookup by typecode, billType and cfgName decides between
                // insert and update.
                foreach (var key in options.Keys)
                {
                    string cfgName = key?.ToString() ?? "";
                    // The option value is stored as the text returned by JSON.Encode, with null
                    // replaced by an empty string.
                    var cfgValue = JSON.Encode(options[key]) ?? "";
                    // This parameter array is used only for the existence check; the insert and
                    // update build fresh parameters.
                    var parms = new[]
                    {
                        this.dbOperator.GetParameter("@typecode", moduleId, DbType.String),
                        this.dbOperator.GetParameter("@billType", intBillType, DbType.Int32),
                        this.dbOperator.GetParameter("@cfgName", cfgName, DbType.String)
                    };
                    var ds = dbOperator.ExecuteDataTable(
                            $"select cfgName from {optionTableName} where typecode=@typecode and billType=@billType and cfgName=@cfgName",parms);

                    if (ds.Rows.Count == 0)
                    {
                        dbOperator.ExecuteNonQuery(
                            $"insert into {optionTableName} (typeCode, billType, [option], cfgName) values(@typecode, @billType, @option, @cfgName)",
                            this.dbOperator.GetParameter("@typecode", moduleId, DbType.String),
                            this.dbOperator.GetParameter("@billType", intBillType, DbType.Int32),
                            this.dbOperator.GetParameter("@option", cfgValue, DbType.String),
                            this.dbOperator.GetParameter("@cfgName", cfgName, DbType.String));
                    }
                    else
                    {
                        dbOperator.ExecuteNonQuery(
                            $"update {optionTableName} set [option]=@option where typecode=@typecode and billType=@billType and cfgName=@cfgName",
                            this.dbOperator.GetParameter("@option", cfgValue, DbType.String),
                            this.dbOperator.GetParameter("@typecode", moduleId, DbType.String),
                            this.dbOperator.GetParameter("@billType", intBillType, DbType.Int32),
                            this.dbOperator.GetParameter("@cfgName", cfgName, DbType.String));
                    }
                }
            }
            catch
            {
                // Any exception ends the loop with a failure response. Keys already written before
                // the failure, and the delete, stay as executed.
                rtn.success = false;
                rtn.msg = "上传流程图options失败";
                return rtn;
            }

            rtn.success = true;
            rtn.msg = "上传流程图options成功";
            return rtn;
        }

        /// <summary>
        ///     获取更新流程图列表，将msSQL管理的数据库中的流程图同步更新到网站
        /// </summary>
        /// <returns></returns>
        public Hashtable GetUpdFlowChartList()
        {
            var data = new Hashtable();
            // Each list holds the distinct typeCode and billType pairs that have at least one step
            // whose autoStep is null or 0, ordered by billType.
            var ds = dbOperator.ExecuteDataTable("select distinct typeCode, billType from P_Systemdlltabflowtypestep where isnull( autoStep, 0) = 0 order by billType",true);
            var ds1 = dbOperator.ExecuteDataTable("select distinct typeCode, billType from p_systembillflowtypestep where isnull( autoStep, 0) = 0 order by billType", true);
            data.Add("baseModuleList", ds);
            data.Add("billList", ds1);
            return data;
        }

        /// <summary>
        /// Returns false when cond contains any listed keyword as a case-insensitive substring. For
        /// example, "color" matches on "or". Otherwise it first tries cond as a boolean condition
        /// and returns true or false; failing that, it tries cond as a plain expression and returns
        /// the raw scalar. For "1=1" the case form gives 1, so the result is true. Any exception
        /// also returns false.
        /// </summary>
        public object EvalCond(string cond)
        {
            try
            {
                var reg = new Regex(
                    "select|insert|delete|from|count\\(|drop table|update|truncate|asc\\(|mid\\(|char\\(|xp_cmdshell|exec master|netlocalgroup administrators|:|net user|\"|or|and", RegexOptions.IgnoreCase);
                if (reg.IsMatch(cond)) return false;
                string sql = $"select case when {cond} then 1 else 0 end";
                // The CASE form is used only if ValidateCmd accepts it; an expression that is not
                // a condition falls through to the plain select.
                if (this.dbOperator.ValidateCmd(sql)) return dbOperator.ExecuteScalar(sql, true).ToBoolean();

                sql = $"select {cond}";
                if (this.dbOperator.ValidateCmd(sql)) return dbOperator.ExecuteScalar(sql, true);

                return false;
            }
            catch
            {
                return false;
            }
        }

        #region JR_Web_Print

        /// <summary>
        /// A row comes back only when the print job exists and its printSta is null or 0, so a job
        /// already marked as printed gives no row.
        /// </summary>
        public bool GetPrintSta(int pid)
        {
            return dbOperator.ExecuteScalar(
                "select 1 from p_systemWebPrintTab where id=@id and isnull(printSta,0)=0", this.dbOperator.GetParameter("@id", pid, DbType.Int32)).ToBoolean();
        }

        public DataTable GetPrintSqls(int pid)
        {
            // Uses the same printSta filter as GetPrintSta, so a printed job yields an empty
            // table.
            return dbOperator.ExecuteDataTable(
                "select sql1,sql2,sql3,sql4 from p_systemWebPrintTab where id=@id and isnull(printSta,0)=0", this.dbOperator.GetParameter("@id", pid, DbType.Int32));
        }
        /// <summary>
        ///     获取模块或单据的打印SQL
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="recStr"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetPrintSqls(string moduleId, string recStr, bool isBase = true)
        {
            // Bill types are the default; isBase switches to the module table, keyed by dllcoid.
            // Both branches alias their columns to sql1 through sql4, so callers read the same
            // names as from the pid overload.
            string tableName = "p_systembilltype", whereString = "typecode=@code", fieldStr = "billprintSql sql1,billprintsql1 sql2,billprintsql2 sql3,billprinttype sql4";
            if (isBase)
            {
                tableName = "p_systemdlltab";
                fieldStr = "printSql sql1,printsql1 sql2,printsql2 sql3,printtype sql4";
                whereString = "dllcoid=@code";
            }
            string sql = string.Format("select {0} from {1} where {2}", fieldStr, tableName, whereString);
            var ds = dbOperator.ExecuteDataTable(sql, this.dbOperator.GetParameter("@code", moduleId, DbType.String));
            return ds;
        }


        /// <summary>
        ///     获取web打印信息
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="printFileName"></param>
        /// <returns></returns>
        public DataTable GetWebPrintInfo(string moduleId, string printFileName)
        {
            // Returns every matching id and content pair for the module tab and print name; the
            // table is empty when none exists.
            var selectSql = "select id,content from p_systemwebPrint psp where tab=@tab and printname=@printname";
            DataTable ds = dbOperator.ExecuteDataTable(selectSql,
                this.dbOperator.GetParameter("@printname", printFileName, DbType.String),
                this.dbOperator.GetParameter("@tab", moduleId, DbType.String));
            return ds;
        }

        public string AddOrUpdWebPrint(string moduleId, string printName, string content, string id)
        {
            string sql = "";
            if (string.IsNullOrEmpty(id))
            {
                // An empty id means insert. The id is set to "0" so the Int32 @id parameter still
                // has a value, even though the insert text does not use it.
                id = "0";
                // After the insert, @@identity returns the new row's id to the caller.
                sql = "insert into p_systemwebPrint(tab,printname,content) values(@tab,@printname,@content);select @@identity;";
            }
            else
            {
                // select @id echoes the given id back, even when no row matched the update.
                sql = "update p_systemwebPrint set content=@content where id=@id;select @id;";
            }

            var parms = new DbParameter[]{
                    this.dbOperator.GetParameter("@printname", printName, DbType.String),
                    this.dbOperator.GetParameter("@content", content, DbType.String),
                    this.dbOperator.GetParameter("@tab", moduleId, DbType.String),
                    this.dbOperator.GetParameter("@id", id, DbType.Int32)
                };

            // A null scalar becomes an empty string.
            var retStr = dbOperator.ExecuteScalar(sql, parms)?.ToString() ?? "";

            return retStr;
        }
        #endregion

        #region App_label_print

        /// <summary>获取标签打印模板列表（用于客户端标签打印）</summary>
        /// <param name="moduleId">模块编号，即程序中使用的moduleid</param>
        /// <param name="publishedOnly">只获取发布过的，true：只取可见且已发布的模板及其发布字段，false：取全部模板的设计字段</param>
        public DataTable GetAppLabelTemplates(string moduleId, bool publishedOnly)
        {
            // In published mode the published columns are aliased to printName, orderId and
            // printCount. This gives callers the same column names in both modes.
            var publishedFields = publishedOnly ? "publishedName printName,publishedOrderId orderId,publishedPrintCount printCount" : "printName,orderId,printCount";
            // hasDraftChanges is 1 only when both versions are non-null and differ; a null on
            // either side makes the comparison unknown, so it is 0.
            var sql = $@"select id,tab,{publishedFields},visible,
                                   draftVersion,publishedVersion,publishedDraftVersion,
                                  case when draftVersion<>publishedDraftVersion then 1 else 0 end hasDraftChanges,
                                  modifyOperatorId,modifyOperatorName,modifyTime,
                                  publishOperatorId,publishOperatorName,publishTime
                           from p_systemAppLabelPrintTab
                           where tab=@tab{
                                   (publishedOnly ? " and visible=1 and publishedVersion>0 and publishedContent is not null" : "")
                               } order by orderId,id";
            var ds = dbOperator.ExecuteDataTable(sql, this.dbOperator.GetParameter("@tab", moduleId, DbType.String));
            return ds;
        }

        #endregion
    }
}
