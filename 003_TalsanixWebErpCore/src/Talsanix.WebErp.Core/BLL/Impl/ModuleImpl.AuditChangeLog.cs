/*
 * Records field-level changes to a module's master record in dbo.P_SystemAuditChangeLog. The
 * current row is loaded by the module's id field. Each posted field is compared with it after
 * dates, numbers and blanks are normalised to text, and each differing field becomes a log item
 * tagged with the bill's step code and the current user. Items are inserted one at a time and
 * their identity values are collected into a caller-supplied list, which DeleteAuditChangeLogs can
 * later use to remove exactly those rows. The string AddOrUpd overload only parses JSON input and
 * hands off to another overload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {

        /// <summary>
        /// Returns null without querying when any key part is missing or when the table or id field
        /// name fails IsSafeAuditChangeIdentifier, because both names are formatted straight into
        /// the SQL text rather than passed as parameters.
        /// </summary>
        protected DataRow GetAuditChangeOldRow(ModuleBase module)
        {
            if (module == null || string.IsNullOrEmpty(module.MasterTable) || string.IsNullOrEmpty(module.IdField) || string.IsNullOrEmpty(module.IdValue)) return null;
            if (!IsSafeAuditChangeIdentifier(module.MasterTable) || !IsSafeAuditChangeIdentifier(module.IdField)) return null;
            string sqlMain = string.Format("select top 1 * from {0} where {1}=@orderNumber", module.MasterTable, module.IdField);
            DbParameter[] parameters = { dbOperator.GetParameter("@orderNumber", module.IdValue, DbType.String, 50) };
            // Column names are lowercased so the lowercased keys used in BuildAuditChangeLogs
            // match them.
            DataTable dt = DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(sqlMain, parameters));
            // Yields null when no row has that id value.
            return dt.AsEnumerable().FirstOrDefault();
        }

        protected bool IsAuditChangeIgnoreField(string fieldName, ModuleBase module)
        {
            if (string.IsNullOrEmpty(fieldName)) return true;
            string field = fieldName.ToLower();
            // The module's own id field is ignored along with the bookkeeping columns below; a
            // null IdField adds an empty entry, which can never match because empty names already
            // returned true.
            string idField = module == null ? "" : (module.IdField ?? "").ToLower();
            string[] ignoreFields = { idField, "id", "rowid", "rowindex", "sysstr", "operatorid", "operatedate", "created", "createdate", "creator", "modifier", "modifydate", "updatedate", "updater", "serverid" };
            // Keys starting with "$" are also skipped.
            return field.StartsWith("$") || ignoreFields.Contains(field);
        }

        /// <summary>
        /// Builds canonical text used only for equality, so formatting differences do not count as
        /// changes. Null, DBNull and whitespace-only text all give "". Text is tried as a date
        /// before a number, so text that parses as both is compared as a date.
        /// </summary>
        protected string ToAuditChangeCompareValue(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                return date.ToString("yyyy-MM-dd HH:mm:ss");
            }
            string text = value?.ToString() == null ? "" : value.ToString().Trim();
            DateTime dt;
            if (DateTime.TryParse(text, out dt)) return dt.ToString("yyyy-MM-dd HH:mm:ss");
            decimal num;
            // The pattern with optional decimals drops trailing zeros, so "10.00" and 10 both give
            // "10", and "1.50" gives "1.5".
            if (decimal.TryParse(text, out num)) return num.ToString("0.#############################");
            return text;
        }

        /// <summary>
        /// Unlike the compare value, this keeps the untrimmed text with no number normalisation. It
        /// returns null for null or DBNull so the column stores NULL, and cuts the text to 500
        /// characters to match the size-500 insert parameters.
        /// </summary>
        protected string ToAuditChangeLogValue(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : (value?.ToString() ?? "");
            if (text.Length > 500) text = text.Substring(0, 500);
            return text;
        }

        protected bool IsAuditChangeLogTableReady()
        {
            // SQL Server object_id with type N'U' checks for a user table; the scalar is 1 only
            // when the table exists.
            return StructUtil.ToInt32(dbOperator.ExecuteScalar("if object_id(N'dbo.P_SystemAuditChangeLog', N'U') is null select 0 else select 1", true)) == 1;
        }

        /// <summary>
        /// Returns an empty list when any input is missing or recording is disabled. If the table
        /// is absent it throws, so the save stops instead of silently skipping the log.
        /// </summary>
        protected IList<AuditChangeLogItem> BuildAuditChangeLogs(ModuleBase module, Hashtable newRow, System.Data.DataRow oldRow, BillStateEn stateEn)
        {
            List<AuditChangeLogItem> result = new List<AuditChangeLogItem>();
            if (module == null || newRow == null || oldRow == null || stateEn == null || !IsAuditChangeRecordEnabled()) return result;
            if (!IsAuditChangeLogTableReady())
            {
                throw new Exception("审批变更记录表P_SystemAuditChangeLog不存在，请先执行自动升级！");
            }
            foreach (System.Collections.DictionaryEntry item in newRow)
            {
                string fieldName = (item.Key?.ToString() ?? "").ToLower();
                // Only posted fields that also exist as columns in the old row are compared.
                if (IsAuditChangeIgnoreField(fieldName, module) || !oldRow.Table.Columns.Contains(fieldName)) continue;
                string oldCompare = ToAuditChangeCompareValue(oldRow[fieldName]);
                string newCompare = ToAuditChangeCompareValue(item.Value);
                // Equal normalised values, for example "10.00" against 10, produce no item.
                if (oldCompare == newCompare) continue;
                result.Add(new AuditChangeLogItem
                {
                    fieldName = fieldName,
                    oldValue = ToAuditChangeLogValue(oldRow[fieldName]),
                    newValue = ToAuditChangeLogValue(item.Value),
                    stepCode = StructUtil.ToInt32(stateEn.StepCode),
                    operatorId = user == null ? 0 : StructUtil.ToInt32(user.UserId)
                });
            }
            return result;
        }

        /// <summary>
        /// Empty or null logs give a successful response. If an insert throws, the loop stops,
        /// success becomes false and the error is logged. Rows inserted before the failure remain,
        /// and their ids stay in insertedIds for the caller.
        /// </summary>
        protected BaseResponse InsertAuditChangeLogs(ModuleBase module, IList<AuditChangeLogItem> logs, IList<long> insertedIds)
        {
            BaseResponse response = new BaseResponse { success = true };
            if (module == null || logs == null || logs.Count == 0) return response;
            try
            {
                foreach (AuditChangeLogItem log in logs)
                {
                    object scalar = dbOperator.ExecuteScalar(@"insert into dbo.P_SystemAuditChangeLog
                        (orderNumber, fieldName, oldValue, newValue, stepCode, operatorId)
                        values(@orderNumber, @fieldName, @oldValue, @newValue, @stepCode, @operatorId);
                        select cast(scope_identity() as bigint)", dbOperator.GetParameter("@orderNumber", module.IdValue, DbType.String, 50), dbOperator.GetParameter("@fieldName", log.fieldName, DbType.String, 500), dbOperator.GetParameter("@oldValue", log.oldValue, DbType.String, 500), dbOperator.GetParameter("@newValue", log.newValue, DbType.String, 500), dbOperator.GetParameter("@stepCode", log.stepCode, DbType.Int32), dbOperator.GetParameter("@operatorId", log.operatorId, DbType.Int32));
                    // scope_identity is returned by the same batch, so each id belongs to the row
                    // just inserted.
                    if (insertedIds != null && scalar != null && scalar != DBNull.Value) insertedIds.Add(Convert.ToInt64(scalar));
                }
            }
            catch (Exception ex)
            {
                response.success = false;
                response.msg = "审批变更记录保存失败：" + ex.Message;
                base.log.Error("审批变更记录保存失败", ex);
            }
            return response;
        }

        /// <summary>
        /// The ids are longs, so they are joined into the IN list as plain numbers. After a
        /// successful delete the list is cleared, and a second call does nothing. A failure is only
        /// logged, and the list is kept.
        /// </summary>
        protected void DeleteAuditChangeLogs(IList<long> insertedIds)
        {
            if (insertedIds == null || insertedIds.Count == 0) return;
            try
            {
                string ids = string.Join(",", insertedIds.Select(id => id.ToString()).ToArray());
                dbOperator.ExecuteNonQuery("delete from dbo.P_SystemAuditChangeLog where id in (" + ids + ")", true);
                insertedIds.Clear();
            }
            catch (Exception ex)
            {
                log.Error("审批变更记录清理失败", ex);
            }
        }

        protected IList<string> GetAuditChangeFields(string orderNumber)
        {
            // With no order number or with recording disabled, an empty list is returned.
            if (string.IsNullOrEmpty(orderNumber) || !IsAuditChangeRecordEnabled()) return new List<string>();
            // When the table is missing, the query returns an empty result with the same column,
            // so no error is raised.
            string sql = @"if object_id(N'dbo.P_SystemAuditChangeLog', N'U') is null
                           select cast(null as nvarchar(500)) fieldName where 1=0
                           else
                           select distinct fieldName
                           from dbo.P_SystemAuditChangeLog
                           where orderNumber=@orderNumber";
            DbParameter[] parameters = { dbOperator.GetParameter("@orderNumber", orderNumber, DbType.String, 50) };
            DataTable dt = dbOperator.ExecuteDataTable(sql, parameters);
            // Names are lowercased, blanks are dropped, and the list is deduplicated again,
            // because names differing only by case collapse after lowercasing.
            return dt.AsEnumerable()
                .Select(row => (row["fieldName"]?.ToString() ?? "").ToLower())
                .Where(fieldName => !string.IsNullOrEmpty(fieldName))
                .Distinct()
                .ToList();
        }

        public BaseResponse AddOrUpd(string moduleId, string data, string details, string _leftRecord, bool apply = false, bool? isAdd = null, int comfirmFlag = 0, bool batch = false)
        {
            BaseModule module = this.GetBaseModule(moduleId, MenuId);
            // The module is resolved before this check. Empty input or "[]" returns a default
            // response and saves nothing.
            if (string.IsNullOrEmpty(data) || data == "[]") return new BaseResponse();
            // A single object is wrapped in brackets so the decode always yields an ArrayList.
            data = data.StartsWith("[") ? data : String.Format("[{0}]", data);
            ArrayList masterArr = (ArrayList)JSON.Decode(data);
            Hashtable detailMap = null;
            // Details are decoded only when they are wrapped in braces; otherwise detailMap stays
            // null.
            if (!string.IsNullOrEmpty(details) && details.StartsWith("{") && details.EndsWith("}"))
            {
                detailMap = (Hashtable)JSON.Decode(details);
            }
            //左边单身数据
            Hashtable leftRecord = null;
            // The left record only needs a leading brace to be decoded.
            if (!string.IsNullOrEmpty(_leftRecord) && _leftRecord.StartsWith("{"))
            {
                leftRecord = (Hashtable)JSON.Decode(_leftRecord);
            }
            return AddOrUpd(module, masterArr, detailMap, leftRecord, apply, isAdd, comfirmFlag, batch);
        }
    }
}
