/*
 * Applies JSON records pushed by an outside system to SQL Server tables described by configuration
 * tables, and forwards other requests over HTTP. UpdateLserpData loads the API row, its field
 * rules and its detail-table rules by apiNo, and reads each target table's columns from
 * INFORMATION_SCHEMA. For each JSON item it then builds one T-SQL batch, in its own transaction,
 * that inserts, updates or deletes the main row and brings the detail rows in line. Follow-up SQL
 * collected along the way runs only after that batch reports success. Every outcome is written to
 * P_SystemToLsApiLogTab before the response is serialized.
 */
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// All database work goes through the dbOperator inherited from BaseImpl. Every statement below
    /// is built as SQL text. Values placed inside quoted literals have their single quotes doubled
    /// first, as with safeApiNo.
    /// </summary>
    public class DataInterface : BaseImpl, LsDataInterface
    {
        public DataInterface()
        {

        }

        /// <summary>
        /// 明细字段的默认值: @ 开头为 SQL (先取明细行、再取主表的参数值), 否则为值本身
        /// </summary>
        private string DetailDefaultValue(string defaultValue, JObject dataJson3, JObject dataJson2)
        {
            // A default without a leading @ is returned unchanged, so a literal default such as N
            // becomes the column value as it stands.
            if (!defaultValue.StartsWith("@"))
            {
                return defaultValue;
            }
            // TrimStart removes every leading @, not just one, so a default written as @@x also
            // loses both characters before substitution.
            string sql6 = defaultValue.TrimStart('@');
            sql6 = ApiHandler.ReplaceJsonStrValueCase(sql6, dataJson3, "");
            sql6 = ApiHandler.ReplaceJsonStrValueCase(sql6, dataJson2, "");
            // A null result from ExecuteScalar becomes an empty string, which the callers then
            // write into the column as the literal ''.
            return dbOperator.ExecuteScalar(sql6, true)?.ToString() ?? "";
        }

        /// <summary>
        /// url is only recorded in the log, apiNo selects the configuration, and data must be a
        /// JSON array of objects. The method returns serialized {succeed, returnMsg, data}. In that
        /// result, succeed ends up as the string true or false, and data holds one result object
        /// per item. A configuration or parse error produces a single summary log row, while an
        /// error inside one item is reported for that item alone and the remaining items still run.
        /// </summary>
        public string UpdateLserpData(string url,string apiNo,string data)
        {
            // Only the part before the first ? is kept, so /api/push?x=1 is logged as /api/push; a
            // url without ? is kept whole. A null url throws here, before the try block.
            int spIndex = url.IndexOf('?');

            if (spIndex > -1)
            {
                url = url.Substring(0, spIndex);
            }

            // The response starts out as success with an empty data array. The same dataArr
            // instance is filled per item, trimmed by the finally block and assigned back into
            // resJson at the end.
            JObject resJson = new JObject();
            JArray dataArr = new JArray();
            
            resJson.Add("succeed", true);
            resJson.Add("returnMsg", "");
            resJson.Add("data", dataArr);

            //客户系统字段取值传递规则字典
            Dictionary<string, DataRow> pmsDic = new Dictionary<string, DataRow>();

            // These are declared outside the try so the finally block can log them. tar1 holds the
            // lower-cased main table name and is written into every log row. resActionTypeName is
            // set by whichever branch runs.
            string resSucceed = "";
            string tar1 = "";
            string resMsg = "";
            string resActionType = "";
            string resActionTypeName = "";

            // apiNo with its single quotes doubled, used in every configuration query and in the
            // log insert; a null apiNo becomes an empty string.
            string safeApiNo = (apiNo ?? "").Replace("'", "''");

            try
            {
                #region 参数验证及基本数据获取

                //获取接口配置信息
                string sql = "if exists(select top 1 * from sysObjects where Id=OBJECT_ID(N'P_SystemToLsApiTab') and xtype='U')begin select * from P_SystemToLsApiTab where id ='"+ safeApiNo + "' end";

                // The batch selects only when P_SystemToLsApiTab exists. The check below treats a
                // null result and an empty table alike and reports 未查询到对应接口数据. Only the first
                // matching row is used.
                DataTable dt1 = dbOperator.ExecuteDataTable(sql, true);

                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    //获取输入参数可用于逻辑判断的接口参数配置
                    string sql2 = "if exists(select top 1 * from sysObjects where Id=OBJECT_ID(N'P_SystemToLsApiPmsTab') and xtype='U')begin select * from P_SystemToLsApiPmsTab where mainId = '" + safeApiNo + "' end"; 

                    // Field rules for this API. The fileName of one rule row may list several
                    // comma-separated field names, and each name is mapped, lower-cased, to that
                    // same row in pmsDic.
                    DataTable dt2 = dbOperator.ExecuteDataTable(sql2, true);

                    //用于逻辑判断的字段
                    string conditionSInsertSql = "";
                    string conditionSUpdateSql = "";

                    // Builds two SELECT-list fragments, one for inserts and one for updates. Each
                    // fragment holds one 0/1 column per field name that has a condition. The
                    // column alias is the field name itself, so the insert and update loops can
                    // read the flag back with cmdCtlVal[columnName].
                    if(dt2 != null && dt2.Rows.Count>0)
                    {
                        foreach(DataRow rows in dt2.Rows)
                        {
                            //支持多参数复用同一行配置
                            string orgParams2 = (rows["fileName"]?.ToString() ?? "").ToLower();
                            // The trailing comma is dropped before splitting, so qty,price, yields
                            // qty and price. An inner empty entry, as in a,,b, still maps an empty
                            // name.
                            orgParams2 = orgParams2.TrimEnd(',');
                            string[] params2Arr = orgParams2.Split(',');
                            foreach (string param2 in params2Arr)
                            {
                                // When a field name appears in several rule rows, only the first
                                // row is kept and only its conditions are added; the later rows
                                // are ignored for that name.
                                if (!pmsDic.ContainsKey(param2))
                                {
                                    pmsDic.Add(param2, rows);

                                    if (rows.Table.Columns.Contains("conditionInsert") && !string.IsNullOrEmpty(rows["conditionInsert"]?.ToString()??""))
                                    {
                                        string conditionSInsert = (rows["conditionInsert"]?.ToString() ?? "").ToLower();
                                        // A condition that starts with @ is used as a value
                                        // expression: case '1' when (expr) gives 1 only when expr
                                        // equals '1'. Any other text is used as a boolean
                                        // predicate inside case when (...). The whole condition is
                                        // lower-cased before this, string literals inside it
                                        // included.
                                        if (conditionSInsert.StartsWith("@"))
                                        {
                                            conditionSInsertSql += string.Format("case '1' when ({0}) then 1 else 0 end as {1},", conditionSInsert.TrimStart('@'), param2);
                                        }
                                        else
                                        {
                                            // Example: field qty with condition 1=0 appends case
                                            // when (1=0) then 1 else 0 end as qty, and the
                                            // trailing comma is trimmed when the SELECT is
                                            // assembled.
                                            conditionSInsertSql += string.Format("case when ({0}) then 1 else 0 end as {1},", conditionSInsert, param2);
                                        }
                                        
                                    }

                                    // The update condition is built the same way from the
                                    // condition column. A rule row can carry either condition,
                                    // both or neither.
                                    if (rows.Table.Columns.Contains("condition") && !string.IsNullOrEmpty(rows["condition"]?.ToString()?? ""))
                                    {
                                        string conditionSUpdate = (rows["condition"]?.ToString() ?? "").ToLower();
                                        if (conditionSUpdate.StartsWith("@"))
                                        {
                                            conditionSUpdateSql += string.Format("case '1' when ({0}) then 1 else 0 end as {1},", conditionSUpdate.TrimStart('@'), param2);
                                        }
                                        else
                                        {
                                            conditionSUpdateSql += string.Format("case when ({0}) then 1 else 0 end as {1},", conditionSUpdate, param2);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Only the first configuration row is read. The table name, primary key list
                    // and output key are lower-cased, while actionType and afterSql keep their
                    // case. A missing column reads as an empty string.
                    DataRow dr1 = dt1.Rows[0];

                    tar1 = dr1.Table.Columns.Contains("tableName")? (dr1["tableName"]?.ToString() ?? "").ToLower():"";

                    string resIdentityKey = dr1.Table.Columns.Contains("primaryKey") ? (dr1["primaryKey"]?.ToString() ?? "").ToLower() : "";

                    string resIdentityValue = dr1.Table.Columns.Contains("outputKey") ? (dr1["outputKey"]?.ToString() ?? "").ToLower() : "";

                    string reqType = (!dr1.Table.Columns.Contains("actionType")) ? "" : (dr1["actionType"]?.ToString() ?? "");

                    string afterSql = (!dr1.Table.Columns.Contains("afterSql")) ? "" : (dr1["afterSql"]?.ToString() ?? "");

                    // Copied early so the log records the action type even when validation below
                    // fails.
                    resActionType = reqType;

                    // Checked in order: action type, then table, then primary key list. Only the
                    // first missing setting is reported, and no item is processed.
                    if (string.IsNullOrEmpty(reqType))
                    {
                        resSucceed = "false";
                        resMsg = "API配置错误,未配置操作类型";
                    }
                    else if (string.IsNullOrEmpty(tar1))
                    {
                        resSucceed = "false";
                        resMsg = "API配置错误,未配置操作表";
                    }
                    else if (string.IsNullOrEmpty(resIdentityKey))
                    {
                        resSucceed = "false";
                        resMsg = "API配置错误,未配置操作表主键列";
                    }
                    else
                    {
                        //获取输出数据Json体
                        JArray dataJsons = JsonConvert.DeserializeObject<JArray>(data);

                        // Example: primaryKey billno,line, becomes billno and line, and both must
                        // appear as properties in every item.
                        string[] primKeys = resIdentityKey.TrimEnd(',').Split(',');//主键字段

                        // Parallel arrays indexed by detail configuration row: table name, detail
                        // key columns, the main JSON field carrying the link value, and the detail
                        // column matched against that value. They also hold the main JSON field
                        // with the detail array, per-item buffers for that array and link value,
                        // and each detail table's identity column.
                        string[] unionPKeys = null;
                        string[] tables2 = null;
                        string[] mainsUnionKey = null;
                        string[] dtlsUnionKey = null;
                        string[] fileNames2 = null;
                        string[] dtlsJsons2 = null;
                        string[] conditionSerts2 = null;
                        string[] resIdentitySKeys2 = null;

                        // Indexed the same way as the arrays above: each detail table's
                        // INFORMATION_SCHEMA column list and its detail field rule rows.
                        List<DataTable> dtlsColumns = new List<DataTable>();

                        List<DataTable> dtlsParamsDtls = new List<DataTable>();


                        string dtlsSql = "if exists(select top 1 * from sysObjects where Id=OBJECT_ID(N'P_SystemToLsApiDtlsTab') and xtype='U')begin select * from P_SystemToLsApiDtlsTab where mainId ='" +
                            safeApiNo+
                            "' end";

                        // Detail configuration rows for this API. Their order fixes the index i
                        // used by every detail array and by the dt4.Rows[i] read again during item
                        // processing.
                        DataTable dt4 = dbOperator.ExecuteDataTable(dtlsSql, true);

                        int dtlsTabCount = dt4.Rows.Count;

                        if(dt4!=null && dtlsTabCount > 0)
                        {
                            tables2 = new string[dtlsTabCount];
                            mainsUnionKey = new string[dtlsTabCount];
                            unionPKeys = new string[dtlsTabCount];
                            fileNames2 = new string[dtlsTabCount];
                            dtlsUnionKey = new string[dtlsTabCount];
                            dtlsJsons2 = new string[dtlsTabCount];
                            conditionSerts2 = new string[dtlsTabCount];
                            resIdentitySKeys2 = new string[dtlsTabCount];
                            for (int i = 0; i < dtlsTabCount; i++)
                            {
                                DataRow dr2 = dt4.Rows[i];

                                // dtlsId links this detail row to its field rules, matched on the
                                // id column of P_SystemToLsApiDtlsPmsTab.
                                string dtlsId = (dr2.Table.Columns.Contains("id")? (dr2["id"]?.ToString() ?? "").ToLower():"");

                                tables2[i] = (dr2.Table.Columns.Contains("tableName")? (dr2["tableName"]?.ToString() ?? "").ToLower():"");

                                unionPKeys[i] = (dr2.Table.Columns.Contains("primaryKey") ? (dr2["primaryKey"]?.ToString() ?? "").ToLower() : "");

                                mainsUnionKey[i] = (dr2.Table.Columns.Contains("mainUnionKey") ? (dr2["mainUnionKey"]?.ToString() ?? "").ToLower() : "");

                                dtlsUnionKey[i] = (dr2.Table.Columns.Contains("dtlUnionKey") ? (dr2["dtlUnionKey"]?.ToString() ?? "").ToLower() : "");

                                fileNames2[i] = (dr2.Table.Columns.Contains("fileName") ? (dr2["fileName"]?.ToString() ?? "").ToLower() : "");

                                //获取明细表自增长主键字段
                                string identitySKey2 = (dbOperator.ExecuteScalar(string.Format("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.columns WHERE TABLE_NAME='{0}' AND  COLUMNPROPERTY(OBJECT_ID('{0}'),COLUMN_NAME,'IsIdentity')=1", (dr2["tableName"]?.ToString() ?? "")), true)?.ToString() ?? "");

                                // Identity column of the detail table, found through
                                // COLUMNPROPERTY IsIdentity. A table without one yields an empty
                                // string, so no detail column is skipped as identity.
                                resIdentitySKeys2[i] = identitySKey2.ToLower();

                                //获取架构表旗下明细表字段类型列表
                                string infSql2 = string.Format("select column_name,data_type,is_nullable from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = '{0}'", (dr2["tableName"]?.ToString() ?? ""));
                                // Column names, types and nullability of the detail table. These,
                                // not the JSON properties, decide which detail columns can appear
                                // in generated statements.
                                DataTable dt5 = dbOperator.ExecuteDataTable(infSql2, true);

                                dtlsColumns.Add(dt5);

                                string sql3 = "if exists(select top 1 * from sysObjects where Id=OBJECT_ID(N'P_SystemToLsApiDtlsPmsTab') and xtype='U')begin select * from P_SystemToLsApiDtlsPmsTab where id ='" + dtlsId +
                                "' end";

                                // Detail field rules. Their fileName is later compared to the
                                // lower-cased column name with an exact, case-sensitive Equals.
                                DataTable dt6 = dbOperator.ExecuteDataTable(sql3, true);

                                dtlsParamsDtls.Add(dt6);
                            }
                        }

                        #endregion

                        // Main table column list. Insert and update statements only name columns
                        // found here, so JSON properties without a matching column are ignored.
                        string infSql = string.Format("select column_name,data_type,is_nullable from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = '{0}'", tar1);

                        //获取架构表所有字段类型列表
                        DataTable mainCols = dbOperator.ExecuteDataTable(infSql, true);

                        //获取架构表自增长主键字段
                        string identitySKey = (dbOperator.ExecuteScalar(string.Format("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.columns WHERE TABLE_NAME='{0}' AND  COLUMNPROPERTY(OBJECT_ID('{0}'),COLUMN_NAME,'IsIdentity')=1", tar1), true)?.ToString() ?? "");

                        // Result of the existence lookup, replaced for each item. Its row count
                        // decides insert versus update, delete versus nothing, and whether detail
                        // rows are merged or replaced.
                        DataTable checkDt = new DataTable();

                        // {0} is the main table and {1} the primary-key condition built per item.
                        string checkSql = "select * from {0} where {1}";

                        // A null or empty array goes to the 未传输数据体 branch, which leaves dataArr
                        // empty and produces one summary log row.
                        if (dataJsons != null && dataJsons.Count > 0)
                        {
                            //单条传输成功标识
                            bool bsuccess = true;

                            // Each item is handled on its own, with its own transaction, result
                            // object and log row. A failure marks only that item and clears
                            // bsuccess, and the loop continues with the next item.
                            for (int j = 0; j < dataJsons.Count; j++)
                            {
                                // ssuccess is this item's outcome, identityValue the value
                                // captured through the OUTPUT clause, and itemMsg the item's
                                // message. jResJson collects the result columns of a custom call.
                                bool ssuccess = true;
                                string identityValue = "";
                                string itemMsg = string.Empty;

                                JObject jResJson = new JObject();

                                JObject dataJson = new JObject();

                                // Per-item result. Its data field holds the original item text and
                                // is removed again in the finally block before logging and
                                // returning.
                                dataJson.Add("succeed", true);
                                dataJson.Add("msg", "");
                                dataJson.Add("data", "");
                                dataJson.Add("msgInfo", "");
                                dataJson.Add("identity", "");
                                dataJson.Add("actionType", "");
                                dataJson.Add("actionTypeName", "");

                                try
                                {
                                    // Recreated for each item so an item lacking the detail field
                                    // or the link field does not reuse the previous item's detail
                                    // array or link value.
                                    dtlsJsons2 = new string[dtlsTabCount];
                                    conditionSerts2 = new string[dtlsTabCount];

                                    // The cast throws for an element that is not an object, and
                                    // the item catch records that as this item's failure.
                                    JObject dataJson2 = (JObject)dataJsons[j];
                                    dataJson["data"] = JsonConvert.SerializeObject(dataJson2);

                                    // Every primary-key field must exist as a property, matched
                                    // case-insensitively, though its value may be empty. When one
                                    // is missing, the item fails with 传输主键值不能为空 and nothing is
                                    // queried.
                                    if (ContainsKeys(dataJson2, primKeys))
                                    {
                                        //参数验证通过，拼接where语句 
                                        string whereOdrs = "";

                                        string[] conditionArr = new string[primKeys.Length];
                                        for (int k = 0; k < primKeys.Length; k++)
                                        {
                                            string pkey = primKeys[k];

                                            string jPValue = GetValueKeyCase(dataJson2, pkey);

                                            // Example: keys billno,line with
                                            // {"BillNo":"A'1","Line":2} give billno = 'A''1' and
                                            // line = '2'. Every key value is compared as a quoted
                                            // string.
                                            conditionArr[k] = pkey + " = '" + jPValue.Replace("'", "''") + "'";
                                        }
                                        whereOdrs = string.Join(" and ", conditionArr);

                                        string output = "";

                                        // Without outputKey, the OUTPUT expression is the primary
                                        // key: one key gives inserted.billno, and two give
                                        // concat(inserted.billno,inserted.line). With outputKey,
                                        // it is that text after substitution from the item. For
                                        // action type 3 the same outputKey text is instead run as
                                        // SQL.
                                        if (string.IsNullOrEmpty(resIdentityValue))
                                        {
                                            string[] outputArr = new string[primKeys.Length];
                                            for (int k = 0; k < primKeys.Length; k++)
                                            {
                                                string pkey = primKeys[k];

                                                outputArr[k] = "inserted." + pkey;
                                            }

                                            if (outputArr.Length > 1)
                                            {
                                                output = "concat(" + string.Join(",", outputArr) + ")";
                                            }
                                            else
                                            {
                                                output = outputArr[0];
                                            }
                                        }
                                        else
                                        {
                                            output = ApiHandler.ReplaceJsonStrValueCase(resIdentityValue, dataJson2, "");
                                        }
                                        // Kept separately so the update and delete statements
                                        // reuse exactly the condition used for the existence
                                        // check.
                                        string checkUnionWhere = whereOdrs;

                                        // Runs before the transaction script is sent, so the
                                        // choice between insert and update is made from the table
                                        // as read at this moment.
                                        checkDt = dbOperator.ExecuteDataTable(string.Format(checkSql, tar1, whereOdrs), true);

                                        //检索Json字段
                                        IEnumerable<JProperty> columns = dataJson2.Properties().Cast<JProperty>();

                                        //单条存储脚本
                                        StringBuilder sBuilder = new StringBuilder();

                                        // The main afterSql, after substitution from the item,
                                        // goes into sBuilder rather than into the transaction.
                                        // sBuilder is executed only in the non-custom branch, and
                                        // only after the transaction reports success.
                                        if (!string.IsNullOrEmpty(afterSql))
                                        {
                                            string sql10 = afterSql;

                                            sql10 = ApiHandler.ReplaceJsonStrValueCase(sql10, dataJson2, "");

                                            sBuilder.AppendLine(sql10 + ";");
                                        }

                                        // Action type 3 runs the outputKey text as a query and
                                        // builds no transaction script. The first row of the last
                                        // returned table is copied column by column into msgInfo.
                                        // If that table is empty, Rows[0] throws and the catch
                                        // below turns it into this item's failure message.
                                        if (reqType.Equals("3"))
                                        {
                                            resActionTypeName = "自定义";

                                            string sql6 = resIdentityValue;
                                            sql6 = ApiHandler.ReplaceJsonStrValueCase(sql6, dataJson2, "");

                                            //自定义逻辑存储过程
                                            try
                                            {
                                                DataSet resDs2 = dbOperator.ExecuteDataSet(sql6, true);

                                                if (resDs2 != null && resDs2.Tables.Count > 0)
                                                {
                                                    DataTable resDt2 = resDs2.Tables[resDs2.Tables.Count - 1];

                                                    DataRow resDr2 = resDt2.Rows[0];

                                                    //获取返回信息
                                                    foreach (DataColumn cs2 in resDr2.Table.Columns)
                                                    {
                                                        jResJson.Add(cs2.ColumnName, resDr2[cs2]?.ToString() ?? "");
                                                    }

                                                    itemMsg = "第" + (j + 1) + "条数据,执行成功！";
                                                }
                                                else
                                                {
                                                    ssuccess = false;
                                                    bsuccess = false;

                                                    itemMsg = "第" + (j + 1) + "条数据,执行失败！原因：" + "未返回逻辑结果";
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ssuccess = false;
                                                bsuccess = false;

                                                itemMsg = "第" + (j + 1) + "条数据,执行失败,原因：" + ex.Message;
                                            }
                                        }
                                        else
                                        {
                                            // Per-item script: everything from begin tran to the
                                            // final SELECT is sent as one batch. Statements for
                                            // the main row and all detail tables sit inside one
                                            // TRY, so an error in any of them rolls back all of
                                            // them and only @msg comes back.
                                            StringBuilder topSBuilder = new StringBuilder();

                                            //拼接脚本
                                            topSBuilder.AppendLine("begin tran");

                                            // @insertTab receives the OUTPUT value. Its first row
                                            // is copied into @identityValue, which the final
                                            // SELECT returns as identityValue.
                                            topSBuilder.AppendLine("declare @insertTab table(identityValue nvarchar(200))");

                                            topSBuilder.AppendLine("declare @success int");

                                            topSBuilder.AppendLine("declare @identityValue nvarchar(200)");

                                            topSBuilder.AppendLine("declare @msg nvarchar(max)");

                                            topSBuilder.AppendLine("begin try");

                                            // Only action type 1 (insert or update, with details)
                                            // and type 2 (delete) add statements. Any other type
                                            // sends an empty TRY block and reports success with no
                                            // identity.
                                            switch (reqType)
                                            {
                                                case "1":

                                                    // No stored row was found, so an INSERT is built;
                                                    // otherwise the else branch builds an UPDATE with
                                                    // the same key condition.
                                                    if (checkDt.Rows.Count == 0)
                                                    {
                                                        resActionTypeName = "新增";

                                                        // {0} is the table, {1} the column list, {2} the
                                                        // values and {3} the OUTPUT expression.
                                                        sql = "insert into {0} ({1}) output {3} into @insertTab values ({2});select top 1 @identityValue = identityValue from @insertTab;";

                                                        DataTable cmdValDt = new DataTable();
                                                        // When insert conditions exist, their SELECT is
                                                        // evaluated against the item, with prefix argument
                                                        // inserted., before the statement is built. An error
                                                        // is swallowed and leaves cmdValDt empty, which
                                                        // counts as every condition passing.
                                                        if (!string.IsNullOrEmpty(conditionSInsertSql))
                                                        {
                                                            try
                                                            {
                                                                string conditionSelectSql = "select " + conditionSInsertSql.TrimEnd(',');
                                                                cmdValDt = dbOperator.ExecuteDataTable(ApiHandler.ReplaceJsonStrValueCase(conditionSelectSql, dataJson2, "inserted."), true);
                                                            }
                                                            catch (Exception)
                                                            { 
                                                            }
                                                        }

                                                        // First row of condition flags, or null when none
                                                        // were evaluated.
                                                        DataRow cmdCtlVal = cmdValDt.Rows.Count> 0? cmdValDt.Rows[0] : null;

                                                        string fileNames = "";
                                                        string fileValues = "";
                                                        // Walks the table's columns, not the JSON, and
                                                        // decides for each column whether it is written and
                                                        // with what value. Example: a non-nullable decimal
                                                        // column qty that is absent from the JSON and has no
                                                        // default is written as '0'. A nullable column in
                                                        // the same situation is left out of the INSERT
                                                        // entirely.
                                                        for (int m = 0; m < mainCols.Rows.Count; m++)
                                                        {
                                                            DataRow drc = mainCols.Rows[m];

                                                            string columnName = (drc["column_name"]?.ToString() ?? "").ToLower();//目标表字段

                                                            bool? couldNull = (drc["is_nullable"]?.ToString() ?? "").ToLower().Equals("yes");//目标字段是否可以为空

                                                            string columnType = (drc["data_type"]?.ToString() ?? "").ToLower();//目标字段类型

                                                            JProperty column1 = columns.Where(n => n.Name.ToLower().Equals(columnName)).FirstOrDefault();//传输接口数据是否包含目标字段

                                                            // Keys of pmsDic are lower-cased field names, so
                                                            // they match the lower-cased column name directly.
                                                            DataRow pmsDr = pmsDic.ContainsKey(columnName) ? pmsDic[columnName] : null;

                                                            bool disInsert = pmsDr != null && pmsDr.Table.Columns.Contains("disInsert") ? "1".Equals(pmsDr["disInsert"]?.ToString() ?? "") : false;

                                                            string defaultValue = (pmsDr != null && pmsDr.Table.Columns.Contains("defaultValue")) ? (pmsDr["defaultValue"]?.ToString() ?? "") : "";//目次表字段默认值

                                                            // The identity column is never listed in the INSERT,
                                                            // since the database generates its value.
                                                            if (!string.IsNullOrEmpty(identitySKey) && identitySKey.Equals(columnName, StringComparison.CurrentCultureIgnoreCase))
                                                            { 
                                                                continue;
                                                            }

                                                            // disInsert set to 1 keeps the column out of inserts
                                                            // even when the JSON carries it.
                                                            if (disInsert)
                                                            {
                                                                continue;
                                                            }

                                                            string conditionSIntVal1 = "0";
                                                            // A column with no condition, or any column when no
                                                            // flags were read, gets 1 and is written; only an
                                                            // evaluated 0 skips it.
                                                            string ccvVal = cmdCtlVal != null && cmdCtlVal.Table.Columns.Contains(columnName) ? (cmdCtlVal[columnName]?.ToString() ?? "") : "1";

                                                            if (conditionSIntVal1.Equals(ccvVal))
                                                            {
                                                                continue;
                                                            }

                                                            // When the column is absent from the JSON, has no
                                                            // default and is nullable, it is left out so the
                                                            // database default or NULL applies. A non-nullable
                                                            // column in that state is still written, as '0' for
                                                            // decimal and '' for any other type.
                                                            if (column1 == null && string.IsNullOrEmpty(defaultValue))
                                                            {
                                                                if (couldNull == true)
                                                                {
                                                                    continue;
                                                                }
                                                            }

                                                            string fileVal = "";

                                                            // Value precedence: a decimal column starts at 0, a
                                                            // JSON value replaces that, and a configured default
                                                            // replaces both. A default starting with @ is SQL
                                                            // run with values from the item, and any other
                                                            // default is used literally.
                                                            if (columnType.Equals("decimal"))
                                                            {
                                                                fileVal = "0";
                                                            }

                                                            if (column1 != null)
                                                            {
                                                                fileVal = column1.Value?.ToString() ?? "";
                                                            }

                                                            if (!string.IsNullOrEmpty(defaultValue))
                                                            {
                                                                fileVal = "";
                                                            }

                                                            if (!string.IsNullOrEmpty(defaultValue))
                                                            {
                                                                if (defaultValue.StartsWith("@"))
                                                                {
                                                                    string sql6 = defaultValue.TrimStart('@');

                                                                    sql6 = ApiHandler.ReplaceJsonStrValueCase(sql6, dataJson2, "");

                                                                    fileVal = dbOperator.ExecuteScalar(sql6, true)?.ToString() ?? "";
                                                                }
                                                                else
                                                                {
                                                                    fileVal = defaultValue;
                                                                }
                                                            }

                                                            fileNames += columnName + ",";

                                                            // A JSON null writes SQL NULL, even when a default
                                                            // is configured, because this check comes last.
                                                            // Every other value, numbers and booleans included,
                                                            // is written as a quoted literal such as '12.5'.
                                                            // Objects and arrays are written as their JSON text.
                                                            if (column1 != null && (column1.Value.Type.ToString() ?? "").Equals("null", StringComparison.CurrentCultureIgnoreCase))
                                                            {
                                                                fileValues += "null,";
                                                            }
                                                            else
                                                            {
                                                                fileValues += "'" + fileVal.Replace("'","''") + "',";
                                                            }
                                                        }

                                                        // Example result: insert into orders (billno,qty)
                                                        // output inserted.billno into @insertTab values
                                                        // ('A1','0');select top 1 @identityValue =
                                                        // identityValue from @insertTab;
                                                        sql = string.Format(sql, tar1, fileNames.TrimEnd(','), fileValues.TrimEnd(','), output);

                                                        topSBuilder.AppendLine(sql);
                                                    }
                                                    else
                                                    {
                                                        // A stored row exists, so an UPDATE with the same
                                                        // key condition is built. In an UPDATE's OUTPUT
                                                        // clause, inserted refers to the row's new values.
                                                        resActionTypeName = "修改";

                                                        sql = "update {0} set {1} output {3} into @insertTab where {2};select top 1 @identityValue = identityValue from @insertTab;";

                                                        DataRow chkDr = checkDt.Rows[0];

                                                        DataTable checkCmdVal = new DataTable();
                                                        // Update conditions are evaluated twice: first with
                                                        // values from the stored row through
                                                        // ReplaceHashtableValue, then with the item and
                                                        // prefix argument updated. Only the second result is
                                                        // kept. Errors are swallowed and leave the flags
                                                        // empty, which counts as every condition passing.
                                                        if (!string.IsNullOrEmpty(conditionSUpdateSql))
                                                        {
                                                            try
                                                            {
                                                                string conditionSelectSql = "select " + conditionSUpdateSql.TrimEnd(',');
                                                                checkCmdVal = dbOperator.ExecuteDataTable(ApiHandler.ReplaceHashtableValue(conditionSelectSql, ApiHandler.GetHashTab(chkDr)), true);
                                                                //替换为修改后的值进行判断
                                                                checkCmdVal = dbOperator.ExecuteDataTable(ApiHandler.ReplaceJsonStrValueCase(conditionSelectSql, dataJson2, "updated."), true);
                                                            }catch(Exception)
                                                            { 
                                                            }
                                                        }

                                                        DataRow cmdCtlVal = checkCmdVal.Rows.Count > 0 ? checkCmdVal.Rows[0] : null;

                                                        string fileNames = "";
                                                        for (int m = 0; m < mainCols.Rows.Count; m++)
                                                        {
                                                            DataRow drc = mainCols.Rows[m];

                                                            string columnName = (drc["column_name"]?.ToString() ?? "").ToLower();//目标表字段

                                                            string columnType = (drc["data_type"]?.ToString() ?? "").ToLower();//目标字段类型

                                                            JProperty column1 = columns.Where(n => n.Name.ToLower().Equals(columnName)).FirstOrDefault();//传输接口数据是否包含目标字段

                                                            DataRow pmsDr = pmsDic.ContainsKey(columnName) ? pmsDic[columnName] : null;

                                                            // disUpdate set to 1 keeps the column out of the SET
                                                            // list.
                                                            bool disUpdate = pmsDr != null && pmsDr.Table.Columns.Contains("disUpdate") ? "1".Equals(pmsDr["disUpdate"]?.ToString() ?? "") : false;

                                                            string defaultValue = (pmsDr != null && pmsDr.Table.Columns.Contains("defaultValue")) ? (pmsDr["defaultValue"]?.ToString() ?? "") : "";//目次表字段默认值

                                                            if (!string.IsNullOrEmpty(identitySKey) && identitySKey.Equals(columnName, StringComparison.CurrentCultureIgnoreCase))
                                                            {
                                                                continue;
                                                            }

                                                            if (disUpdate)
                                                            {
                                                                continue;
                                                            }


                                                            string conditionSIntVal1 = "0";
                                                            string ccvVal = cmdCtlVal != null && cmdCtlVal.Table.Columns.Contains(columnName) ? (cmdCtlVal[columnName]?.ToString() ?? "") : "1";

                                                            if (conditionSIntVal1.Equals(ccvVal))
                                                            {
                                                                continue;
                                                            }

                                                            // Unlike the insert, a column that is absent from
                                                            // the JSON and has no default is always skipped,
                                                            // whatever its nullability, so an update leaves
                                                            // unsent fields as they are.
                                                            if (column1 == null && string.IsNullOrEmpty(defaultValue))
                                                            {
                                                                continue;
                                                            }

                                                            string fileVal = "";

                                                            if (columnType.Equals("decimal"))
                                                            {
                                                                fileVal = "0";
                                                            }

                                                            if (column1 != null)
                                                            {
                                                                fileVal = column1.Value?.ToString() ?? "";
                                                            }

                                                            if (!string.IsNullOrEmpty(defaultValue))
                                                            {
                                                                fileVal = "";
                                                            }

                                                            if (!string.IsNullOrEmpty(defaultValue))
                                                            {
                                                                if (defaultValue.StartsWith("@"))
                                                                {
                                                                    string sql6 = defaultValue.TrimStart('@');

                                                                    sql6 = ApiHandler.ReplaceJsonStrValueCase(sql6, dataJson2, "");

                                                                    fileVal = dbOperator.ExecuteScalar(sql6, true)?.ToString() ?? "";
                                                                }
                                                                else
                                                                {
                                                                    fileVal = defaultValue;
                                                                }
                                                            }

                                                            // A JSON null sets the column to NULL even when a
                                                            // default is configured, because this check decides
                                                            // before the quoted value is used.
                                                            if (column1 != null && (column1.Value.Type.ToString() ?? "").Equals("null", StringComparison.CurrentCultureIgnoreCase))
                                                            {
                                                                fileNames += columnName + "=" + "null" + ",";
                                                            }
                                                            else
                                                            {
                                                                fileNames += columnName + "=" + "'" + fileVal.Replace("'", "''") + "',";
                                                            }
                                                        }

                                                        // Example: update orders set qty='3',memo=null
                                                        // output inserted.billno into @insertTab where
                                                        // billno = 'A1'; followed by the same capture into
                                                        // @identityValue.
                                                        sql = string.Format(sql, tar1, fileNames.TrimEnd(','), checkUnionWhere, output);

                                                        topSBuilder.AppendLine(sql);
                                                    }

                                                    // Reads each detail array from the main item.
                                                    // fileNames2[k] names the JSON property, matched
                                                    // lower-cased, and the JSON text of its value is
                                                    // stored for parsing below.
                                                    if (tables2 != null)
                                                    {
                                                        for (int k = 0; k < tables2.Length; k++)
                                                        {
                                                            string dtlsKey = fileNames2[k];

                                                            JProperty dtlsKeyPro = dataJson2.Properties().Cast<JProperty>().Where(n => n.Name.ToLower().Equals(dtlsKey)).FirstOrDefault();

                                                            if (dtlsKeyPro != null)
                                                            {
                                                                string val = dtlsKeyPro.Value?.ToString() ?? "";

                                                                dtlsJsons2[k] = val;
                                                            }
                                                        }
                                                    }

                                                    // Reads each link value. mainsUnionKey[k] names a
                                                    // main JSON property whose text ties detail rows to
                                                    // this record, and the slot stays null when that
                                                    // property is missing.
                                                    if (mainsUnionKey != null)
                                                    {
                                                        for (int k = 0; k < mainsUnionKey.Length; k++)
                                                        {
                                                            string mainsKey = mainsUnionKey[k].ToLower();

                                                            JProperty mainsKeyPro = dataJson2.Properties().Cast<JProperty>().Where(n => n.Name.ToLower().Equals(mainsKey)).FirstOrDefault();

                                                            if (mainsKeyPro != null)
                                                            {
                                                                string val = mainsKeyPro.Value?.ToString() ?? "";

                                                                conditionSerts2[k] = val;
                                                            }
                                                        }
                                                    }

                                                    //存在明细表数据才进行明细表检测
                                                    int dlen = dtlsTabCount;
                                                    // Because this sits inside case 1, detail handling
                                                    // runs for both inserts and updates of the main row.
                                                    // Its statements join the same transaction script.
                                                    if (dlen > 0)
                                                    {
                                                        for (int i = 0; i < dlen; i++)
                                                        {
                                                            DataRow dlDr = dt4.Rows[i];

                                                            // The detail rule's afterSql is collected into
                                                            // sBuilder once per matching detail item and runs
                                                            // after the transaction, like the main afterSql.
                                                            string dowHandler = (!dlDr.Table.Columns.Contains("afterSql")) ? "" : (dlDr["afterSql"]?.ToString() ?? "");

                                                            // Merge mode applies when the main row already
                                                            // existed and detail key columns are configured.
                                                            // Otherwise every stored detail row with this link
                                                            // value is deleted and the sent rows are inserted
                                                            // again. In merge mode, a missing or empty detail
                                                            // array changes no detail rows at all.
                                                            if (checkDt.Rows.Count > 0 && !string.IsNullOrEmpty(unionPKeys[i]))
                                                            {
                                                                //判断明细表数据列表是否存在，存在则进行增量填补
                                                                if (!string.IsNullOrEmpty(dtlsJsons2[i]))
                                                                {
                                                                    JArray arrsys = JsonConvert.DeserializeObject<JArray>(dtlsJsons2[i]);

                                                                    if (arrsys != null && arrsys.Count > 0)
                                                                    {
                                                                        string[] pkeys2 = unionPKeys[i].TrimEnd(',').Split(',');

                                                                        string sql5 = "select * from {0} where {1}='{2}';";
                                                                        // Loads the stored detail rows whose link column
                                                                        // equals the main item's link value; a missing link
                                                                        // value is compared as an empty string.
                                                                        sql5 = string.Format(sql5, tables2[i], dtlsUnionKey[i], (conditionSerts2[i] ?? "").Replace("'", "''"));

                                                                        DataTable dtlCheckDt = dbOperator.ExecuteDataTable(sql5, true);

                                                                        for (int k = 0; k < arrsys.Count; k++)
                                                                        {
                                                                            JObject dataJson3 = (JObject)arrsys[k];

                                                                            //返回该对象的所有子属性
                                                                            IEnumerable<JProperty> columns2 = dataJson3.Properties().Cast<JProperty>();

                                                                            // Detail items without the link column, or whose
                                                                            // link text differs from the main item's, are
                                                                            // skipped entirely. The comparison is exact text, so
                                                                            // 001 and 1 do not match.
                                                                            var cudVal = columns2.Where(n => n.Name.ToLower().Equals(dtlsUnionKey[i])).FirstOrDefault();
                                                                            if (cudVal == null || (cudVal != null && !conditionSerts2[i].Equals(cudVal.Value?.ToString() ?? "")))
                                                                            {
                                                                                continue;
                                                                            }

                                                                            if (!string.IsNullOrEmpty(dowHandler))
                                                                            {
                                                                                string sql7 = dowHandler;

                                                                                sql7 = ApiHandler.ReplaceJsonStrValueCase(sql7, dataJson3, "");
                                                                                sql7 = ApiHandler.ReplaceJsonStrValueCase(sql7, dataJson2, "");

                                                                                sBuilder.AppendLine(sql7 + ";");
                                                                            }


                                                                            // Every detail key must be present as a property, or
                                                                            // the whole item fails with 明细主键值不能为空. The exception
                                                                            // discards the script before any of it runs.
                                                                            if (ContainsKeys(dataJson3, pkeys2))
                                                                            {

                                                                                string checkCondition3 = "";

                                                                                string[] conditionArr2 = new string[pkeys2.Length];
                                                                                for (int u = 0; u < pkeys2.Length; u++)
                                                                                {
                                                                                    string pkey2 = pkeys2[u];

                                                                                    string jPValue2 = GetValueKeyCase(dataJson3, pkey2);

                                                                                    conditionArr2[u] = pkey2 + " = '" + jPValue2.Replace("'", "''") + "'";
                                                                                }
                                                                                checkCondition3 = string.Join(" and ", conditionArr2);


                                                                                // The same col = 'val' and ... text serves as a
                                                                                // DataTable.Select filter over the loaded rows.
                                                                                // Exactly one match becomes an UPDATE, no match
                                                                                // becomes an INSERT, and several matches throw
                                                                                // 明细主键字段值不唯一 and fail the item.
                                                                                DataRow[] cas = dtlCheckDt.Select(checkCondition3);

                                                                                //修改
                                                                                if (cas.Length == 1)
                                                                                {
                                                                                    //从列表中移除已经更新的对象，剩余的将被执行删除操作
                                                                                    DataRow dcRow = cas[0];

                                                                                    // After the loop, rows left in dtlCheckDt are those
                                                                                    // the item no longer sends. A second JSON row with
                                                                                    // the same key finds no match and is inserted.
                                                                                    // Example: stored A and B, sent A and C, gives
                                                                                    // update A, insert C, delete B.
                                                                                    dtlCheckDt.Rows.Remove(dcRow);


                                                                                    string sql4 = "update {0} set {1} where {2};";
                                                                                    string fileNames3 = "";

                                                                                    DataTable coumnsDt = dtlsColumns[i];

                                                                                    DataTable paramsDt = dtlsParamsDtls[i];

                                                                                    IEnumerable<DataRow> paramsRows = paramsDt.Rows.Cast<DataRow>();

                                                                                    // The detail UPDATE walks the detail table's
                                                                                    // columns. Unlike the main update, a non-nullable
                                                                                    // column that is absent and has no default is still
                                                                                    // set, to '0' for decimal and '' otherwise. A
                                                                                    // nullable absent column is left untouched.
                                                                                    for (int u = 0; u < coumnsDt.Rows.Count; u++)
                                                                                    {
                                                                                        DataRow drc = coumnsDt.Rows[u];

                                                                                        string dtlColumnName = (drc["column_name"]?.ToString() ?? "").ToLower();//目标表字段

                                                                                        bool? couldNull = (drc["is_nullable"]?.ToString() ?? "").ToLower().Equals("yes");//目标字段是否可以为空

                                                                                        string columnType = (drc["data_type"]?.ToString() ?? "").ToLower();//目标字段类型

                                                                                        JProperty column1 = columns2.Where(n => n.Name.ToLower().Equals(dtlColumnName)).FirstOrDefault();//传输接口数据是否包含目标字段

                                                                                        // The rule lookup is exact and case-sensitive
                                                                                        // against the lower-cased column name, so a rule
                                                                                        // stored as Qty is not found for column qty.
                                                                                        DataRow paramsDr = paramsRows.Where(n => (n["fileName"]?.ToString() ?? "").Equals(dtlColumnName)).FirstOrDefault();

                                                                                        string defaultValue = (paramsDr != null && paramsDr.Table.Columns.Contains("defaultValue")) ? (paramsDr["defaultValue"]?.ToString() ?? "") : "";//目次表字段默认值


                                                                                        if (!string.IsNullOrEmpty(resIdentitySKeys2[i]) && resIdentitySKeys2[i].Equals(dtlColumnName, StringComparison.CurrentCultureIgnoreCase))
                                                                                        {
                                                                                            continue;
                                                                                        }

                                                                                        if (column1 == null && string.IsNullOrEmpty(defaultValue))
                                                                                        {
                                                                                            if (couldNull == true)
                                                                                            {
                                                                                                continue;
                                                                                            }
                                                                                        }

                                                                                        string fileVal = "";

                                                                                        if (columnType.Equals("decimal"))
                                                                                        {
                                                                                            fileVal = "0";
                                                                                        }

                                                                                        if (column1 != null)
                                                                                        {
                                                                                            fileVal = column1.Value?.ToString() ?? "";
                                                                                        }

                                                                                        // A configured default replaces the JSON value, and
                                                                                        // DetailDefaultValue resolves @ defaults from the
                                                                                        // detail row and the main item.
                                                                                        if (!string.IsNullOrEmpty(defaultValue))
                                                                                        {
                                                                                            fileVal = DetailDefaultValue(defaultValue, dataJson3, dataJson2);
                                                                                        }

                                                                                        if (column1 != null && (column1.Value.Type.ToString() ?? "").Equals("null", StringComparison.CurrentCultureIgnoreCase))
                                                                                        {
                                                                                            fileNames3 += dtlColumnName + "=" + "null" + ",";
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            fileNames3 += dtlColumnName + "=" + "'" + fileVal.Replace("'", "''") + "',";
                                                                                        }
                                                                                    }

                                                                                    // The WHERE clause is the detail key condition
                                                                                    // alone, e.g. update lines set qty='2' where line =
                                                                                    // '1';
                                                                                    sql4 = string.Format(sql4, tables2[i], fileNames3.TrimEnd(','), checkCondition3);

                                                                                    topSBuilder.AppendLine(sql4);

                                                                                }
                                                                                else if (cas.Length == 0)
                                                                                {
                                                                                    //新增
                                                                                    string sql4 = "insert into {0} ({1}) values ({2});";
                                                                                    string fileNames3 = "";
                                                                                    string fileValues3 = "";

                                                                                    DataTable coumnsDt = dtlsColumns[i];

                                                                                    DataTable paramsDt = dtlsParamsDtls[i];

                                                                                    IEnumerable<DataRow> paramsRows = paramsDt.Rows.Cast<DataRow>();

                                                                                    //只保存数据库存在列
                                                                                    for (int u = 0; u < coumnsDt.Rows.Count; u++)
                                                                                    {
                                                                                        DataRow drc = coumnsDt.Rows[u];

                                                                                        string dtlColumnName = (drc["column_name"]?.ToString() ?? "").ToLower();//目标表字段

                                                                                        bool? couldNull = (drc["is_nullable"]?.ToString() ?? "").ToLower().Equals("yes");//目标字段是否可以为空

                                                                                        string columnType = (drc["data_type"]?.ToString() ?? "").ToLower();//目标字段类型

                                                                                        JProperty column1 = columns2.Where(n => n.Name.ToLower().Equals(dtlColumnName)).FirstOrDefault();//传输接口数据是否包含目标字段

                                                                                        DataRow paramsDr = paramsRows.Where(n => (n["fileName"]?.ToString() ?? "").Equals(dtlColumnName)).FirstOrDefault();

                                                                                        string defaultValue = (paramsDr != null && paramsDr.Table.Columns.Contains("defaultValue")) ? (paramsDr["defaultValue"]?.ToString() ?? "") : "";//目次表字段默认值

                                                                                        if (!string.IsNullOrEmpty(resIdentitySKeys2[i]) && resIdentitySKeys2[i].Equals(dtlColumnName, StringComparison.CurrentCultureIgnoreCase))
                                                                                        {
                                                                                            continue;
                                                                                        }

                                                                                        if (column1 == null && string.IsNullOrEmpty(defaultValue))
                                                                                        {
                                                                                            if (couldNull == true)
                                                                                            {
                                                                                                continue;
                                                                                            }
                                                                                        }

                                                                                        string fileVal = "";

                                                                                        if (columnType.Equals("decimal"))
                                                                                        {
                                                                                            fileVal = "0";
                                                                                        }

                                                                                        if (column1 != null)
                                                                                        {
                                                                                            fileVal = column1.Value?.ToString() ?? "";
                                                                                        }

                                                                                        if (!string.IsNullOrEmpty(defaultValue))
                                                                                        {
                                                                                            fileVal = DetailDefaultValue(defaultValue, dataJson3, dataJson2);
                                                                                        }

                                                                                        fileNames3 += dtlColumnName + ",";

                                                                                        if (column1 != null && (column1.Value.Type.ToString() ?? "").Equals("null", StringComparison.CurrentCultureIgnoreCase))
                                                                                        {
                                                                                            fileValues3 += "null" + ",";
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            fileValues3 += "'" + fileVal.Replace("'", "''") + "',";
                                                                                        }
                                                                                    }

                                                                                    // The detail INSERT has no OUTPUT clause, so only
                                                                                    // the main row's output feeds identityValue.
                                                                                    sql4 = string.Format(sql4, tables2[i], fileNames3.TrimEnd(','), fileValues3.TrimEnd(','));

                                                                                    topSBuilder.AppendLine(sql4);
                                                                                }
                                                                                else
                                                                                {
                                                                                    throw new Exception("明细主键字段值不唯一");
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                throw new Exception("明细主键值不能为空");
                                                                            }
                                                                        }

                                                                        //数据库中剩余未传递的明细行，执行删除
                                                                        if (dtlCheckDt.Rows.Count > 0)
                                                                        {
                                                                            // Stored rows not matched by any sent detail are
                                                                            // deleted, using key values read from the loaded row
                                                                            // itself.
                                                                            for (int ii = 0; ii < dtlCheckDt.Rows.Count; ii++)
                                                                            {
                                                                                DataRow dcRow = dtlCheckDt.Rows[ii];

                                                                                string sql8 = "delete {0} where {1};";

                                                                                string condition = "";

                                                                                foreach (string item2 in pkeys2)
                                                                                {
                                                                                    string orgVal = dcRow[item2]?.ToString() ?? "";

                                                                                    condition += item2 + " = " + "'" + orgVal.Replace("'", "''") + "'" + " and ";
                                                                                }

                                                                                // TrimEnd strips the trailing and by removing any
                                                                                // run of space, d, n or a characters. It stops at
                                                                                // the closing quote, so line = '1' and  becomes line
                                                                                // = '1'.
                                                                                condition = condition.TrimEnd(' ', 'd', 'n', 'a', ' ');

                                                                                sql8 = string.Format(sql8, tables2[i], condition);

                                                                                topSBuilder.AppendLine(sql8);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                //执行删除操作 
                                                                string sql10 = "delete {0} where {1} = '{2}';";

                                                                // Replace mode first deletes all stored detail rows
                                                                // with this link value, then inserts each sent
                                                                // detail whose link value matches. Both steps sit in
                                                                // the same transaction as the main statement.
                                                                sql10 = string.Format(sql10, tables2[i], dtlsUnionKey[i], (conditionSerts2[i] ?? "").Replace("'", "''"));

                                                                topSBuilder.AppendLine(sql10);

                                                                if (!string.IsNullOrEmpty(dtlsJsons2[i]))
                                                                {
                                                                    JArray arrsys = JsonConvert.DeserializeObject<JArray>(dtlsJsons2[i]);

                                                                    if (arrsys != null && arrsys.Count > 0)
                                                                    {
                                                                        for (int k = 0; k < arrsys.Count; k++)
                                                                        {
                                                                            JObject dataJson3 = (JObject)arrsys[k];

                                                                            //返回该对象的所有子属性
                                                                            IEnumerable<JProperty> columns2 = dataJson3.Properties().Cast<JProperty>();

                                                                            var cudVal = columns2.Where(n => n.Name.ToLower().Equals(dtlsUnionKey[i])).FirstOrDefault();
                                                                            if (cudVal == null || (cudVal != null && !conditionSerts2[i].Equals(cudVal.Value?.ToString() ?? "")))
                                                                            {
                                                                                continue;
                                                                            }

                                                                            if (!string.IsNullOrEmpty(dowHandler))
                                                                            {
                                                                                string sql7 = dowHandler;

                                                                                sql7 = ApiHandler.ReplaceJsonStrValueCase(sql7, dataJson3, "");
                                                                                sql7 = ApiHandler.ReplaceJsonStrValueCase(sql7, dataJson2, "");
                                                                                sBuilder.AppendLine(sql7 + ";");
                                                                            }
                                                                            
                                                                            // Each sent detail follows the same column rules as
                                                                            // a merge insert: identity skipped, nullable absent
                                                                            // columns omitted, defaults resolved through
                                                                            // DetailDefaultValue.
                                                                            string sql4 = "insert into {0} ({1}) values ({2});";
                                                                            string fileNames3 = "";
                                                                            string fileValues3 = "";

                                                                            DataTable coumnsDt = dtlsColumns[i];

                                                                            DataTable paramsDt = dtlsParamsDtls[i];

                                                                            IEnumerable<DataRow> paramsRows = paramsDt.Rows.Cast<DataRow>();

                                                                            //只保存数据库存在列
                                                                            for (int u = 0; u < coumnsDt.Rows.Count; u++)
                                                                            {
                                                                                DataRow drc = coumnsDt.Rows[u];

                                                                                string dtlColumnName = (drc["column_name"]?.ToString() ?? "").ToLower();//目标表字段

                                                                                bool? couldNull = (drc["is_nullable"]?.ToString() ?? "").ToLower().Equals("yes");//目标字段是否可以为空

                                                                                string columnType = (drc["data_type"]?.ToString() ?? "").ToLower();//目标字段类型

                                                                                JProperty column1 = columns2.Where(n => n.Name.ToLower().Equals(dtlColumnName)).FirstOrDefault();//传输接口数据是否包含目标字段

                                                                                DataRow paramsDr = paramsRows.Where(n => (n["fileName"]?.ToString() ?? "").Equals(dtlColumnName)).FirstOrDefault();

                                                                                string defaultValue = (paramsDr != null && paramsDr.Table.Columns.Contains("defaultValue")) ? (paramsDr["defaultValue"]?.ToString() ?? "") : "";//目次表字段默认值


                                                                                if (!string.IsNullOrEmpty(resIdentitySKeys2[i]) && resIdentitySKeys2[i].Equals(dtlColumnName, StringComparison.CurrentCultureIgnoreCase))
                                                                                {
                                                                                    continue;
                                                                                }

                                                                                if (column1 == null && string.IsNullOrEmpty(defaultValue))
                                                                                {
                                                                                    if (couldNull == true)
                                                                                    {
                                                                                        continue;
                                                                                    }
                                                                                }

                                                                                string fileVal = "";

                                                                                if (columnType.Equals("decimal"))
                                                                                {
                                                                                    fileVal = "0";
                                                                                }

                                                                                if (column1 != null)
                                                                                {
                                                                                    fileVal = column1.Value?.ToString() ?? "";
                                                                                }

                                                                                if (!string.IsNullOrEmpty(defaultValue))
                                                                                {
                                                                                    fileVal = DetailDefaultValue(defaultValue, dataJson3, dataJson2);
                                                                                }

                                                                                fileNames3 += dtlColumnName + ",";

                                                                                if (column1 != null && (column1.Value.Type.ToString() ?? "").Equals("null", StringComparison.CurrentCultureIgnoreCase))
                                                                                {
                                                                                    fileValues3 += "null" + ",";
                                                                                }
                                                                                else
                                                                                {
                                                                                    fileValues3 += "'" + fileVal.Replace("'", "''") + "',";
                                                                                }
                                                                            }

                                                                            sql4 = string.Format(sql4, tables2[i], fileNames3.TrimEnd(','), fileValues3.TrimEnd(','));

                                                                            topSBuilder.AppendLine(sql4);

                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                // A delete is issued only when the row exists. A
                                                // missing row produces no statement, and the item
                                                // still reports success.
                                                case "2":

                                                    if (checkDt.Rows.Count > 0)
                                                    {
                                                        resActionTypeName = "删除";

                                                        sql = "delete {0} where {1};";
                                                        sql = string.Format(sql, tar1, checkUnionWhere);

                                                        topSBuilder.AppendLine(sql);
                                                    }

                                                    break;
                                                default:
                                                    break;
                                            }

                                            // Reached only when no statement in the TRY raised an
                                            // error. The CATCH leaves @success NULL, which the
                                            // check in C# reads as failure.
                                            topSBuilder.AppendLine("set @success = 1;");

                                            topSBuilder.AppendLine("end try");

                                            topSBuilder.AppendLine("begin catch");

                                            topSBuilder.AppendLine("set @msg = error_message();");

                                            // The rollback happens inside the CATCH, so the later
                                            // commit check then finds no open transaction. On
                                            // success, this commit is what makes the changes
                                            // permanent.
                                            topSBuilder.AppendLine("if @@trancount > 0");

                                            topSBuilder.AppendLine("begin rollback tran end");

                                            topSBuilder.AppendLine("end catch");

                                            topSBuilder.AppendLine("if @@trancount > 0");

                                            topSBuilder.AppendLine("begin commit tran end");

                                            topSBuilder.AppendLine("select @success as success,@identityValue as identityValue,@msg as msg");

                                            // The final SELECT is the last result set, so the
                                            // first row of the last table carries success,
                                            // identityValue and msg.
                                            DataSet resDs = dbOperator.ExecuteDataSet(topSBuilder.ToString(), true);

                                            if (resDs != null && resDs.Tables.Count > 0)
                                            {
                                                DataTable resDt = resDs.Tables[resDs.Tables.Count - 1];

                                                DataRow resDr = resDt.Rows[0];

                                                // success is 1 only when the TRY block completed;
                                                // otherwise msg holds the SQL Server error text.
                                                bool kindSucceed = "1".Equals(resDr["success"]?.ToString() ?? "");

                                                if (!kindSucceed)
                                                {
                                                    ssuccess = false;
                                                    bsuccess = false;
                                                    itemMsg = resDt.Rows[0]["msg"]?.ToString() ?? "";
                                                }
                                                else
                                                {
                                                    identityValue = resDt.Rows[0]["identityValue"]?.ToString() ?? "";

                                                    itemMsg = "第" + (j + 1) + "条数据,数据传递成功！";

                                                    // Follow-up SQL runs only now, after the commit and
                                                    // outside that transaction. If it fails, the item is
                                                    // marked failed and the SQL text and error are
                                                    // appended, but the committed changes stay.
                                                    if (!string.IsNullOrEmpty(sBuilder.ToString()))
                                                    {
                                                        string handlerSql = sBuilder.ToString();
                                                        //执行失败的语句只记录原因
                                                        try
                                                        {
                                                            dbOperator.ExecuteNonQuery(handlerSql, true);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ssuccess = false;
                                                            bsuccess = false;
                                                            itemMsg += "\r\n执行" + handlerSql + "失败,原因:" + ex.Message + ";";
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The item lacks a primary-key property, so nothing is
                                        // queried or written for it.
                                        ssuccess = false;
                                        bsuccess = false;
                                        itemMsg = "第" + (j + 1) + "条数据,传输主键值不能为空！";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception while building or running this item fails only
                                    // this item. Examples are a malformed detail array, duplicate
                                    // detail keys or a non-object item. The inner exception's
                                    // message is appended after a comma.
                                    ssuccess = false;
                                    bsuccess = false;
                                    itemMsg = "第" + (j + 1) + "条数据,传递过程中失败,原因:" + ex.Message + "," + (ex.InnerException != null?ex.InnerException.Message:"");
                                }

                                // Stored as the string true or false, not as a JSON boolean.
                                dataJson["succeed"] = ((ssuccess.ToString() ?? "")).ToLower();
                                dataJson["msg"] = itemMsg;
                                dataJson["msgInfo"] = jResJson;
                                dataJson["identity"] = identityValue;

                                dataJson["actionType"] = resActionType;
                                dataJson["actionTypeName"] = resActionTypeName;
                                dataArr.Add(dataJson);
                            }

                            // When any item failed, overall success is false and the message is
                            // the generic 存在一个或多个错误, while the details stay in each item's msg.
                            resSucceed = ((bsuccess.ToString() ?? "")).ToLower();
                            resMsg = bsuccess ? "" : "存在一个或多个错误";
                        }
                        else
                        {
                            resSucceed = "false";
                            resMsg = "未传输数据体！";
                        }
                    }
                }
                else
                {
                    resSucceed = "false";

                    resMsg = "未查询到对应接口数据！";
                }
            }
            catch (Exception ex)
            {
                // Errors outside item handling end here, such as configuration queries, parsing of
                // data or schema reads. Items already processed stay in dataArr and are still
                // logged one by one.
                resSucceed = "false";
                resMsg = ex.Message + "\r\n" + (ex.InnerException != null ? ex.InnerException.Message : "");
            }
            finally
            {
                // Logging runs whether or not an exception occurred: one log row per item when
                // items exist, otherwise one row with the overall result and message.
                if (dataArr.Count > 0)
                {
                    foreach (JObject obj in dataArr)
                    {
                        var succeed = obj["succeed"]?.ToString() ?? "";
                        var objData = obj["data"]?.ToString() ?? "";

                        // Removing data alters the objects held in dataArr, so the returned
                        // response no longer carries the original item text; only the log's data
                        // column keeps it.
                        obj.Remove("data");

                        // The returnMsg column holds the whole item result without data, including
                        // msg, msgInfo and identity.
                        var returnMsg = JsonConvert.SerializeObject(obj);
                        var actionType = obj["actionType"]?.ToString() ?? "";
                        var actionTypeName = obj["actionTypeName"]?.ToString() ?? "";

                        var sql2 = "insert into {0} ({1}) values ({2})";
                        var cols = "url,apiNo,tableName,actionType,actionTypeName,data,succeed,returnMsg,sendDate";
                        // url, item data and returnMsg have their single quotes doubled, while
                        // tar1, actionType and actionTypeName are inserted as they stand. sendDate
                        // comes from the database server's getdate().
                        var vals = string.Format("'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',getdate()",
                            url.Replace("'", "''"),
                            safeApiNo,
                            tar1,
                            actionType,
                            actionTypeName,
                            objData.Replace("'", "''"),
                            succeed,
                            returnMsg.Replace("'", "''"));
                        sql2 = string.Format(sql2, "P_SystemToLsApiLogTab", cols, vals);

                        // A failed log insert does not stop the loop. It overrides the overall
                        // result with false and that error, and leaves the per-item results
                        // unchanged.
                        try
                        {
                            dbOperator.ExecuteNonQuery(sql2, true);
                        }
                        catch (Exception ex5)
                        {
                            resSucceed = "false";

                            var innerEx2 = ex5.InnerException != null ? ex5.InnerException.Message : "";

                            resMsg = ex5.Message + "\r\n" + innerEx2;

                        }
                    }
                }
                else
                {
                    // Summary row for the case with no item results: data is empty and returnMsg
                    // carries the overall message.
                    var sql2 = "insert into {0} ({1}) values ({2})";
                    var cols = "url,apiNo,tableName,actionType,actionTypeName,data,succeed,returnMsg,sendDate";
                    var vals = string.Format("'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',getdate()",
                        url.Replace("'", "''"),
                        safeApiNo,
                        tar1,
                        resActionType,
                        resActionTypeName,
                        "",
                        resSucceed,
                        resMsg.Replace("'", "''"));
                    sql2 = string.Format(sql2, "P_SystemToLsApiLogTab", cols, vals);

                    try
                    {
                        dbOperator.ExecuteNonQuery(sql2, true);
                    }
                    catch (Exception ex5)
                    {
                        resSucceed = "false";

                        var innerEx2 = ex5.InnerException != null ? ex5.InnerException.Message : "";

                        resMsg = ex5.Message + "\r\n" + innerEx2;

                    }
                }

                
            }

            // These are assigned after the finally block, so a failed log insert shows up in the
            // returned succeed and returnMsg.
            resJson["succeed"] = resSucceed;
            resJson["returnMsg"] = resMsg;
            resJson["data"] = dataArr;

            string resData = JsonConvert.SerializeObject(resJson);
            return resData;
        }

        /// <summary>
        /// Returns true only when every key matches some property name, compared
        /// case-insensitively. An empty key never matches, so a list containing one gives false,
        /// and an empty key array gives true.
        /// </summary>
        private bool ContainsKeys(JObject keyValues, string[] keys)
        {
            bool ownKeys = true;
            foreach (string item in keys)
            {
                bool hasKey = false;
                foreach (JProperty dds in keyValues.Properties())
                {
                    if (!string.IsNullOrEmpty(item) && dds.Name.Equals(item, StringComparison.CurrentCultureIgnoreCase))
                    {
                        hasKey = true;
                        break;
                    }
                }
                if (!hasKey)
                {
                    ownKeys = false;
                    break;
                }
            }
            return ownKeys;
        }

        /// <summary>
        /// Case-insensitive test for a single property name; a null or empty key gives false.
        /// </summary>
        private bool ContainsKey(JObject keyValues, string key)
        {
            bool hasKey = false;
            foreach (JProperty dds in keyValues.Properties())
            {
                if (!string.IsNullOrEmpty(key) && dds.Name.Equals(key, StringComparison.CurrentCultureIgnoreCase))
                {
                    hasKey = true;
                    break;
                }
            }
            return hasKey;
        }

        /// <summary>
        /// Returns the value text of the first property whose name matches case-insensitively, or
        /// an empty string when none matches. A JSON null also gives an empty string, and objects
        /// or arrays give their JSON text.
        /// </summary>
        private string GetValueKeyCase(JObject keyValues, string key)
        {
            string value = "";
            foreach (JProperty dds in keyValues.Properties())
            {
                if (!string.IsNullOrEmpty(key) && dds.Name.Equals(key, StringComparison.CurrentCultureIgnoreCase))
                {
                    value = dds.Value?.ToString() ?? "";
                    break;
                }
            }
            return value;
        }


        /// <summary>
        /// Forwards a request described by reqDic through WebUtil.Send and returns req.Result.
        /// reqDic must hold method, header, dataType, resDataType and data. A missing key, JSON
        /// that is not an object, or an unknown enum name throws, and the exception message is
        /// returned in place of a result.
        /// </summary>
        public string RepeaterData(string url, string data, Dictionary<string, string> reqDic) 
        {
            string resStr = "";
            try
            {
                RequestParams req = new RequestParams(url);

                req.Method = reqDic["method"];
                // header must be a JSON object; each property becomes a header holding its value's
                // text. An empty object leaves req.Header unassigned.
                JObject reqHeaders = (JObject)JsonConvert.DeserializeObject(reqDic["header"]);

                Dictionary<string, string> headers = new Dictionary<string, string>();
                foreach (JProperty rows in reqHeaders.Properties())
                {
                    headers.Add(rows.Name ?? "", rows.Value?.ToString() ?? "");
                }
                if (headers.Count > 0)
                {
                    req.Header = headers;
                }

                // Enum.Parse here is case-sensitive and accepts names or numeric text. A null
                // entry becomes an empty string, which Enum.Parse rejects with an exception.
                req.DataType = (SendDataType)Enum.Parse(typeof(SendDataType), reqDic["dataType"]??"");
                req.ResDataType = (SendDataType)Enum.Parse(typeof(SendDataType), reqDic["resDataType"] ?? "");
                JObject sendData = (JObject)JsonConvert.DeserializeObject(reqDic["data"]);

                // The body is flattened to one level: each top-level property becomes a Hashtable
                // entry, and nested objects or arrays become their JSON text.
                Hashtable checkTb = new Hashtable();
                foreach (JProperty rows in sendData.Properties())
                {
                    checkTb.Add(rows.Name ?? "", rows.Value?.ToString() ?? "");
                }                    

                req.SendData = checkTb;

                // The response is read from req.Result once Send returns, and is passed back
                // unchanged.
                WebUtil.Send(req);

                resStr = req.Result;

            }
            catch (Exception ex)
            {
                resStr = ex.Message;
            }
            return resStr;
        }
    }
}
