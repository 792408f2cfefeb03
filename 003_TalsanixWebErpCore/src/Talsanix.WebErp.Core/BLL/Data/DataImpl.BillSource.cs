/*
 * Reads bill, approval-flow, product-field and bill-source settings from configuration tables
 * through dbOperator and hands them back as DataTables, hashtables, strings or numbers. Most
 * methods build one SQL statement, sometimes choosing between the base-module tables
 * (p_systemdlltab…) and the bill tables (p_systembill…) by a flag, and then add a filter for
 * whichever optional argument was supplied. Caller lists separated by commas or semicolons become
 * parameterised IN lists through BuildCsvInClause, which adds its parameters to the same list
 * later passed to ExecuteDataTable. Other lists are matched with charindex against a parameter
 * wrapped in the delimiter. Several lookups fall back to default SQL or default rows when the
 * stored value is empty.
 */
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 数据字段控制器 
    /// </summary>
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// The query yields 1 when p_systemdlltab has a row whose dllcoid equals moduleId, or
        /// nothing when no row exists. StructUtil.ToBoolean turns that scalar into the answer.
        /// </summary>
        private bool CheckBaseModule(string moduleId)
        {
            return StructUtil.ToBoolean(dbOperator.ExecuteScalar(@"select 1 from p_systemdlltab where dllcoid=@dllcoid", dbOperator.GetParameter("@dllcoid", moduleId)));
        }

        /// <summary>
        /// Returns the module's configured TreeClickSchemeSql text. When none is stored, it returns
        /// a default query over p_productsyssetGrouptab whose '{0}' placeholder is left for the
        /// caller to fill with string.Format.
        /// </summary>
        private string GetTreeClickSchemeSql(string moduleCode)
        {
            String sql = "select TreeClickSchemeSql from p_systemdlltab where DllCoid=@menuCode";
            // "?? """ covers the no-row case, where ExecuteScalar gives null. A NULL column gives
            // DBNull, whose ToString is empty, so both cases reach the fallback below.
            String lookUpSql = (((dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@MenuCode", moduleCode, DbType.String)))) ?? "").ToString();
            if (string.IsNullOrEmpty(lookUpSql))
            {
                lookUpSql = @"select id groupid,ItemName from p_productsyssetGrouptab where speciesno = '{0}'";
            }
            return lookUpSql;
        }

        /// <summary>
        /// Returns the field's own DataSourceSql. If that is empty, it returns SQL listing the
        /// field's options from p_productsyslisttab, aliased to id/sysnamelist/bak.
        /// </summary>
        private string GetProductFieldDataSourceSql(int id)
        {
            String sql = "select DataSourceSql from p_productsyssettab where id=@id";
            String lookUpSql = (((dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@id", id, DbType.Int32)))) ?? "").ToString();
            if (string.IsNullOrEmpty(lookUpSql))
            {
                // id is an int, so formatting it into the text only ever inserts digits. For
                // example, id 12 gives "where mid = '12'".
                lookUpSql = string.Format("select b.midno as id,b.sysnamelist as sysnamelist,b.bak as bak from p_productsyssettab a join p_productsyslisttab b on a.id = b.mid where mid = '{0}'", id);
            }
            return lookUpSql;
        }

        /// <summary>
        /// Returns the field's RelevanceValue, or an empty string when the row or the value is
        /// missing.
        /// </summary>
        private string GetProductFieldRelevanceValue(int id)
        {
            String sql = "select RelevanceValue from p_productsyssettab where id=@id";
            return (((dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@id", id, DbType.Int32)))) ?? "").ToString();
        }

        /// <summary>
        /// [Optional] gives fieldId the default 0 when it is omitted. Any fieldId above 0 selects
        /// that single field by id and ignores groupId. Otherwise the method returns the enabled
        /// fields of the group (ban null or 0), in orderid order.
        /// </summary>
        private DataTable GetProductFieldList(int groupId, [Optional] int fieldId)
        {
            string sqlfilter = "";
            var dbParameters = new List<DbParameter>();
            if (fieldId > 0)
            {
                sqlfilter = " and id=@fieldId";
                dbParameters.Add(dbOperator.GetParameter("@fieldId", fieldId, DbType.Int32));
            }
            else
            {
                // This filter carries its own ORDER BY, so it must stay the last text appended,
                // which is why it sits at the end of the WHERE through {0}.
                sqlfilter = " and groupid = @groupId and isnull(ban,0) = 0  order by orderid";
                dbParameters.Add(dbOperator.GetParameter("@groupId", groupId, DbType.Int32));
            }
            // The CASE translates the stored item code into a FieldType number, for example item 3
            // → 13 and item 9 → 4; codes that are not listed, and item 2, become 0. When
            // DataSourceSql is empty, FieldSQL is a query returning one row with id 0 and an empty
            // sysnamelist, so every field has a runnable lookup.
            string sql = string.Format(@"select id,dbname FieldName,sysname FieldCaption,
                        case when item=2 then 0 
                        when item=1 then 1
                        when item=3 then 13
                        when item=4 then 9
                        when item=5 then 20 
                        when item=7 then 17 
                        when item=9 then 4 
                        when item=11 then 15 
                        when item=12 then 16 
                        else 0 end  FieldType, 
                    isnull(defaultName,defaultid) defaultvalue,5 FieldDataType,
                    'id' valuemember,'sysnamelist' displaymember,case when isnull(DataSourceSql,'')='' then 'select 0 id,'''' sysnamelist' else DataSourceSql end FieldSQL,
                    RelevanceField UnionField,RelevanceValue UnionSQL,DataFormat dataformat,ProhibitEdited Edit,
                    isnull(musttig,0) nullable from p_productsyssettab 
                    where 1=1 {0}", sqlfilter);
            return dbOperator.ExecuteDataTable(sql, dbParameters.ToArray());
        }

        /// <summary>
        /// The first SELECT gives one row per named field in the group, with fxname equal to its
        /// dbname and orderid 0. The union inside adds rows for the composite targets
        /// productdescrip, spec, model and grade, taken from fields flagged for each, with that
        /// target's connector columns and sort column. It also adds appellation from the field
        /// whose orderid is 1.
        /// </summary>
        private DataTable GetProductFieldFormulaList(int groupId)
        {
            string sql = @"
            select dbname fieldname ,dbname fxname ,fxtypedb valueType,'' preconstr,''endconstr,'' constr,0 orderid from p_productsyssettab  where groupid=@groupId and isnull(dbname,'')<>''
            union all
            select * from (
                    select dbname fieldname, 'productdescrip' fxname ,FxTypeZhsx valueType,ConnectorStrZhsx preconstr,EndConnectorStrZhsx endconstr,ConnectorStr constr,ProDeSort orderid from p_productsyssettab  where groupid=@groupId and ZhSxdbName=1
                    union all
                    select dbname fieldname, 'spec' fxname ,FxTypeGg ,ConnectorStrGg ,EndConnectorStrGg ,ConnectorStr ,SpecSort  from p_productsyssettab  where groupid=@groupId and SpecDbName=1
                    union all
                    select dbname fieldname,'model' fxname,FxTypeXh,ConnectorStrXh,EndConnectorStrXh,ConnectorStr,ModelSort from p_productsyssettab  where groupid=@groupId and ModelDbName=1
                    union all
                    select dbname fieldname,'grade' fxname,FxTypeCz,ConnectorStrCz,EndConnectorStrCz,ConnectorStr,GradeSort from p_productsyssettab  where groupid=@groupId and CzdbName=1
                    union all
                    select dbname fieldname,'appellation' fxname,FxTypeCz,'','','',0 from p_productsyssettab  where groupid=@groupId and orderid=1
            ) a where fxname not in (select dbname from p_productsyssettab  where groupid=@groupId and isnull(dbname,'')<>'') order by orderid";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@groupId", groupId, DbType.Int32));
        }

        /// <summary>
        /// Returns the user's saved report projects (ProjectMode 1) for the module.
        /// </summary>
        public DataTable GetReportProjectList(string menuId, string userid)
        {
            string sql;
            DataTable datatable;
            try
            {
                sql = @"select projectname,searchvalue from P_SystemReportProjectTab pro
                                  where pro.ProjectMode=1 and pro.operatorId=@userid and pro.moduleid=@moduleId";
                datatable = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@userid", userid, DbType.String),
                    dbOperator.GetParameter("@moduleId", menuId));
            }
            catch
            {
                // Any query error yields a DataTable with no columns, so callers cannot assume
                // projectname or searchvalue exist.
                datatable = new DataTable();
            }
            return datatable;
        }

        /// <summary>
        /// Starts from an empty hashtable and leaves it empty when the current bill type and step
        /// have no row. Otherwise it holds the current step's nextStepSelect/nextOperSelect columns
        /// plus one entry per next step. Those entries are keyed by the stepcode value as read from
        /// the row and hold its multiAudit flag.
        /// </summary>
        public Hashtable GetNextStepSelectInfo(string moduleId, BillStateEn stateEn)
        {
            Hashtable hashtable = new Hashtable();
            // Only the table name ({3}), chosen by IsBaseModule, is placed into the text. Module,
            // bill type and step go in as parameters.
            string sql = string.Format(@"select nextStepSelect, --步骤选择标记
                    nextOperSelect--人员选择标记
                    from {3}
                    where typecode=@moduleId--当前模块编号
	                    and billtype=@billType --当前审批数据的billtype
	                    and stepcode =@stepCode --当前审批数据的stepcode
                        "
                , moduleId, stateEn.BillType, stateEn.StepCode, IsBaseModule(moduleId) ? "p_systemdlltabflowtypestep" : "p_systembillflowtypestep"
                );
            DataTable dataTable = dbOperator.ExecuteDataTable(sql,
                dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                dbOperator.GetParameter("@billType", stateEn.BillType, DbType.Int32),
                dbOperator.GetParameter("@stepCode", stateEn.StepCode, DbType.Int32)
                );
            if (dataTable.Rows.Count > 0)
            {
                hashtable = DataTableUtil.ToHashTable(dataTable.Rows[0], false, true, false);
                //获取下一节点多人审核信息
                sql = string.Format(@"select 
                    stepcode,
                    multiAudit --多人审核标记
                    from {3}
                    where typecode=@moduleId--当前模块编号
	                    and billtype=@billType --当前审批数据的billtype
	                    and charindex(','+cast(stepcode as varchar)+',',@nextStepCodes)>0 --当前审批数据的stepcode
                        "
                , moduleId, stateEn.BillType, stateEn.NextStepCode.Trim(',').Replace(",", "','"), IsBaseModule(moduleId) ? "p_systemdlltabflowtypestep" : "p_systembillflowtypestep"
                );
                dataTable = dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                    dbOperator.GetParameter("@billType", stateEn.BillType, DbType.Int32),
                    dbOperator.GetParameter("@nextStepCodes", "," + stateEn.NextStepCode.Trim(',') + ",", DbType.String)
                );
                foreach (DataRow row in dataTable.Rows)
                {
                    // Later rows with the same stepcode overwrite earlier ones.
                    hashtable[row["stepcode"]] = row["multiAudit"];
                }
            }
            return hashtable;
        }

        /// <summary>
        /// The step list is semicolon-delimited. For example, "2;4;" becomes ";2;4;", and charindex
        /// finds ";4;" for step 4. The table is the flow table (not the flow-type-step table),
        /// chosen by IsBaseModule.
        /// </summary>
        public DataTable GetNextSelectStepList(string typeCode, string nextSelectStepCode)
        {
            string sql = string.Format(@"select stepcode,stepname 
                    from {2}
                    where typecode=@typeCode
	                    and charindex(';'+cast(stepcode as varchar)+';',@nextSelectStepCode)>0", typeCode, nextSelectStepCode, IsBaseModule(typeCode) ? "p_systemdlltabflow" : "P_systembillflow");
            return dbOperator.ExecuteDataTable(sql,
                dbOperator.GetParameter("@typeCode", typeCode, DbType.String),
                dbOperator.GetParameter("@nextSelectStepCode", ";" + nextSelectStepCode.Trim(';') + ";", DbType.String)
                );
        }

        public DataTable GetNextSelectStepOperList(string nextSelectStepOper)
        {
            // Splitting on ';', joining the pieces with ',' and splitting on ',' lets both
            // characters act as separators. For example, "ann,bob;bob" yields ann, bob, bob.
            var opers = ListUtil.SJoin(nextSelectStepOper.Split(';'), ",").Split(',');
            List<string> distinctOpers = new List<string>();
            // Empty pieces are dropped and duplicates are kept once, in first-seen order.
            foreach(var oper in opers)
            {
                if(!string.IsNullOrEmpty(oper))
                {
                    if (distinctOpers.IndexOf(oper) < 0)
                    {
                        distinctOpers.Add(oper);
                    }
                }
            }
            var dbParameters = new List<DbParameter>();
            var clause = BuildCsvInClause(ListUtil.SJoin(distinctOpers, ","), "oper", dbParameters);
            // No usable names means an empty DataTable with no columns, and no query is run.
            if (string.IsNullOrEmpty(clause))
            {
                return new DataTable();
            }
            // Operators are matched by EmployeeName, not by id. Only employees with sign 0/null
            // and UseFlag 1 are returned.
            string sql = string.Format(@"select employeeid userid, EmployeeName username from P_EmployeeTab where EmployeeName in ({0}) and  isnull(sign,0)=0 and UseFlag=1", clause);
            return dbOperator.ExecuteDataTable(sql, dbParameters.ToArray());
        }

        /// <summary>
        /// Returns the bill type's master/detail tables, SQL, print, copy, import/export and
        /// workflow settings, joined with the menu entry and table column prefixes.
        /// </summary>
        private DataTable GetBillConfig(string moduleCode, string menuId)
        {
            string filter = " bill.typecode=m.UrlParams and m.MenuId=@MenuId";
            // Without a menu id, the menu join matches on typecode alone. A bill reachable from
            // several menu entries can then produce one row per entry.
            if (string.IsNullOrEmpty(menuId) || menuId == "0")
            {
                //从他处暂存模块传来，菜单ID是为空
                filter = " bill.typecode=m.UrlParams";
            }
            // Looks in sys.columns for a bmpsourcetype column on p_systembilltype. When it is
            // absent, an empty literal is selected instead, so the result always has a
            // bmpSourceType column.
            string bmpsourcetypeColname = (((dbOperator.ExecuteScalar(@"select top 1 name from sys.columns 
                where object_id=object_id('p_systembilltype') 
                and lower(name)='bmpsourcetype'", true))) ?? "").ToString();
            string bmpsourcetypeSql = string.IsNullOrEmpty(bmpsourcetypeColname) ? "'' bmpSourceType" : string.Format("bill.{0} bmpSourceType", bmpsourcetypeColname);
            String sql = @"select formkey fromkey,ISNULL(m.MenuCaption,typename) menuname,typeCode MenuCode,a.column_prefix MenuPrefix,b.column_prefix detailprefix,MasterTable,MasterSql,bill.tasksql,bill.countSql,
                        DetailTable,DetailSQL,billHeight TopHeight,modifyCond UpdateCond,billModuleFile PrintFile,billPrintType PrintType,billPrintSQL PrintSQL,billPrintSQL1 PrintSQL2,billPrintSQL2 PrintSQL3,
                        dirId,bmpSpec FileSpeciesNo,bill.bmpType ftype,isnull(redbill,0) redbill,m.billFlag,canCopy addCopy,OverBackCond,OverBackSql,OverBackKey, PrintCond,applyComfirm ComfirmFlag,BackSelected,m.BillSourceIds,
                        canImport ImportFlag,canExport  ExportFlag,'' ExportCond,bill.newver,bill.newWFVer,billSeq,bhasdetail EmptyDetailFlag,addEmptyRow ,case when isnull(m.dllfilename1,'')='' then m.DllFileName else m.dllfilename1 end dllfilename,
                        isnull(bill.bs_adddllname,'') adddllname,bill.attatchModifyCond,isnull(bill.MuitlAuditFlag,0) muitlAudit,bill.attatchInfoWidth attInfow,bill.rowHeight,'' desp,bill.attcField1,bill.attcField2,bill.attcField3,bill.PopupUnionCode," + bmpsourcetypeSql + @"
                        from p_systembilltype bill
                        left join p_formmenuconfigtab m on " + filter + @"
                        left join (select table_name,column_prefix from p_systemtables group by table_name, column_prefix) a on bill.masterTable=a.table_name
                        left join (select table_name,column_prefix from p_systemtables group by table_name, column_prefix) b on bill.detailTable=b.table_name
                        where bill.typecode=@menuCode or CONVERT(varchar(50), bill.formkey)=@menuCode";

            // menuId is converted to an int and back to text, so for example "12" is sent as "12".
            // The parameter is supplied even when the filter above does not use it. The WHERE
            // accepts moduleCode as either the typecode or the form key text.
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@MenuId", StructUtil.ToInt32(menuId) + "", DbType.String),
                        dbOperator.GetParameter("@MenuCode", moduleCode, DbType.String));
        }

        /// <summary>
        /// Grid columns of a bill source, overridden by the user's saved layout in
        /// P_systemGridConfigTab, matched by prefix + sourcekey and field name. A user row with
        /// isvisible 1 gives 1-1=0 and is shown; isvisible 0 hides the column. Without a user row,
        /// a.isVisible null/0 shows it. The caption falls back from username to sysname to
        /// FieldName, and the order uses the user's orderid before the default.
        /// </summary>
        public DataTable GetBillSourceGridFields(string sourceId, string userId)
        {
            String sql = @"SELECT a.id,a.FieldName,isnull(ISNULL(a.username,a.sysname),a.FieldName) FieldCaption,isnull(gcfg.fieldwidth, a.width) width,a.dataformat,a.dataAlignment textalign,a.labelAlign,a.isSum [sum],'' sumCond FROM p_systembillsourcegrid a 
                left join P_systemGridConfigTab gcfg on  @gridPrefix+convert(varchar(100), a.sourcekey)=gcfg.formkey and a.fieldName=gcfg.fieldname and gcfg.operatorid=@userId
                WHERE sourceid = @sourceId and isnull(1-gcfg.isvisible, isnull(a.isVisible,0))=0 order by isnull(gcfg.orderid,a.orderid) asc";

            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@sourceId", sourceId, DbType.String)
                , dbOperator.GetParameter("@userId", userId, DbType.String)
                , dbOperator.GetParameter("@gridPrefix", CusGridColumnPrefix.BillSourceGridView, DbType.String));
        }

        /// <summary>
        /// Same visibility, width and order rules as the source grid, for the detail grid. The
        /// user's saved caption also takes precedence over the default caption, and a separate grid
        /// prefix keeps the two layouts apart.
        /// </summary>
        public DataTable GetBillSourceDetailFields(string sourceId, string userId)
        {
            String sql = @"SELECT a.id,a.FieldName,isnull(CONVERT(varchar(200),gcfg.userName),isnull(ISNULL(a.username,a.sysname),a.FieldName)) FieldCaption,isnull(gcfg.fieldwidth, width)width,a.dataformat,isSum [sum],'' sumCond 
                FROM p_systembillsourcedetail a 
                left join P_systemGridConfigTab gcfg on  @gridPrefix+convert(varchar(100),a.sourcekey)=gcfg.formkey and a.fieldName=gcfg.fieldname and gcfg.operatorid=@userId
                WHERE a.sourceid = @sourceId and isnull(1-gcfg.isVisible, isnull(a.isVisible,0))=0 order by isnull(gcfg.orderid,a.orderid) asc";

            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@sourceId", sourceId, DbType.String)
                , dbOperator.GetParameter("@userId", userId, DbType.String)
                , dbOperator.GetParameter("@gridPrefix", CusGridColumnPrefix.BillSourceDetailGridView, DbType.String));
        }

        public DataTable GetBillDetailFields(string moduleCode, string userId, string username, int id)
        {
            string detFieldFormat;
            DataTable datatable;
            // Disabled depends on the client. For IsWindowsDirver, a field is disabled when its
            // own isvisible is 1 or when the user's layout hides it (isvisible 0 → 1). Otherwise
            // it is disabled unless ShowMobile is set.
            detFieldFormat = string.Format(@"select a.id,a.FieldName,isnull(CONVERT(varchar(200),gcfg.userName), isnull(ISNULL(a.username,a.sysname),a.FieldName)) FieldCaption ,{0} Disabled,fieldTypeId FieldType ,isnull(gcfg.fieldWidth,width)width,
                                        nullable,edited Edit,isSum [sum],sumCond,lookupSql fieldsql,lookupKeyField  valuemember,lookupResult displaymember,calcExpr CalcExpress,calcOrder CalcOrderId,addmoduleid,isnull(a.dataAlign,a.dataAlignment) textalign,labelAlign,
                                        unionValue UnionSQL,unionFields UnionField,dataformat, defaultvalue,2 FieldDataType,a.bandTitle,a.bandFields BandField,a.doNotSpelling,a.resultFields
                                        FROM P_SYSTEMBILLDETAIL A 
                                        left join p_systembilltype bill on  a.typecode=bill.typecode
                                        left join P_systemGridConfigTab gcfg on  @gridPrefix+convert(varchar(100),bill.formkey)=gcfg.formkey and a.fieldName=gcfg.fieldname and gcfg.operatorid=@userId
            ", IsWindowsDirver ? "case when isnull(a.isvisible, 0) = 1 then 1 else isnull(1-gcfg.isvisible, 0) end" : "case when isnull(ShowMobile,0)=0 then 1 else 0 end");

            // With a module code, all detail fields of that bill are listed. A field with a
            // PRIVILEGEVIEW list is kept only if some privilege row for the module has a
            // PRIVTYPEID in that list and the username in USERLIST. For example, PRIVILEGEVIEW
            // "3,7" matches PRIVTYPEID 7 because "7," occurs in "3,7,".
            if (!string.IsNullOrEmpty(moduleCode))
            {
                detFieldFormat = string.Format(@"{0} WHERE a.TYPECODE =@menuCode 
                                        AND (isnull(PRIVILEGEVIEW,'')='' OR EXISTS  (
		                                        SELECT TOP 1 USERLIST  FROM P_SYSTEMPRIVILEGE  WHERE CHARINDEX(CAST(PRIVTYPEID AS VARCHAR(5)) + ',',  A.PRIVILEGEVIEW + ',') > 0
                                        AND MODID = @menuCode 
		                                        AND CHARINDEX(@username + ',', USERLIST + ',') > 0
	                                        )
                                        )  order by isnull(gcfg.orderId,a.orderId),a.id", detFieldFormat);
            }
            else if (id > 0)
            {
                // Without a module code but with an id, exactly that field is selected, with no
                // privilege check. The empty @menuCode is passed but not referenced.
                detFieldFormat = string.Format(@"{0} where a.id=@id ", detFieldFormat);
                datatable = dbOperator.ExecuteDataTable(detFieldFormat,
                dbOperator.GetParameter("@menuCode", "", DbType.String),
                dbOperator.GetParameter("@username", username, DbType.String),
                dbOperator.GetParameter("@gridPrefix", CusGridColumnPrefix.BillDetailGridView, DbType.String),
                dbOperator.GetParameter("@userId", userId, DbType.String),
                dbOperator.GetParameter("@id", id, DbType.Int32));
                return datatable;
            }
            // Reached with a module code, or with neither a module code nor an id. In the second
            // case the statement has no WHERE, so every bill's detail fields are returned.
            if (string.IsNullOrEmpty(moduleCode))
            {
                datatable = dbOperator.ExecuteDataTable(detFieldFormat,
                dbOperator.GetParameter("@menuCode", "", DbType.String),
                dbOperator.GetParameter("@username", username, DbType.String),
                dbOperator.GetParameter("@gridPrefix", CusGridColumnPrefix.BillDetailGridView, DbType.String),
                dbOperator.GetParameter("@userId", userId, DbType.String));
            }
            else
            {
                datatable = dbOperator.ExecuteDataTable(detFieldFormat,
                        dbOperator.GetParameter("@menuCode", moduleCode, DbType.String),
                        dbOperator.GetParameter("@username", username, DbType.String),
                        dbOperator.GetParameter("@gridPrefix", CusGridColumnPrefix.BillDetailGridView, DbType.String),
                        dbOperator.GetParameter("@userId", userId, DbType.String));
            }
            return datatable;
        }

        /// <summary>
        /// Lists the visible bill sources of a module in orderid order. An empty sourceType or "-1"
        /// means all types.
        /// </summary>
        public DataTable GetBillSourceList(string moduleCode, [Optional] string id, [Optional] string sourceType)
        {
            string sourceFilter = string.Empty;
            // Both IN lists add their parameters to this one list, each with its own name prefix,
            // so the final call receives all of them together.
            var dbParameters = new List<DbParameter>() { dbOperator.GetParameter("@typeCode", moduleCode, DbType.String) };
            if (!string.IsNullOrEmpty(sourceType) && sourceType != "-1")
            {
                string sqlOfIn = BuildCsvInClause(sourceType, "sourceType", dbParameters);
                if (!string.IsNullOrEmpty(sqlOfIn))
                {
                    sourceFilter = string.Format("and sourceType in({0}) ", sqlOfIn);
                }
            }
            // Leading or trailing commas are removed first. For example, ",5,8," becomes "5,8".
            id = (id ?? "").Trim(',');
            if (!string.IsNullOrEmpty(id))
            {
                string sqlOfIn = BuildCsvInClause(id, "sourceId", dbParameters);
                if (!string.IsNullOrEmpty(sqlOfIn))
                {
                    sourceFilter = string.Format("{0} and id in ({1}) ", sourceFilter, sqlOfIn);
                }
            }
            string sql = string.Format(@"select username,id,sourcetype,sourcekeyfield,sourceresult,formkey fromkey,sourcesql,detailsql,detailenablecond,detailenablemsg 
                        from p_systembillsource where typecode=@typeCode {0} and isnull(isvisible,0)=0 order by orderid"
             , sourceFilter);
            return dbOperator.ExecuteDataTable(sql, dbParameters.ToArray());
        }

        /// <summary>
        /// Returns id and caption of the module's visible sources for showing as buttons. Here
        /// sourceType "-1" is passed on as a value rather than meaning all types.
        /// </summary>
        public DataTable GetBillSourceButtons(string moduleCode, string ids, [Optional] string sourceType,[Optional] string loginName)
        {
            ids = (ids ?? "").Trim(',');
            var dbParameters = new List<DbParameter>() { dbOperator.GetParameter("@typeCode", moduleCode, DbType.String)
            , dbOperator.GetParameter("@loginname", loginName ?? "", DbType.String)
            };
            string sourceTypeInClause = BuildCsvInClause(sourceType, "sourceType", dbParameters);
            if(string.IsNullOrEmpty(sourceTypeInClause))
            {
                // No source type, or none usable, limits the buttons to types 0 and 1.
                sourceTypeInClause= "0,1";
            }
            string sourceFilter = "";
            if (!string.IsNullOrEmpty(ids))
            {
                string sqlOfIn = BuildCsvInClause(ids, "sourceId", dbParameters);
                if (!string.IsNullOrEmpty(sqlOfIn))
                {
                    sourceFilter = string.Format(" and id in ({0})", sqlOfIn);
                }
            }
            // An empty login name skips the viewoper check. Otherwise a source shows when viewoper
            // is empty or lists the login as a whole item: ",bob," is found in ",ann,bob,".
            string sql = string.Format(@"select id,username from p_systembillsource where typecode=@typeCode and (isvisible is null or isvisible=0) and sourceType in({0}) {1}
                            and (@loginname='' or isnull(viewoper,'')='' or charindex(','+@loginname+',',','+isnull(viewoper,'')+',')>0)"
                 , sourceTypeInClause, sourceFilter);
            DataTable datatable = dbOperator.ExecuteDataTable(sql, dbParameters.ToArray());
            return datatable;
        }

        /// <summary>
        /// Picks the first template with ban=1 for the module, by orderid.
        /// </summary>
        private int GetDefaultPrintTemplateId(string moduleId)
        {
            String sql = "select top 1 id  from P_pubrpsettab  where tab=@menuCode and ban=1 order by orderid";
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@menuCode", moduleId, DbType.String)));
        }

        /// <summary>
        /// [Optional] makes isBase false when omitted, which counts rows in the bill flow table.
        /// </summary>
        public int GetFlowStepCount(string moduleId, [Optional] bool isBase)
        {
            String sql = string.Format(@"select count(1)  from  {0} where 1=1 and typeCode=@typeCode", isBase ? "p_systemdlltabflow" : "P_systembillflow");
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@typeCode", moduleId, DbType.String)));
        }

        /// <summary>
        /// Filters by id first, then by stepCode within the module, and otherwise returns all steps
        /// of the module. The id branch ignores moduleId.
        /// </summary>
        public DataTable GetFlowStepList(string moduleId, [Optional] int id, [Optional] bool isBase, [Optional] string stepCode)
        {
            string sql = string.Format(@"select id,stepcode,stepgroup,stepname,stepsql {0} from  {1} where 1=1"
                    , @",requiredFields,requiredDetailFields,typecode,stepaction,backaction,billmodifyfields,detailmodifyfields,beforeevent,afterevent,stepapplytext,stepbacktext,
	        stepapplycontent,stepbackcontent,pstepcode,stepclosetext,stepclosecontent,stepclosetip,islocked,auditContent,disjcp"
                    , isBase ? "p_systemdlltabflow" : "P_systembillflow");
            if (id > 0)
            {
                sql = string.Format("{0} and id=@id", sql);
                return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            else if (!string.IsNullOrEmpty(stepCode))
            {
                sql = string.Format("{0} and stepCode = @stepCode and typeCode = @moduleId ", sql);
                return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@stepCode", stepCode, DbType.String)
               , dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            }
            else
            {
                sql = string.Format("{0} and typeCode = @moduleId ", sql);
                return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            }
        }

        /// <summary>
        /// Builds rows for a progress display. It lists steps from atStep onward for the bill type
        /// in descending order, with blank placeholder columns, and sta 2 marks the row whose
        /// stepcode equals atStep. A null billType is sent as 0.
        /// </summary>
        public DataTable GetFlowTypeStepList(string moduleId, int atStep, int? billType, [Optional] bool isBase)
        {
            string sql = string.Format(@"select '' sh,'' operdirection,stepname,'未开始' opeadvice,operUser operatorname,'' applytime,stepcode, case when stepcode=@atStep then 2 else 0 end sta,isnull(remindOper,'')+isnull(comfirmOper,'') zfoper,autostep,autostepcond from {0} where typeCode = @moduleId and stepcode>=@atStep and billtype=@billType   order by stepcode desc", isBase ? "p_systemdlltabflowtypestep" : "p_systembillflowtypestep");
            // The value 999 switches to every step of the bill type that has remind or confirm
            // operators, whatever its position. sta is then 2 only for a step code of 999.
            if (atStep == 999)
            {
                sql = string.Format(@"select '' sh,'' operdirection,stepname,'未开始' opeadvice,operUser operatorname,'' applytime,stepcode, case when stepcode=@atStep then 2 else 0 end sta,isnull(remindOper,'')+isnull(comfirmOper,'') zfoper,autostep,autostepcond from {0} where typeCode = @moduleId  and billtype=@billType and isnull(remindOper,'')+isnull(comfirmOper,'')<>''   order by stepcode desc", isBase ? "p_systemdlltabflowtypestep" : "p_systembillflowtypestep");
            }
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                    dbOperator.GetParameter("@atStep", atStep, DbType.Int32),
                    dbOperator.GetParameter("@billType", billType ?? 0, DbType.Int32));
        }

        /// <summary>
        /// names is a comma list, and the result is webbmp from the first returned row. With no
        /// ORDER BY, which of several names supplies it is left to the database. An empty list
        /// returns "" without querying.
        /// </summary>
        public string GetEmployeeSignature(string names)
        {
            var dbParameters = new List<DbParameter>();
            var clause = BuildCsvInClause(names, "name", dbParameters);
            if(string.IsNullOrEmpty(clause))
            {
                return "";
            }
            string sql = string.Format(@"select employeename operatorname, webbmp from P_EmployeeTab where employeename in({0})", clause);
            DataTable dataTable = dbOperator.ExecuteDataTable(sql, dbParameters.ToArray());
            // FirstOrDefault gives null when nothing matched. A null from the lookup then ends as
            // an empty string through ??.
            return ((DataTableUtil.Get(dataTable.Rows.Cast<DataRow>().FirstOrDefault(), "webbmp", null))??"").ToString();
        }

        /// <summary>
        /// Uses GetAuditBackStepList when it returns rows. Otherwise it builds default targets:
        /// '-1' back to the previous node, '0' back to the submitter, then the earlier steps this
        /// document passed through, newest first.
        /// </summary>
        private DataTable GetAuditBackStepOptions(string moduleId, string idValue, string stepCode, string billType, bool isBase)
        {
            DataTable datatable = GetAuditBackStepList(moduleId, idValue, stepCode, isBase);
            if (datatable == null || datatable.Rows.Count == 0)
            {
                // Earlier steps are those in the document's flow history (flowSourceKey = idValue)
                // that were not automatic and went forward (operDirection F or null), with
                // stepCode below the current step. TOP 1000 is what lets SQL Server accept ORDER
                // BY inside the derived table.
                string sqlback = string.Format(@"select '-1' value ,'退回至上一节点' text 
                                        union all
                                        select '0' value ,'退回至提交人' text 
                                        union all
                                        select * from (select  top 1000 a.stepCode,c.stepName from {1} a
                                            inner join {0} c on a.stepCode=c.stepCode and c.typeCode=@moduleId  and c.billtype=@billType
                                            where a.flowSourceKey=@idValue
	                                            and isnull(a.autoStep,0)=0
                                                and ISNULL(a.operDirection,'F')='F' 
                                                and a.stepCode<@stepCode
                                            order by stepcode desc
                                         ) x ", isBase ? "p_systemdlltabflowtypestep" : "p_systembillflowtypestep", isBase ? "p_baseflowstep" : "wms_billflowstep");
                try
                {
                    datatable = dbOperator.ExecuteDataTable(sqlback,
                    dbOperator.GetParameter("@idValue", idValue, DbType.String),
                    dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                    dbOperator.GetParameter("@stepCode", stepCode, DbType.String),
                    dbOperator.GetParameter("@billType", billType, DbType.String));
                    return datatable;
                }
                catch (Exception e)
                {
                    // Errors are rethrown as CusException carrying GetErrMsg(false) and the
                    // original exception, with Log set.
                    throw new CusException(e.GetErrMsg(false)
                        , e)
                    {
                        Log = true
                    };
                }
            }
            return datatable;
        }
    }
}
