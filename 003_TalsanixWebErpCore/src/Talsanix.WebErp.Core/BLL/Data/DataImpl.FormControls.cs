/*
 * Loads form and module layout data for the web ERP from configuration tables and from SQL Server
 * system catalogs: control properties, field groups, right-click menus, column formats, table keys
 * and column types. Most methods query through dbOperator with Criteria filters, stack the results
 * into a DataSet and return its first or last table. The key-lookup methods read syscolumns,
 * sysindexes and sysobjects directly, pass table names through EscapeSqlLiteral, and call
 * GetIdentityField to append the identity column. Two private properties check once whether
 * optional tables exist and keep the answer on the instance.
 */
using Talsanix.Data.ADO.Operate;
using Talsanix.WebErp.Core.BLL.Impl;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 系统设置实现类
    /// </summary>
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// Queries control properties, controls, authorization, status, user column styles and
        /// optional privileged fields, but returns only the first table: the wms_control_property
        /// rows whose model equals fromkey.
        /// </summary>
        [Triggers]
        public DataTable GetControlRows(string fromkey, string userName, string moduleId, int id = 0)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dbOperator.GetDataTable("wms_control_property", new Criteria("model", fromkey)));
            ds.Tables.Add(dbOperator.GetList("wms_control", new Criteria("formkey", fromkey)));
            ds.Tables.Add(dbOperator.GetList("wms_authorization", new Criteria("modelid", moduleId)));
            ds.Tables.Add(hxDbOperator.GetTableAuthorization(userName, moduleId));
            // With a positive id, status rows are narrowed to that record; otherwise all status
            // rows for the form are loaded.
            if (id > 0)
            {
                ds.Tables.Add(dbOperator.GetList("wms_status", new Criteria("tabname", fromkey), new Criteria("tabid", id)));
            }
            else
            {
                ds.Tables.Add(dbOperator.GetList("wms_status", new Criteria("tabname", fromkey)));
            }
            ds.Tables.Add(dbOperator.GetDataTable("ERP_ColumnUserStyles_V2", new Criteria("ModuleId", moduleId), new Criteria("username", userName)));
            // The PrivilegedField query runs only when exitPrivilegedField is true.
            if (exitPrivilegedField)
                ds.Tables.Add(dbOperator.GetList("PrivilegedField", new Criteria("ModuleId", moduleId), new Criteria("username", userName)));

            return ds.Tables[0];
        }

        /// <summary>
        /// Returns only the first table: control properties for model "w" under this module's menu
        /// id.
        /// </summary>
        [Triggers]
        public DataTable GetBillMasterRows(string moduleId, string userName, int id = 0)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dbOperator.GetDataTable("wms_control_property", new Criteria("model", "w"), new Criteria("menuid", moduleId)));
            ds.Tables.Add(dbOperator.GetList("billGrid", new Criteria("ModuleId", moduleId)));
            ds.Tables.Add(dbOperator.GetList("wms_authorization", new Criteria("modelid", moduleId)));
            ds.Tables.Add(hxDbOperator.GetTableAuthorization(userName, moduleId));
            return ds.Tables[0];
        }

        [Triggers]
        public DataTable GetCondition(string fromkey, int id = 0)
        {
            // Only visible controls of the form are returned; the id argument does not take part
            // in the query.
            return dbOperator.GetDataTable("wms_control", new Criteria("visible", true), new Criteria("formkey", fromkey));
        }

        /// <summary>
        /// 条件面板高度
        /// </summary>
        [Triggers]
        public int GetConditionPanleHeight(string condKey)
        {
            // A null, empty or whitespace key gives the base height of 52.
            if (String.IsNullOrWhiteSpace(condKey))
            {
                return 52;
            }

            // Empty entries are dropped, so "a,,b" counts as 2 keys and gives 72, while "a,b,c"
            // gives 108. A string of only commas yields 0 keys, matches neither branch and falls
            // through to 142, as five or more keys do.
            string[] keysArr = condKey.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (keysArr.Length > 0 && keysArr.Length <= 2)
            {
                return 72;
            }
            else if (keysArr.Length > 2 && keysArr.Length <= 4)
            {
                return 108;
            }

            return 142;
        }

        [Triggers]
        public DataTable GetFieldGroup(string formKey)
        {
            // Distinct group rows are ordered by retain0, so groups come back in that column's
            // order.
            string sqlStr = "select distinct userGroupname,retain0,retain1,retain2,retain3 from wms_control where formkey=:formkey order by retain0";
            DataTable dataTable = dbOperator.GetDataTable(sqlStr, new Criteria("formkey", formKey));


            // Extra display columns are appended to every row: tle and desc repeat the group name,
            // while ico and img are left as empty strings.
            dataTable.Columns.Add(new DataColumn("ico", Type.GetType("System.String")));
            dataTable.Columns.Add(new DataColumn("tle", Type.GetType("System.String")));
            dataTable.Columns.Add(new DataColumn("desc", Type.GetType("System.String")));
            dataTable.Columns.Add(new DataColumn("img", Type.GetType("System.String")));

            foreach (DataRow dr in dataTable.Rows)
            {
                dr["ico"] = "";
                dr["tle"] = dr["userGroupname"];
                dr["desc"] = dr["userGroupname"];
                dr["img"] = "";
            }

            return dataTable;
        }

        [Triggers]
        public DataTable GetRightMenuRows(string fromkey, int menutype, string username, int menuid = 0)
        {
            DataSet ds = new DataSet();
            // Loads menu properties for the form and menu type.
            ds.Tables.Add(dbOperator.GetList("WMS_MENU_PROPERTY ", new Criteria("formkey", fromkey), new Criteria("menutype", menutype)));
            if (menuid > 0)
            {
                // With a positive menuid, a second table filtered by that id is added.
                ds.Tables.Add(dbOperator.GetList(new Criteria("id", menuid)));
            }
            // The last table is returned, so the id-filtered rows win when menuid is given;
            // otherwise the menu property rows come back.
            return ds.Tables[ds.Tables.Count - 1];
        }

        [Triggers]
        public DataTable GetFormatColumns(string moduleId)
        {
            DataSet ds = new DataSet();
            // Returns the format column rows for the module as a single table.
            ds.Tables.Add(dbOperator.GetList("ERPformatColumns", new Criteria("ModuleId", moduleId)));
            return ds.Tables[0];
        }

        [Triggers]
        public DataTable GetColorAndBoxColumns(string moduleId)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dbOperator.GetList("ERPcolorAndboxColumns", new Criteria("ModuleId", moduleId)));
            return ds.Tables[0];
        }


        [Triggers]
        public virtual string GetIdentityField(string tabname)
        {
            string result = "";
            // In syscolumns a set lowest bit of colstat marks the identity column, so this returns
            // that column's name for the table. The name is placed inside a quoted literal after
            // single quotes are doubled.
            result = Talsanix.Web.Core.Util.StructUtil.ToString(dbOperator.ExecuteScalar("select name from syscolumns where id = object_id('" + EscapeSqlLiteral(tabname) + "') and colstat & 1 = 1"));
            return result;
        }

        [Triggers]
        public List<string> GetPrimaryKeysArray(string tabname)
        {
            List<string> keys = new List<string>();
            string safeName = EscapeSqlLiteral(tabname);
            // Selects the columns of the table's clustered index, matched to sysindexkeys by index
            // id and column id. The index's key count must equal the number of the table's
            // sysindexes rows other than indid 255.
            DataTable dt = dbOperator.GetDataTable("select col.[name] from syscolumns col left join sysobjects obj on col.id=obj.id " +
              "left join sysindexes idx on obj.name = idx.[name] inner join sysindexkeys sindex on sindex.id = col.id and sindex.indid=idx.indid and sindex.colid = col.colid " +
              "where col.id = object_id('" + safeName + "') and idx.keycnt = (select count(1) from sysindexes where id = object_id('" + safeName + "') and indid != 255) and (indexproperty(object_id('" + safeName + "'),idx.name,'IsClustered') = 1)", false);

            // Identity columns are checked separately, so a table with no clustered key but with
            // an identity column still gets a result.
            DataTable idnl = dbOperator.GetDataTable("select name from syscolumns where id = object_id('" + safeName + "') and colstat & 1 = 1", false);

            // When neither query finds anything, the list holds one empty string rather than being
            // empty, so callers always receive at least one element.
            if (dt.Rows.Count == 0 && idnl.Rows.Count == 0)
            {
                keys.Add("");
            }
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
                    keys.Add(Talsanix.Web.Core.Util.StructUtil.ToString(dr["name"]));
                }
                // Clustered key columns come first and the identity column, if any, is appended
                // last.
                if (GetIdentityField(tabname) != "")
                {
                    keys.Add(GetIdentityField(tabname));
                }
            }
            return keys;
        }

        /// <summary>
        /// Same lookups as GetPrimaryKeysArray, returned as one comma-separated string, or "" when
        /// nothing is found.
        /// </summary>
        [Triggers]
        public string GetPrimaryKeys(string tabname)
        {
            string safeName = EscapeSqlLiteral(tabname);
            DataTable dt = dbOperator.GetDataTable("select col.[name] from syscolumns col left join sysobjects obj on col.id=obj.id " +
              "left join sysindexes idx on obj.name = idx.[name] inner join sysindexkeys sindex on sindex.id = col.id and sindex.indid=idx.indid and sindex.colid = col.colid " +
              "where col.id = object_id('" + safeName + "') and idx.keycnt = (select count(1) from sysindexes where id = object_id('" + safeName + "') and indid != 255) and (indexproperty(object_id('" + safeName + "'),idx.name,'IsClustered') = 1)", false);

            DataTable idnl = dbOperator.GetDataTable("select name from syscolumns where id = object_id('" + safeName + "') and colstat & 1 = 1", false);

            if (dt.Rows.Count == 0 && idnl.Rows.Count == 0)
            {
                return "";
            }

            string result = "";
            foreach (DataRow dr in dt.Rows)
            {
                // Each key name gets a trailing comma. Keys A and B with identity Id give
                // "A,B,Id"; without an identity, "A,B," is trimmed to "A,B".
                result += dr["name"] + ",";
            }
            if (GetIdentityField(tabname) != "")
            {
                result += GetIdentityField(tabname);
            }
            return result.Trim(',');
        }

        [Triggers]
        public DataTable GetTableInfo(string tablename)
        {
            // Builds four tables (column types, max column id, stored procedures named Amount_
            // followed by any text, and the user-table check) but returns only the first, from
            // GetColType.
            DataSet ds = new DataSet();
            ds.Tables.Add(GetColType(tablename, ""));
            ds.Tables.Add(dbOperator.GetDataTable("select max(colid) as colid from syscolumns where name = '" + EscapeSqlLiteral(tablename) + "'", false));
            ds.Tables.Add(dbOperator.GetDataTable("select name,id from sysobjects where xtype='P' and name like 'Amount[_]%'"));
            ds.Tables.Add(dbOperator.GetDataTable("select name from sysobjects where xtype ='U' and name= '" + EscapeSqlLiteral(tablename) + "'"));
            return ds.Tables[0];
        }

        [Triggers]
        public Type GetTableColumnType(string tabName, string colName)
        {
            // Reads the column description row through GetColumnDescribe, keyed by table and
            // column name.
            var colInfo = dbOperator.GetDataRow("GetColumnDescribe", new Criteria("tablename", tabName), new Criteria("colname", colName));
            if (colInfo != null)
            {
                // Type code 4 maps to int, 2 to double and 7 to DateTime. Any other code, or a
                // missing row, falls through to string.
                if (Talsanix.Web.Core.Util.StructUtil.ToInt(colInfo["type"]) == 4)
                {
                    return typeof(int);
                }
                else if (Talsanix.Web.Core.Util.StructUtil.ToInt(colInfo["type"]) == 2)
                {
                    return typeof(double);
                }
                else if (Talsanix.Web.Core.Util.StructUtil.ToInt(colInfo["type"]) == 7)
                {
                    return typeof(DateTime);
                }
            }
            return typeof(string);
        }

        [Triggers]
        public DataTable GetAttcModules(string moduleId, int id = 0)
        {
            // Returns only the control properties for model "w" under the module; the AttcModules
            // table is added after it.
            DataSet ds = new DataSet();
            ds.Tables.Add(dbOperator.GetDataTable("wms_control_property", new Criteria("model", "w"), new Criteria("menuid", moduleId)));
            ds.Tables.Add(dbOperator.GetDataTable("AttcModules", new Criteria("ModuleId", moduleId)));
            return ds.Tables[0];
        }

        /// <summary>
        /// 加载移动端卡片模式列
        /// </summary>
        [Triggers]
        public DataTable GetMobileCardColumn(string moduleId, bool? isMain, int mxId = 0, bool isBase = true, bool cellTpl = false)
        {
            // Only moduleId, isMain and mxId are passed on; the first table of the returned set is
            // the result.
            var ds = hxDbOperator.GetMobileCardColumn(moduleId, isMain, mxId);
            return ds.Tables[0];
        }

        [Triggers]
        public DataTable GetTaskMobileCardColumn(string moduleId, bool isBase = true, bool cellTpl = false)
        {
            // Returns the first table of the task card columns for the module.
            var ds = hxDbOperator.GetTaskMobileCardColumn(moduleId);
            return ds.Tables[0];
        }

        [Triggers]
        public bool IsBaseModule(String moduleId)
        {
            // A module counts as base when at least one wms_menu1 row has this menu id.
            return dbOperator.Count("wms_menu1", new Criteria("menuid", moduleId)) > 0;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted T-SQL literal, for example
        /// a'b becomes a''b. A null input is returned as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Runs the existence query only on first read, then reuses the cached nullable value for
        /// the rest of this instance's life.
        /// </summary>
        private bool exitFlowExOper
        {
            get
            {
                if (_exitFlowExOper == null)
                {
                    // The query returns 1 only when wms_billflowOperex exists as a user table in
                    // dbo.
                    _exitFlowExOper = Talsanix.Web.Core.Util.StructUtil.ToBoolean(dbOperator.ExecuteScalar("select 1 from dbo.sysobjects where id = object_id(N'[dbo].[wms_billflowOperex]') and OBJECTPROPERTY(id, N'IsUserTable') = 1", true));
                }
                return _exitFlowExOper.Value;
            }
        }
        private bool exitSystemPrivilegeAgentTab
        {
            get
            {
                if (_exitSystemPrivilegeAgentTab == null)
                {
                    // Same lazy check, here for the p_systemPrivilegeAgentTab user table.
                    _exitSystemPrivilegeAgentTab = Talsanix.Web.Core.Util.StructUtil.ToBoolean(dbOperator.ExecuteScalar("select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemPrivilegeAgentTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1", true));
                }
                return _exitSystemPrivilegeAgentTab.Value;
            }
        }
    }
}
