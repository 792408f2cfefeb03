/*
 * Part of the partial DataImpl class, holding read helpers over the configuration database. It has
 * row and table existence checks, BuildCsvInClause, audit-detail lookups that forward to other
 * DataImpl methods, and single-value reads from p_systemtab. It also covers the p_sydbGroupTab
 * list, module config rows and print download counters. SqlTemplate and HxDataOperator are created
 * lazily per instance on first use. The PrivilegedField existence flag is static and shared by all
 * instances. Callers of BuildCsvInClause must pass the same parameter list to the later query, as
 * AddDownloadCount does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 数据块: 公用判断、审核明细、系统设置、角色用户
    /// </summary>
    public partial class DataImpl : OptBaseImpl
    {
        #region 公用判断
        /// <summary>
        /// 存储过程是否存在
        /// </summary>
        public bool IsExitPro(string proName)
        {
            return ExistsProcedure(proName);
        }

        /// <summary>
        /// SQL 是否查到数据
        /// </summary>
        public bool IsExitRow(string sql, List<DbParameter> pms)
        {
            // A null pms means no parameters. The whole result is loaded, and any row at all
            // counts as found.
            return dbOperator.ExecuteDataTable(sql, (pms ?? new List<DbParameter>()).ToArray()).Rows.Count > 0;
        }

        /// <summary>
        /// 用户表是否存在
        /// </summary>
        public bool HasExistsTable(string tabName)
        {
            // object_id resolves the name in the current database. xtype 'U' limits the match to
            // user tables, so a view or procedure with that name counts as 0.
            return StructUtil.ToInt32(dbOperator.ExecuteScalar("select count(1) from sysobjects where id=object_id(@tab) and xtype='U'",
                dbOperator.GetParameter("@tab", tabName, DbType.String))) > 0;
        }

        /// <summary>
        /// 逗号分隔的值转成 in (...) 的参数列表, 参数加入 pms; 没有值时返回空串
        /// </summary>
        /// <param name="csv">逗号分隔的值</param>
        /// <param name="paramName">参数名前缀</param>
        /// <param name="pms">参数集合</param>
        public string BuildCsvInClause(string csv, string paramName, List<DbParameter> pms)
        {
            // Trace: " a, b,,a " gives ["a", "b"] after trimming, dropping empties and removing
            // duplicates. A null csv gives no values, returns "" and adds nothing to pms.
            var vals = (csv ?? "").Split(',').Select(v => v.Trim()).Where(v => v != "").Distinct().ToList();
            var names = new List<string>();
            for (int i = 0; i < vals.Count; i++)
            {
                // Names are numbered by position, so two calls that share one pms need different
                // paramName values to avoid duplicate names.
                string name = "@" + paramName + "_" + i;
                names.Add(name);
                // Each value is bound as a String parameter, so the values never enter the SQL
                // text.
                pms.Add(dbOperator.GetParameter(name, vals[i], DbType.String));
            }
            return string.Join(",", names);
        }
        #endregion

        #region 审核明细
        /// <summary>
        /// 审核界面的附加明细页签 (id&gt;0 时取指定页签)
        /// </summary>
        public DataTable GetAuditInfoDetails(string moduleId, string stepCode, int id)
        {
            // This and the next audit methods only forward to other DataImpl queries with the same
            // arguments.
            return GetAuditAttachTabs(moduleId, stepCode, id);
        }

        /// <summary>
        /// 审核附加明细页签的列
        /// </summary>
        public DataTable GetAuditInfoDetailColumns(string attachId)
        {
            return GetAuditAttachFields(attachId);
        }

        /// <summary>
        /// 基础模块审核步骤要显示的明细
        /// </summary>
        public DataTable GetAuditBaseDetails(string moduleId, string stepCode)
        {
            return GetAuditDetailFlowTabs(moduleId, stepCode);
        }

        /// <summary>
        /// 审核窗口大小(模块布局)
        /// </summary>
        public DataTable GetAuditWindowSize(string moduleId)
        {
            return GetModuleLayout(moduleId);
        }

        /// <summary>
        /// 审核步骤表格列
        /// </summary>
        public DataTable GetAuditStepColumns(string moduleId, string stepId, string stepCode, string userId, bool isBase)
        {
            return GetAuditGridColumns(moduleId, stepId, stepCode, userId, isBase);
        }

        /// <summary>
        /// 审核步骤移动端卡片列
        /// </summary>
        public DataTable GetAuditStepColumnCards(string moduleId, string stepCode, bool isBase)
        {
            return GetMobileListFields(moduleId, stepCode, isBase);
        }

        /// <summary>
        /// 流程图步骤是否显示: 已经过的步骤总显示; 设置了显示条件(stepcond)的未经过步骤, 按当前记录计算条件
        /// </summary>
        /// <param name="row">流程步骤</param>
        /// <param name="module">模块</param>
        /// <param name="idValue">记录主键值</param>
        /// <param name="curTab">当前记录</param>
        public bool IsFlowStepShown(DataRow row, ModuleBase module, string idValue, DataTable curTab)
        {
            // stepover is read with -1 as the fallback, and any value of 0 or more means the step
            // is already passed.
            if (StructUtil.ToInt32(DataTableUtil.Get(row, "stepover", -1)) >= 0) return true;
            string cond = DataTableUtil.Get(row, "stepcond", "") + "";
            // With no condition, no current-record table or no rows, the step is shown.
            if (string.IsNullOrWhiteSpace(cond) || curTab == null || curTab.Rows.Count == 0) return true;
            DataRow rec = curTab.Rows[0];
            // Each {col} is replaced by the quoted value from the first record row, with quotes
            // doubled. A missing column or DBNull becomes null. For example, "{amt}>100" with
            // amt=150 becomes "'150'>100".
            cond = Regex.Replace(cond, @"\{(\w+)\}", m =>
            {
                object v = rec.Table.Columns.Contains(m.Groups[1].Value) ? rec[m.Groups[1].Value] : null;
                return v == null || v == DBNull.Value ? "null" : "'" + v.ToString().Replace("'", "''") + "'";
            });
            // EvalCond computes the substituted text, and its result is converted with
            // StructUtil.ToBoolean.
            return StructUtil.ToBoolean(EvalCond(cond));
        }
        #endregion

        #region 系统设置
        /// <summary>
        /// 系统的 OA 地址 (p_systemtab.OAUrl)
        /// </summary>
        public string GetSystemOAUrl()
        {
            // Appending "" turns a null or DBNull result into "", so no row or an empty column
            // gives an empty string.
            return dbOperator.ExecuteScalar("select top 1 OAUrl from p_systemtab", true) + "";
        }

        /// <summary>
        /// 系统的附件目录 (p_systemtab.AttcPath)
        /// </summary>
        public string GetSystemAttcPath()
        {
            return dbOperator.ExecuteScalar("select top 1 AttcPath from p_systemtab", true) + "";
        }

        /// <summary>
        /// 系统的 MinIO 附件前缀 (p_SystemTab.minioattachprefix)
        /// </summary>
        public string GetSystemMinioAttachPrefix()
        {
            // isnull covers a null column, and the string concatenation covers a table with no
            // rows.
            return dbOperator.ExecuteScalar("select top 1 isnull(minioattachprefix,'') from p_SystemTab", true) + "";
        }

        /// <summary>
        /// 账套列表
        /// </summary>
        public DataTable GetSysdbGroup()
        {
            return dbOperator.ExecuteDataTable("select * from p_sydbGroupTab order by id", true);
        }

        /// <summary>
        /// 默认账套编号 (缓存)
        /// </summary>
        public static int? DefaultServerId { get; set; }

        /// <summary>
        /// 默认账套编号: 设为默认的账套, 没有设置时取第一个账套
        /// </summary>
        public int GetDefaultServerId()
        {
            // Rows with isDefault set come first, then the lowest id. With ids 1, 2, 3 and only 3
            // flagged, the result is 3. With none flagged, it is 1.
            return StructUtil.ToInt32(dbOperator.ExecuteScalar("select top 1 id from p_sydbGroupTab order by isnull(isDefault,0) desc, id", true));
        }

        /// <summary>
        /// 系统的 MRP 类型 (p_systemtab.mrpType)
        /// </summary>
        public int? GetMrpType()
        {
            object val = dbOperator.ExecuteScalar("select top 1 mrpType from p_systemtab", true);
            // Null and DBNull stay null, so the caller can tell an unset type from 0.
            return val == null || val == DBNull.Value ? (int?)null : StructUtil.ToInt32(val);
        }

        /// <summary>
        /// 表单(fromkey)配置的查询语句; 没有 fromkey 时为明细模块配置(p_systemdlltabdetail)的查询
        /// </summary>
        public string GetFormSql(string fromkey)
        {
            // An empty fromkey returns a fixed query string without reading the database.
            if (string.IsNullOrEmpty(fromkey))
            {
                return "select * from p_systemdlltabdetail where 1=1 order by orderid";
            }
            // When no form matches the key, the result is "".
            return dbOperator.ExecuteScalar(@"select top 1 q.Sql from p_systemformidtoidenttab q
                inner join p_systemcmptab c on c.cmpid=q.id where c.FormKey=@key",
                dbOperator.GetParameter("@key", fromkey, DbType.String)) + "";
        }

        /// <summary>
        /// 配置查询里使用的内置标识
        /// </summary>
        private static class BuiltinFuncs
        {
            /// <summary>
            /// 配置行的主键列
            /// </summary>
            public const string IdentifierT = "id";
        }

        private SqlTemplate _sqlTemp;

        /// <summary>
        /// 公用 SQL 片段
        /// </summary>
        private SqlTemplate sqlTemp
        {
            // Created on first access and then reused for the life of this DataImpl instance.
            get { return _sqlTemp ?? (_sqlTemp = new SqlTemplate()); }
        }

        /// <summary>
        /// 公用 SQL 片段
        /// </summary>
        private sealed class SqlTemplate
        {
            /// <summary>
            /// 用户数据权限条件: 用户在 p_systemUserDataAccessTab 中被禁止访问的表/列不取
            /// </summary>
            /// <param name="tableField">表名所在的列</param>
            /// <param name="colsField">列名所在的列</param>
            /// <param name="userId">用户</param>
            /// <param name="noRuleVisible">没有设置规则时是否可见</param>
            public string ForUserDataAccessSql(string tableField, string colsField, string userId, bool noRuleVisible)
            {
                // userId goes through ToInt32 before it is formatted into the SQL. tableField and
                // colsField are inserted as SQL expressions. An empty colList applies the rule to
                // the whole table. Otherwise the column must be in the list: col "b" matches
                // ",a,b," through ",b,".
                string rule = string.Format(@"select 1 from p_systemUserDataAccessTab da where da.userId={0} and da.tabName={1}
                    and (isnull(da.colList,'')='' or charindex(','+{2}+',', ','+da.colList+',')>0)", StructUtil.ToInt32(userId), tableField, colsField);
                // When noRuleVisible is true, a row is hidden only by a matching rule with
                // allowflag 0. When it is false, a row is shown only with a matching rule that has
                // allowflag 1.
                return noRuleVisible
                    ? string.Format(" not exists({0} and isnull(da.allowflag,0)=0) ", rule)
                    : string.Format(" exists({0} and isnull(da.allowflag,0)=1) ", rule);
            }
        }

        /// <summary>
        /// 基础模块配置行 (p_systemdlltab 及其菜单)
        /// </summary>
        private DataTable GetDataTable(string moduleCode)
        {
            // The left join keeps modules that have no enabled menu, and menuname then falls back
            // to ToolsName. Several enabled menus for one module give several rows.
            return dbOperator.ExecuteDataTable(@"select dll.*, dll.[SQL] TableSQL, dll.formkey fromkey, isnull(m.MenuCaption, dll.ToolsName) menuname, m.MenuId menuid
                from p_systemdlltab dll
                left join p_formmenuconfigtab m on m.UrlParams=dll.DllCoid and isnull(m.UseFlag,1)=1
                where dll.DllCoid=@menuCode", dbOperator.GetParameter("@menuCode", moduleCode, DbType.String));
        }
        #endregion

        #region 表权限、移动卡片、列类型
        /// <summary>
        /// Static, so the first lookup's answer is shared by all instances for the life of the
        /// process.
        /// </summary>
        private static bool? _exitPrivilegedField = null;

        /// <summary>
        /// 字段权限表(视图) PrivilegedField 是否存在
        /// </summary>
        private bool exitPrivilegedField
        {
            get
            {
                if (_exitPrivilegedField == null)
                {
                    _exitPrivilegedField = StructUtil.ToInt32(dbOperator.ExecuteScalar("select count(1) from sysobjects where id=object_id('PrivilegedField')", true)) > 0;
                }
                return _exitPrivilegedField.Value;
            }
        }

        /// <summary>
        /// 取表的列定义, colName 不为空时只取该列
        /// </summary>
        private DataTable GetColType(string tableName, string colName)
        {
            DataTable dt = GetTableColumns(tableName);
            if (string.IsNullOrEmpty(colName)) return dt;
            // Clone copies only the schema. Rows whose name column matches colName, ignoring case,
            // are imported into it.
            DataTable ret = dt.Clone();
            foreach (DataRow row in dt.Rows)
            {
                if (string.Equals(row["name"] + "", colName, StringComparison.OrdinalIgnoreCase)) ret.ImportRow(row);
            }
            return ret;
        }

        private HxDataOperator _hxDbOperator;

        /// <summary>
        /// 表权限与移动端卡片的数据读取
        /// </summary>
        private HxDataOperator hxDbOperator
        {
            // Created on first use and given this instance so it can reach dbOperator and other
            // DataImpl queries.
            get { return _hxDbOperator ?? (_hxDbOperator = new HxDataOperator(this)); }
        }

        /// <summary>
        /// 表权限与移动端卡片的数据读取, 结果以 DataSet 返回
        /// </summary>
        private sealed class HxDataOperator
        {
            private readonly DataImpl data;

            public HxDataOperator(DataImpl data)
            {
                this.data = data;
            }

            /// <summary>
            /// 用户在模块上的表权限
            /// </summary>
            public DataTable GetTableAuthorization(string userName, string moduleId)
            {
                // Reads wms_authorization filtered on the modelid and username columns.
                return data.dbOperator.GetList("wms_authorization", new Talsanix.Data.ADO.Operate.Criteria("modelid", moduleId), new Talsanix.Data.ADO.Operate.Criteria("username", userName));
            }

            /// <summary>
            /// 移动端卡片列 (主卡片/明细卡片)
            /// </summary>
            public DataSet GetMobileCardColumn(string moduleId, bool? isMain, int mxId)
            {
                DataSet ds = new DataSet();
                // IsBaseModule decides whether base-module or bill-module card columns are loaded.
                // The single table is wrapped in a new DataSet.
                ds.Tables.Add(data.GetCardData(moduleId, isMain, mxId, data.IsBaseModule(moduleId)));
                return ds;
            }

            /// <summary>
            /// 待办任务的移动端卡片列
            /// </summary>
            public DataSet GetTaskMobileCardColumn(string moduleId)
            {
                DataSet ds = new DataSet();
                ds.Tables.Add(data.GetTaskCardData(moduleId, data.IsBaseModule(moduleId)));
                return ds;
            }
        }
        #endregion

        /// <summary>
        /// 单据模块配置行 (p_systembilltype 及其菜单)
        /// </summary>
        public DataTable GetBillModule(string moduleCode, string menuId)
        {
            return GetBillConfig(moduleCode, menuId);
        }

        #region 角色用户、打印
        /// <summary>
        /// 按姓名(拼音)、工号查询在职员工
        /// </summary>
        public DataTable GetUsers(string name, string code)
        {
            // Null filters become "" before the query.
            return GetEmployees(name ?? "", code ?? "");
        }

        /// <summary>
        /// Word 打印模板下载次数加一
        /// </summary>
        public int AddDownloadCount(string moduleId, string ids)
        {
            var pms = new List<DbParameter>();
            string inClause = BuildCsvInClause(ids, "printId", pms);
            // With no usable ids, nothing is updated and 0 is returned.
            if (string.IsNullOrEmpty(inClause)) return 0;
            pms.Add(dbOperator.GetParameter("@tab", moduleId, DbType.String));
            // For ids "5,7" the statement ends with "id in (@printId_0,@printId_1)". isnull lets a
            // null count become 1, and the number of updated rows is returned.
            return dbOperator.ExecuteNonQuery(string.Format("update p_systemwebPrint set downloadCount=isnull(downloadCount,0)+1 where tab=@tab and id in ({0})", inClause), pms.ToArray());
        }
        #endregion
    }
}
