using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Talsanix.Data.ADO.Abstract;
using Newtonsoft.Json;
using System.Web;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;
using System.Data.Common;
using Talsanix.Data.ADO.Template;
using Talsanix.Web.Core.Util;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Log;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        public bool IsDefaultServer
        {
            get
            {
                if (DefaultServerId == null && user != null) DefaultServerId = dataImpl.GetDefaultServerId();
                return (ServerId == 0 && user.ServerId.ToInt32() == 0) ||
                    (ServerId == 0 && user.ServerId.ToInt32() == DefaultServerId) ||
                    ServerId == DefaultServerId;
            }
        }
        /// <summary>
        /// 查询查询语句
        /// </summary>
        public DataTable GetBaseModule(string moduleCode, string menuId)
        {
            try
            {


                return GetDataTable(moduleCode);
            }
            catch (Exception)
            {

                throw;
            }
        }
        public DataTable GetTaskModuleInfo(string moduleId, Entities.Enums.TaskType taskType)
        {
            string Field = "tasksql";
            switch (taskType)
            {
                case Entities.Enums.TaskType.YB:
                    Field = "taskSQLYB";
                    break;
                case Entities.Enums.TaskType.FQ:
                    Field = "taskSQLFQ";
                    break;
                case Entities.Enums.TaskType.CS:
                    Field = "taskSQLCS";
                    break;
                default:
                    Field = "tasksql";
                    break;

            }
            string mySql = @"select " + Field + @" tasksql,WebCardTpl,1 isbase from p_systemdlltab where DllCoid=@menuCode
                            union all
                            select " + Field + @" tasksql,0 WebCardTpl,0 isbase from p_systembilltype where typecode=@menuCode;
                            ";
            return dbOperator.ExecuteDataTable(mySql, dbOperator.GetParameter("@MenuCode", moduleId, DbType.String));
        }
        public DataTable GetCountModuleInfo(string moduleId)
        {
            string mySql = @"select countSql,1 isbase from p_systemdlltab where DllCoid=@menuCode
                            union all
                            select countSql,0 isbase from p_systembilltype where typecode=@menuCode;
                            ";
            return dbOperator.ExecuteDataTable(mySql, dbOperator.GetParameter("@MenuCode", moduleId, DbType.String));
        }

        public DataTable GetBaseModuleCfgs(string moduleIds, string menuId)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            string sql = BuildCsvInClause(moduleIds, "moduleId", parameters);
            if (string.IsNullOrEmpty(sql)) return new DataTable();
            parameters.Add(dbOperator.GetParameter("@MenuId", menuId.ToInt32().ToString() + "", DbType.String));
            string mySql = @"select dll.DllCoid moduleId,ISNULL(m1.MenuCaption,dll.ToolsName) title,m1.UrlParams,m1.MenuId,m1.DllFileName,m.MenuCaption menuName from p_systemdlltab dll 
						inner join p_formmenuconfigtab m1 on (m1.UrlParams=dll.DllCoid or m1.PurviewId=dll.DllCoid) and ISNULL(UseFlag,1)=1
                        left join p_formmenuconfigtab m on  m.MenuId=@MenuId
                        where DllCoid in (" + sql + ")";
            return dbOperator.ExecuteDataTable(mySql, parameters.ToArray());
        }

        public string GetBaseModuleSql(string moduleCode)
        {
            string mySql = @"select [SQL] TableSQL from p_systemdlltab where DllCoid=@menuCode";
            return dbOperator.ExecuteScalar(mySql, dbOperator.GetParameter("@MenuCode", moduleCode, DbType.String)) + "";
        }


        public DataTable GetBaseDetailModuel(string fromkey, string ids)
        {
            try
            {

                return GetBaseDetailModulePrivate(fromkey, ids);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetBaseDetailModulePrivate(string fromkey, string ids)
        {
            try
            {
                var sql = dataImpl.GetFormSql(fromkey);
                List<DbParameter> parameters = new List<DbParameter>();
                string idList = BuildCsvInClause(ids, "detailIds", parameters);
                if (string.IsNullOrEmpty(idList)) return new DataTable();
                int whereIndex = IndexOfTopLevelWhere(sql);
                if (whereIndex > -1)
                {
                    string where = string.Format("({0}) in ({1})", BuiltinFuncs.IdentifierT, idList);
                    sql = sql.Substring(0, whereIndex) + "where " + where + " and " + sql.Substring(whereIndex + 5);
                }
                else
                {
                    string where = string.Format(" where ({0}) in ({1})", BuiltinFuncs.IdentifierT, idList);
                    sql = Regex.Replace(sql, Regex.Escape("{where}"), where);
                    sql = Regex.Replace(sql, Regex.Escape("{wheredefault}"), where);
                }
                return dbOperator.ExecuteDataTable(sql, parameters.ToArray());
            }
            catch (Exception)
            {

                throw;
            }
        }

        private static int IndexOfTopLevelWhere(string sql)
        {
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char ch = sql[i];
                if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (depth == 0 && i > 0 && char.IsWhiteSpace(sql[i - 1])
                    && i + 5 < sql.Length && char.IsWhiteSpace(sql[i + 5])
                    && string.Compare(sql, i, "where", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                    return i;
            }
            return -1;
        }

        public DataTable GetModuleIdFieldRow(string keyName, string key)
        {
            try
            {

                return GetModuleIdFieldRowPrivate(keyName, key);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetModuleIdFieldRowPrivate(string keyName, string key)
        {
            try
            {
                string mySql = @"select Sql s,q.fieldname,defaultvalue,whereson,specname,ispowersql,formkey,moduleid  from  p_systemformidtoidenttab q inner join p_systemcmptab c  on c.FormKey=@key and c.cmpid=q.id and q.modulename=@keyName";
                return dbOperator.ExecuteDataTable(mySql,
                dbOperator.GetParameter("@keyName", keyName, DbType.String),
                    dbOperator.GetParameter("@key", key, DbType.String));
            }
            catch (Exception)
            {

                throw;
            }
        }
        public string GetModuleIdField(string formkey, string moduleId, string masterTable, out string leftUnionField, out bool IsSpecModule, out string specSql)
        {
            var fieldname = string.Empty;
            var fieldname1 = "";
            string key = moduleId;
            string keyName = "tab";
            IsSpecModule = false;
            leftUnionField = "";
            specSql = "";
            if (string.IsNullOrEmpty(moduleId) && !string.IsNullOrEmpty(formkey))
            {
                key = formkey;
                keyName = "formkey";
            }
            var table = GetModuleIdFieldRow(keyName, key);
            if (table.Rows.Count > 0)
            {
                fieldname = DataTableUtil.Get(table.Rows[0], "fieldname")?.ToString()??"";
                leftUnionField = fieldname1 = ((DataTableUtil.Get(table.Rows[0], "specname"))?.ToString() ?? "").ToLower();
                specSql = ((DataTableUtil.Get(table.Rows[0], "s"))?.ToString() ?? "").ToLower();
                specSql = new Regex(@"\ +").Replace(specSql, " ");
                if (!string.IsNullOrEmpty(masterTable)
                    && specSql.IndexOf("from " + masterTable, StringComparison.CurrentCultureIgnoreCase) > -1
                    && !(specSql.IndexOf("group by ", StringComparison.CurrentCultureIgnoreCase) > 0))
                {
                    IsSpecModule = true;
                }
                return fieldname.ToLower();
            }
            else
            {
                return fieldname.ToLower();

            }
        }

        /// <summary>
        /// 获取基础模块左联字段
        /// </summary>
        public DataTable GetBaesModuleLeft(string moduleId)
        {
            try
            {

                return GetBaesModuleLeftPrivate(moduleId);
            }
            catch (Exception)
            {

                throw;
            }

        }
        private DataTable GetBaesModuleLeftPrivate(string moduleId)
        {
            string sql = @"select Sql s,q.fieldname fieldname1,specname,DefaultSql,OnPowerSql,isnull(AllowTotal,1) AllowTotal,c.FormKey,QueryName  from  p_systemformidtoidenttab q 
                            inner join p_systemcmptab c  on c.FormKey is not null and c.cmpid=q.id and q.modulename='tab' and q.specname is not null and q.specname<>''
                            where c.FormKey=@key ";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@key", moduleId, DbType.String));
        }
        private AdsOperater GetOtherDbOper(string tablename, out string tbname)
        {
            AdsOperater optab = dbOperator;
            tbname = tablename;
            if (string.IsNullOrEmpty(tablename))
            {
                return dbOperator;
            }
            var tab = tablename.Split('.');
            if (tab.Length == 3)
            {
                string dbname = tab.First().Replace("[", "").Replace("]", "");
                tbname = tablename.Replace(tab.First() + ".", "");
                optab = new DbTemplate(new Regex("Database=+[^;]+;", RegexOptions.IgnoreCase).Replace(dbOperator.ConnectionString, "Database=" + dbname + ";"), ProviderName);
            }
            return optab;
        }

        /// <summary>
        /// 获取基础模块底部字段
        /// </summary>
        public DataTable GetBaesModuleBmpFields(string moduleId, string masterTable)
        {
            try
            {
              
                return GetBaesModuleBmpFieldsPrivate(moduleId, masterTable);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetBaesModuleBmpFieldsPrivate(string moduleId, string masterTable)
        {
            string sql = @"  Select distinct p.modulename,p.Specname,p.FieldName,p.sql,QueryName,alias from (select * from  p_systemformidtoidenttab  where moduleid=@moduleid
        ) p inner join p_systemcmptab c on p.id=c.cmpid and c.FormKey=@moduleid where  ispowersql=0  And  (IsVisible=1 or IsVisible is null)  and Style LIKE '%@p_systemcmptab@%'
        and (modulename in('tab','formkey') or modulename like '%.dbo.[[]mtab[]]%')
        order by modulename desc";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleid", moduleId, DbType.String));
        }

        public DataTable GetBaesModuleDetails(string fromkey, string userid, string username)
        {
            try
            {
             
                return GetBaesModuleDetailsPrivate(fromkey, userid, username);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetBaesModuleDetailsPrivate(string fromkey, string userid, string username)
        {
            // 另一产品的明细配置 (p_systemcmptab/p_formreporttab) 不参与编译, 见 README; ERP 的明细表格为 p_systemDlltabDetail (列按 detailKey 取)
#if GUBUY
            string sql = @"SELECT dtl.TabName,dtlCButtonClick,p_formreporttab.* ,dtlsqljson FROM   p_systemcmptab dtl inner join  p_formreporttab on dtl.formkey=p_formreporttab.FormKey where  dtl.Style LIKE '%@p_formreporttab@%' AND ControlID=@key";
#else
            string sql = @"select *, detailKey fromkey from p_systemDlltabDetail where tabKey=@key and isnull(isVisible,0)=0 order by orderid";
#endif
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@key", fromkey, DbType.String));
        }

        public DataTable GetBaesModuleDetailsByFromkey(string fromkey)
        {
            try
            {
              
                return GetBaesModuleDetailsByFromkeyPrivate(fromkey);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetBaesModuleDetailsByFromkeyPrivate(string fromkey)
        {
            // 同 GetBaesModuleDetailsPrivate: ERP 的明细为 p_systemDlltabDetail; fromkey 为 "','" 连接的 detailKey, 调用方以 formkey 比对小写的 detailKey
#if GUBUY
            string sql = @"SELECT  top 1 dtl.TabName,dtlCButtonClick,p_formreporttab.JsFunOnLoad  ,dtlsqljson FROM   p_systemcmptab dtl inner join  p_formreporttab on dtl.formkey=p_formreporttab.FormKey where  dtl.Style LIKE '%@p_formreporttab@%'  and dtl.FormKey=@key";
#else
            string sql = @"select lower(detailKey) formkey, detailKey fromkey, * from p_systemDlltabDetail where charindex(char(39) + detailKey + char(39), char(39) + @key + char(39)) > 0 and isnull(isVisible,0)=0 order by orderid";
#endif
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@key", fromkey, DbType.String));
        }

        public DataTable GetChartCfg(string fromkey)
        {
            try
            {
                return GetChartCfg1(fromkey);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public DataTable GetStyles(string fromkey)
        {
            try
            {
                return getStyles(fromkey);
            }
            catch (Exception)
            {
                throw;
            }
        }
        private DataTable GetChartCfg1(string fromkey)
        {
            var sql = @"select * from p_chartcfg where styleid in (select top 1 styleid from p_systemcmptab  where formkey=@formkey )";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@formkey", fromkey, DbType.String));
        }
        private DataTable getStyles(string fromkey)
        {
            var sql = "select * from p_chartstyle ";
            return dbOperator.ExecuteDataTable(sql);
        }

        /// <summary>
        /// 获取列
        /// </summary>
        public DataTable GetColumnRows(string moduleId, string userId, string userName, int id = 0)
        {
            try
            {
               
                return GetColumnRowsPrivate(moduleId, userId, userName, id);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetColumnRowsPrivate(string moduleId, string userId, string userName, int id = 0)
        {
            string sql = @"select p.id,p.colname,p.alias,p.width,p.hide,p.ordernum,p.ifsum,p.isforbidden,p.displayformat,p.fontstyle,p.fontsize,p.fontcolor,p.forecolor,p.horizontalalign,p.verticalalign,p.font,p.align,p.textformat,isnull(p.controltype,0) controltype,isnull(p.ColMinWidth,60) ColMinWidth,isnull(p.ShowTotal,1) ShowTotal,isnull(AllowExport,0) AllowExport,isnull(AllowModify,1) AllowModify,isnull(AllowAdd,1) AllowAdd,GroupTitle,MaxLength,OrderBy,IsFilter from  p_systemcolumnsstyletab p where p.userid='" + user.UserID.ToInt32() + "' and modulename=@moduleId and (p.id=0 or p.id=" + id + ") and ISNULL(istoexcel,0)=0 and " +
                        sqlTemp.ForUserDataAccessSql("tablename", "cols", userId, true) +
                       @" select * from
                            --基础模块
                           (Select c.column_name colname,case when is_ntext=1 then 400 else max(c.character_maximum_length)*1.5 end  width,(CASE WHEN IsNull(is_nullable,0)=0 THEN 1 END) hide,c.ordinal_position ordernum,0 ifsum,0 isforbidden,''  displayformat,'' fontstyle,9 fontsize,5 fontcolor,6 forecolor,1 horizontalalign,2 verticalalign,'' font,1 align,7  textformat,0 controltype, alias,IsFilter
                            from  information_schema.columns c
                            inner join  information_schema.tables t on c.table_name=t.table_name and t.TABLE_TYPE='BASE TABLE' 
                            left join p_systemcolumnstyletab s on c.column_name=s.colname and s.modulename=@moduleId
                             where c.table_name=@masterTable  and s.colname is null  group by c.column_name,is_ntext,is_nullable,ordinal_position,alias,IsFilter	--详细			union all
                            )  p order by p.ordernum";


            return dbOperator.ExecuteDataTable(sql,
                                               dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                                               dbOperator.GetParameter("@masterTable", GetModuleTableName(moduleId), DbType.String));
        }
        public DataTable GetColumnNames(string moduleId)
        {
            try
            {
          
                return GetColumnNamesPrivate(moduleId);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetColumnNamesPrivate(string moduleId)
        {
            var sqlText = "select colname,isnull(alias,'') alias,masterField,detialDataField,masterFieldValueFrom,isnull(JSControl,'') JSControl,isnull(DataControl,'') DataControl,specName,id from  p_systemcolumnsstyletab where " +
                    sqlTemp.ForUserDataAccessSql("tablename", "cols", user.UserID, true) + " and modulename=@moduleId ";
            return dbOperator.ExecuteDataTable(sqlText, dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
        }

        /// <summary>
        /// 模块的主表 (v_systemdlltab.TableName)
        /// </summary>
        private string GetModuleTableName(string moduleId)
        {
            return dbOperator.ExecuteScalar("select TableName from dbo.v_systemdlltab where DllCoid=@dllcoid", dbOperator.GetParameter("@dllcoid", moduleId, DbType.String))?.ToString() ?? "";
        }

        /// <summary>
        /// 获取前置列
        /// </summary>
        public DataTable GetCardColumnRows(string moduleId, string userId, string userName)
        {
            try
            {
              
                return GetCardColumnRowsPrivate(moduleId, userId, userName);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetCardColumnRowsPrivate(string moduleId, string userId, string userName)
        {
            string sql = @"select p.name as Name,p.id,p.colname,case col.sort when 0 then p.alias else col.alias end as alias,p.cardcss,p.ordernum,p.cardcssvalue,0 isforbidden,isnull(p.AllowModify,1) AllowModify,isnull(p.AllowAdd,1) AllowAdd from
                (select t.*,c.* from p_systemcolumnsstyletab t
                left join p_systemcardtab c
                on t.name=c.name where t.ModuleName=@moduleId) p
                left join
                (select colname,min(sort) sort,min(alias) alias from  p_systemcolumnsstyletab where " +
                    sqlTemp.ForUserDataAccessSql("tablename", "cols", userId, true) +
                    @" and modulename=@moduleId group by colname) col
                    on p.colname=col.colname
                where isnull(col.colname,'')<>''
                order by p.cardcss desc,p.ordernum";
            var currentTable = dbOperator.ExecuteDataTable(sql,
                                               dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            if (currentTable != null && currentTable.Rows.Count > 0) return currentTable;

            sql = @" select col.*,c.*,name from
                        (select column_name colname,alias alias,0 isforbidden,is_nullable from information_schema.columns  where table_name=@masterTable) col
                        inner join p_systemcardtab c
                        on col.isforbidden=c.isforbidden
                         order by ordernum;";
            return dbOperator.ExecuteDataTable(sql,
                                               dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                                               dbOperator.GetParameter("@masterTable", GetModuleTableName(moduleId), DbType.String));
        }

        /// <summary>
        /// 获取手机端业务员工列表
        /// </summary>
        public DataTable GetMobileColumns(string i_menuid)
        {
            try
            {
             
                return GetMobileColumnsPrivate(i_menuid);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetMobileColumnsPrivate(string i_menuid)
        {
            var sql = @" select colname,alias from p_systemmobilestyletab where ModuleName=@moduleId ";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", i_menuid, DbType.String));
        }
        /// <summary>
        /// 获取列
        /// </summary>
        public DataTable GetBaseDetailColumnRows(string fromkey, string userId, string userName, int id = 0)
        {
            try
            {
             
#if GUBUY
                return GetBaseDetailColumnRowsPrivate(fromkey, userId, userName, id);
#else
                return GetDetailGridColumns(fromkey, userId, userName, id);
#endif
            }
            catch (Exception)
            {

                throw;
            }

        }
        private DataTable GetBaseDetailColumnRowsPrivate(string fromkey, string userId, string userName, int id = 0)
        {
            string sql = @"select p.rownum,p.name,p.colname,p.width,p.hide,p.ordernum,p.ifsum,p.isforbidden,p.displayformat,p.dataindex,p.fontstyle,p.fontsize,p.fontcolor,p.forecolor,p.horizontalalign,p.verticalalign,p.align,p.textformat,controltype,p.ColMinWidth,p.alias,AllowAdd,AllowModify,AllowExport,AllowTotal,GroupTitle,BelongToGrid,DefaultValue,OrderBy,IsFilter,sql from (Select 1 rownum, 1 type,c.name,c.name colname,c.width,0 hide,0 ordernum,0 ifsum,0 isforbidden,''  displayformat,c.name dataindex,'' fontstyle,9 fontsize,5 fontcolor,6 forecolor,1 horizontalalign,2 verticalalign,1 align,3  textformat,isnull(0,0) controltype,  isnull(0,60) ColMinWidth,name alias,AllowAdd,AllowModify,1 AllowExport,0 AllowTotal,GroupTitle,0 BelongToGrid,'' DefaultValue,OrderBy,IsFilter,sql
                    from  p_formcolumnattributetab c where userId=@userId and furmkey=@code
                UNION ALL
                           Select 1 rownum,1 type,q.name,q.colname,120 width,0 hide,0 ordernum,0 ifsum,0 isforbidden,''  displayformat,q.name dataindex,'' fontstyle,9 fontsize,5 fontcolor,6 forecolor,1 horizontalalign,2 verticalalign,1 align,3  textformat,isnull(ControlType,0) controltype, isnull(ColMinWidth,60) ColMinWidth,alias,AllowAdd,AllowModify,1 AllowExport,0 AllowTotal,GroupTitle,0 BelongToGrid,DefaultValue,OrderBy,IsFilter,null sql from p_systemcolumnsstyletab q where userid=@userId and modulename=@code and ISNULL(istoexcel,0)=0  
                UNION ALL
                select 2,1 type,case when is_nullable=1 then 1 else 0 end hide,0,c.ordinal_position ordernum,0,0,'',column_name as dataindex,'',9,5,6,1,2,1,7,0,60,alias name,alias,1,1,1,0,'',0,'','',case when data_type='datetime' then 0 else null end sql from information_schema.columns c where table_name=@mastertable and c.COLUMN_NAME not in (select  Id as fieldname from p_systemformidtoidenttab where modulename='tab' and moduleid=@code)
            ) p 
            order by p.type,p.rownum,p.ordernum,p.name";
            return dbOperator.ExecuteDataTable(sql,
                                               dbOperator.GetParameter("@userId", userId, DbType.String),
                                               dbOperator.GetParameter("@userName", userName, DbType.String),
                                               dbOperator.GetParameter("@code", fromkey, DbType.String),
                                               dbOperator.GetParameter("@mastertable", dbOperator.ExecuteScalar("select top 1 TabName from p_systemcmptab where Style LIKE '%@p_formreporttab@%' and FormKey=@key", dbOperator.GetParameter("@key", fromkey, DbType.String))?.ToString() ?? "", DbType.String));
        }
        public DataTable GetFieldColumnRows(string moduleCode, string fieldId, string userId, string userName, int id = 0)
        {
            try
            {
               
                return GetFieldColumnRowsPrivate(moduleCode, fieldId, userId, userName, id);
            }
            catch (Exception)
            {

                throw;
            }
        }
        private DataTable GetFieldColumnRowsPrivate(string moduleCode, string fieldId, string userId, string userName, int id = 0)
        {
            string mySql = @" select colname,alias from p_systemcolumnsstyletab where modulename=@code
                                and colname=
                                (select fieldname from p_systemformidtoidenttab where moduleid=@code and id=@fieldId) ";
            return dbOperator.ExecuteDataTable(mySql,
                                        dbOperator.GetParameter("@code", moduleCode, DbType.String),
                                        dbOperator.GetParameter("@fieldId", fieldId, DbType.String));
        }
    }
}
