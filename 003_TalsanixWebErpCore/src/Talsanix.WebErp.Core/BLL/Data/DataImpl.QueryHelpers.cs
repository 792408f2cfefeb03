/*
 * A partial class of queries against the application's metadata tables. The queries cover audit
 * step lists, audit grid and attachment layouts, mobile list fields, module layout and category
 * trees, album directories and file paths, print layouts and fields, roles, employees, and schema
 * existence checks. Each method builds SQL text or names a stored procedure, binds values through
 * dbOperator.GetParameter, and returns the resulting DataTable, a scalar converted to string, int
 * or bool, or null. Base and non-base modules read from different table families: an isBase flag
 * or IsBaseModule picks one. GetAlbumDirId also writes, inserting or updating directory rows. The
 * other methods only read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities.Enums;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 数据层接口实现
    /// </summary>
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// 审核退步骤
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="stepCode"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetBackStepCodes(string moduleId, string idValue, string stepCode, bool isBase)
        {
            // Any failure in the procedure call or reshaping is rethrown as a CusException
            // carrying the message from GetErrMsg, with Continue and Log both set so callers can
            // tell how to treat it.
            try
            {
                // modType is 1 for base modules and 2 otherwise. The key value and step code
                // parameters are sized to 100 and 50 characters.
                var ps = new List<DbParameter> 
                { 
                    dbOperator.GetParameter("@modid", moduleId, DbType.String), 
                    dbOperator.GetParameter("@modType", isBase ? 1 : 2, DbType.Int32), 
                    dbOperator.GetParameter("@keyvalue", idValue, DbType.String, 100), 
                    dbOperator.GetParameter("@stepcode", stepCode, DbType.String, 50) 
                };
                // Only the first result table of the stored procedure is read. Further tables it
                // may return are ignored.
                var ds = dbOperator.ExecuteDataSet("p_system_getBackStepCode", CommandType.StoredProcedure, ps.ToArray());
                // When the procedure returns no tables at all, control skips to the final return
                // null rather than giving an empty table.
                if (ds.Tables.Count > 0)
                {
                    // The rows are reshaped into a two-column value/text list, for example a row
                    // with keyid "3" and stepname "Check" becomes ("3", "Check"), with "" passed
                    // as the fallback for each read.
                    var dtFlow = new DataTable();
                    dtFlow.Columns.Add("value", typeof(string));
                    dtFlow.Columns.Add("text", typeof(string));
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        dtFlow.Rows.Add(
                            DataTableUtil.Get(row, "keyid", ""),
                            DataTableUtil.Get(row, "stepname", "")
                            );
                    }
                    return dtFlow;
                }
            }
            catch (Exception e)
            {
                throw new CusException(e.GetErrMsg(), e)
                {
                    Continue = true,
                    Log = true
                };
            }
            // Reached only when the stored procedure produced no result tables.
            return null;
        }

        /// <summary>
        /// 查询审核数据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="stepId"></param>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        private DataTable GetAuditGridColumns(string moduleId, string stepId, string stepCode, string userId, bool isBase)
        {
            // Builds the grid-config form key. When stepId is "999" it is the prefix plus
            // moduleId. Otherwise the base or bill prefix is followed by moduleId, stepCode and
            // stepId joined by underscores, for example module "M1", step code "20", step id "5"
            // gives prefix + "M1_20_5".
            string gcondition = (stepId == "999"
                ? (CusGridColumnPrefix.AuditOverMainGridView + moduleId)
                : ((isBase ? CusGridColumnPrefix.BaseAuditMainGridView : CusGridColumnPrefix.AuditMainGridView) + moduleId + "_" + stepCode + "_" + stepId)
            );
            // The default join matches the current user's saved grid settings whose form key
            // equals the key computed above, per field name.
            var gDataFormat = "left join P_systemGridConfigTab gcfg on @gCfgCond=gcfg.formkey and book.fieldName=gcfg.fieldname and gcfg.operatorid=@userId";
            // For step "999" on non-base modules, the form key is built per row from the bill
            // type's formkey with the audit-over prefix in front, so each bill type can carry its
            // own user settings.
            if (stepId == "999" && !isBase)
            {
                gDataFormat = @"left join p_systembilltype bill on book.typecode=bill.typecode
                    left join P_systemGridConfigTab gcfg on @auditOverPrefix+convert(varchar(100),bill.formkey)=gcfg.formkey and book.fieldName=gcfg.fieldname and gcfg.operatorid=@userId
                ";
            }
            //审核表头
            string sql = string.Format(@"SELECT book.username FieldCaption, book.fieldname,isnull(gcfg.fieldwidth, book.width)width,book.dataformat FROM {2} book
                {3}
                WHERE book.typeCode = @moduleId AND book.stepCode = @stepCode AND   isnull(1-gcfg.isvisible,isnull(book.isVisible,0))=0 ORDER BY isnull(gcfg.orderid,book.orderid)", moduleId, stepCode, isBase ? "p_systemdlltabflowstepgrid" : "p_systembillstepgrid", gDataFormat, userId);
            // The query reads the step grid table chosen by isBase and takes the width and order
            // from the user's settings when present, else from the step grid. Visibility follows
            // isnull(1-gcfg.isvisible, isnull(book.isVisible,0))=0. A user setting of isvisible 1
            // gives 0 and shows the column; a setting of 0 gives 1 and hides it. With no setting,
            // book.isVisible of 0 or null shows it.
            var dt = dbOperator.ExecuteDataTable(sql, new List<DbParameter>
            {
                dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                dbOperator.GetParameter("@stepCode", stepCode, DbType.String),
                dbOperator.GetParameter("@gCfgCond",gcondition,DbType.String),
                dbOperator.GetParameter("@auditOverPrefix",CusGridColumnPrefix.AuditOverMainGridView,DbType.String),
                dbOperator.GetParameter("@userId",userId,DbType.String)
            }.ToArray());
            return dt;
        }

        /// <summary>
        /// 移动端列表
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        private DataTable GetMobileListFields(string moduleId, string stepCode, bool isBase)
        {
            // Same base/non-base table choice as the audit grid columns, so both read one step
            // grid definition.
            var tabName = isBase ? "p_systemdlltabflowstepgrid" : "p_systembillstepgrid";
            // Only rows with a non-blank mobile_field are returned, ordered by mobile_order, with
            // columns renamed to field, color and size for the mobile list.
            var sql = string.Format(@"select mobile_field field,mobile_color color,mobile_fontsize size,dataformat from {0}  where typeCode = @moduleId and stepCode=@stepCode and ISNULL(mobile_field,'')<>'' order by mobile_order",
                tabName);
            var dt = dbOperator.ExecuteDataTable(sql, new List<DbParameter>
            {
                dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                dbOperator.GetParameter("@stepCode", stepCode, DbType.String)
            }.ToArray());

            return dt;
        }

        /// <summary>
        /// 审核附表
        /// </summary>
        /// <returns></returns>
        private DataTable GetAuditAttachTabs(string moduleId, string stepCode, int id = 0)
        {
            //根据模块、步骤号查询附表
            string sql =
                @"SELECT id,attachname,attachname detailname,attachsql,attachsql detailsql,formkey,formkey fromkey,formkey unionkey,attachsql,attachtype ,attachtype detailtype,unionmodule,unionparentfield,unionvalue,unionvalue UnionField,displaymode,unionCond FROM p_systembillauditAttach WHERE 1=1 ";
            // Several columns are selected more than once under different aliases, such as
            // attachname as detailname and formkey as fromkey and unionkey, so callers expecting
            // either naming can read the same value.
            var ps = new List<DbParameter>();
            // A positive id fetches that one attachment directly, ignoring module, step,
            // visibility, order and the mobile flag. Zero or negative falls back to the module and
            // step filter.
            if (id > 0)
            {
                ps.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
                sql += " and id=@id";
            }
            else
            {
                ps.Add(dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
                ps.Add(dbOperator.GetParameter("@stepCode", stepCode, DbType.String));
                // The list keeps attachments whose isVisible is 0 or null and whose orderid is not
                // negative. When WindowsDirver is false it also requires ShowMobile to be 1.
                sql += $" and typeCode=@moduleId and stepcode=@stepCode and isnull(isVisible,0)=0 and orderid>=0 {(WindowsDirver ? "" : "and isnull(ShowMobile,0)=1")} order by orderid";
            }

            var tmpDt = dbOperator.ExecuteDataTable(sql, ps.ToArray());
            return tmpDt;
        }

        /// <summary>
        /// 审核打包附表数据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        private DataTable GetAuditDetailFlowTabs(string moduleId, string stepCode)
        {
            // The query first checks the table exists as a user table and returns null if it does
            // not, so callers must handle null as well as an empty table.
            var isExits = dbOperator.ExecuteScalar(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_SystemDlltabDetailFlowTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) select 0 else select 1", true).ToInt32() != 0;
            if (!isExits) {
                return null;
            }
            // A stepCode of "999" is replaced by "100" in the query parameter. Other step codes
            // pass through unchanged, and rows flagged visible-off are excluded.
            string sql =
                @"SELECT [id]
                          ,[typecode]
                          ,[detailKey]
                          ,[detailName]
                          ,[stepcode]
                          ,[modifyFields]
                          ,[displayMode]
                          ,[addShowMode]
                      FROM [p_SystemDlltabDetailFlowTab] WHERE typecode=@moduleId and stepcode=@stepCode and isnull(isvisible,0)=0 ";
            //根据模块、步骤号查询附表
            var tmpDt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", moduleId, DbType.String), dbOperator.GetParameter("@stepCode", stepCode == "999" ? "100" : stepCode, DbType.String));
            return tmpDt;
        }

        /// <summary>
        /// 审核附表数据
        /// </summary>
        /// <param name="attachId"></param>
        /// <returns></returns>
        private DataTable GetAuditAttachFields(string attachId)
        {
            // isvisible is returned under the alias Disabled. Because the filter keeps only rows
            // where it is 0 or null, that column is always 0 or null in the result. isSum is
            // bracketed as [sum] because sum is a SQL keyword.
            var sql =
                @"SELECT fieldname,username FieldCaption,isvisible Disabled,width,dataformat,isSum [sum],sumCond,calcExpr FROM p_systembillauditAttachDetail WHERE attachId = @attachId and isnull(isVisible,0)=0 order by orderid";
            var tmpDt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@attachId", attachId, DbType.String));
            return tmpDt;
        }

        /// <summary>
        /// 模块布局
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        private DataTable GetModuleLayout(string moduleId)
        {
            // Non-base modules are looked up through the bill type table by typecode. Base modules
            // are looked up through p_systemdlltab by dllcoid. The third column is named typecode
            // or dllcoid accordingly, so callers reading it must know which branch ran.
            if (!IsBaseModule(moduleId))
            {
                return dbOperator.ExecuteDataTable(@"select parentHeight height,parentWidth width,dll.typecode from p_systemControlParent c
                           inner join p_systembilltype dll on c.formkey=dll.formkey
                           where dll.typecode=@moduleId",
                    dbOperator.GetParameter("@moduleId", moduleId, DbType.String)
                    );
            }
            var ds = dbOperator.ExecuteDataTable(@" select parentHeight height,parentWidth width,dll.dllcoid from p_systemControlParent c
                    inner join p_systemdlltab dll on c.formkey=dll.formkey
                    where dll.dllcoid=@moduleId",
                dbOperator.GetParameter("@moduleId", moduleId, DbType.String)
                );
            return ds;
        }

        /// <summary>
        /// 模块过滤条件
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="specNo"></param>
        /// <returns></returns>
        private DataTable GetModuleSpecies(string moduleCode, string specNo)
        {
            // Null module code and category prefix become empty strings so the parameters are
            // never bound to null.
            moduleCode = moduleCode ?? "";
            specNo = specNo ?? "";
            var ps = new List<DbParameter>();
            ps.Add(dbOperator.GetParameter("@menuCode", moduleCode, DbType.String));
            var specSql = "";
            // A non-empty category prefix narrows the result to codes starting with it, for
            // example "0102" is bound as "0102%".
            if (!string.IsNullOrEmpty(specNo))
            {
                specSql = " and spec.SpeciesNo like @specNo";
                ps.Add(dbOperator.GetParameter("@specNo", specNo + "%", DbType.String));
            }
            // Categories are those whose code starts with the module's bmpSpec, where a null
            // bmpSpec becomes '' and matches every code. parentid drops the last two characters,
            // so "010203" has parent "0102".
            var sql = string.Format(@"select speciesno,speciesname,LEFT(speciesno,len(speciesno)-2) parentid,remark from bmp_ProductSpeciesTab spec
                           inner join 
                           (select bmpspec,dllcoid from dbo.v_systemdlltab where dllcoid=@menuCode group by bmpspec,dllcoid) vd  on (spec.SpeciesNo like isnull(vd.bmpSpec,'')+'%') {0}", specSql);
            var ds = dbOperator.ExecuteDataTable(sql, ps.ToArray());
            // When no category matches, the module's own bmpspec values are returned as
            // pseudo-categories, each with parentid '01'.
            if (ds.Rows.Count == 0)
            {
                ds = dbOperator.ExecuteDataTable(@"select bmpspec speciesno,bmpspec speciesname,'01' parentid from dbo.v_systemdlltab where dllcoid=@menuCode group by bmpspec,dllcoid",
                    dbOperator.GetParameter("@menuCode", moduleCode, DbType.String));
            }
            return ds;
        }

        /// <summary>
        /// 模块过滤条件
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <returns></returns>
        private String GetModuleBmpSpec(string moduleCode)
        {
            moduleCode = moduleCode ?? "";
            // A missing row or a null bmpSpec both come back as an empty string.
            return
                (dbOperator.ExecuteScalar("select bmpSpec from dbo.v_systemdlltab where DllCoid=@dllcoid",
                    dbOperator.GetParameter("@dllcoid", moduleCode, DbType.String))?.ToString()??"");
        }

        /// <summary>
        /// 相册目录
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="moduleCodeOrIdValue"></param>
        /// <param name="isUpload">上传或创建新目录, 否则查已有的目录信息</param>
        /// <returns></returns>
        private string GetAlbumDirId(string moduleCode, string moduleCodeOrIdValue, bool isUpload = false)
        {
            moduleCode = moduleCode ?? "";
            // Spaces in the value are turned into '+' before it is used as both the directory name
            // and its PID.
            moduleCodeOrIdValue = (moduleCodeOrIdValue ?? "").Replace(" ","+");
            // The module's root directory id comes from v_systemdlltab. It falls back to "0" when
            // the module has no row or no dirid.
            var activityDirTabId =
                (dbOperator.ExecuteScalar("select dirid from v_systemdlltab where  DllCoid=@dllcoid",
                    dbOperator.GetParameter("@dllcoid", moduleCode, DbType.String))?.ToString()??"");

            if (String.IsNullOrEmpty(activityDirTabId))
            {
                activityDirTabId = "0";
            }
            // Looks for an existing child directory under that root whose PID equals the value.
            // The first row found is used.
            var ds = dbOperator.ExecuteDataTable(@"select dirid,dllcoid from P_fm_DirectoryTab where ParentId=@parentid and PID=@dllcoid",
                dbOperator.GetParameter("@parentid", activityDirTabId, DbType.String),
                dbOperator.GetParameter("@dllcoid", moduleCodeOrIdValue, DbType.String)
                );
            var dirid = "";
            var dllcoid = "";
            if (ds != null && ds.Rows.Count > 0)
            {
                dirid = (DataTableUtil.Get(ds.Rows[0], "dirid")?.ToString() ?? "");
                dllcoid = (DataTableUtil.Get(ds.Rows[0], "dllcoid")?.ToString() ?? "");
            }
            // No existing directory leads to inserting one, named and keyed by the value and
            // tagged with the module code. SELECT @@identity returns the new id.
            if (String.IsNullOrEmpty(dirid))
            {
                dirid = (dbOperator.ExecuteScalar(@"INSERT INTO P_fm_DirectoryTab(sName,ParentId,creator,speciesno,relationCode,PID,dllcoid)
                    VALUES(@name,@parentid,1,'0202',0,@pid,@modulecode); SELECT @@identity",
                    dbOperator.GetParameter("@name", moduleCodeOrIdValue, DbType.String),
                    dbOperator.GetParameter("@parentid", activityDirTabId, DbType.String),
                    dbOperator.GetParameter("@pid", moduleCodeOrIdValue, DbType.String),
                    dbOperator.GetParameter("@modulecode", moduleCode, DbType.String)
                    )?.ToString()??"");
                // If the returned id as an integer is not greater than the root id, for example
                // root 40 and result 0, the directory is looked up again by root, PID and module
                // code.
                if (dirid.ToInt32() <= activityDirTabId.ToInt32())
                {
                    dirid = (dbOperator.ExecuteScalar("select dirid from P_fm_DirectoryTab where ParentId=@parentid and PID=@dllcoid and dllcoid=@modulecode",
                    dbOperator.GetParameter("@parentid", activityDirTabId, DbType.String),
                    dbOperator.GetParameter("@dllcoid", moduleCodeOrIdValue, DbType.String),
                    dbOperator.GetParameter("@modulecode", moduleCode, DbType.String)
                    )?.ToString()??"");
                }
            }
            else if (String.IsNullOrEmpty(dllcoid))
            {
                dbOperator.ExecuteNonQuery("update P_fm_DirectoryTab set dllcoid=@modulecode where dirid=@dirid",
                    dbOperator.GetParameter("@modulecode", moduleCode, DbType.String),
                    dbOperator.GetParameter("@dirid", dirid, DbType.String)
                    );
            }
            // The result can be an empty string when neither the insert nor the fallback lookup
            // yielded an id.
            return dirid;
        }

        /// <summary>
        /// 目录相对路径
        /// </summary>
        /// <param name="dirTabId"></param>
        /// <returns></returns>
        private string GetRelativePath(string dirTabId)
        {
            dirTabId = dirTabId ?? "";
            // The database function's result has newlines removed and is trimmed, and a null
            // result becomes "".
            return (dbOperator.ExecuteScalar(@"select dbo.fun_fm_getRelativePath(@dirTabId)",
                dbOperator.GetParameter("@dirTabId", dirTabId, DbType.String))?.ToString() ?? "").Replace("\n", "").Trim();
        }

        /// <summary>
        /// 目录相对路径
        /// </summary>
        /// <param name="dirTabId"></param>
        /// <param name="moduleOrId"></param>
        /// <param name="specNo"></param>
        /// <returns></returns>
        private string GetRelativePath(string dirTabId, string moduleOrId, string specNo)
        {
            dirTabId = dirTabId ?? "";
            specNo = specNo ?? "";
            // With no category number this runs the same single-argument path function as the
            // other overload. Otherwise the two-argument form receives the category number too.
            if (String.IsNullOrEmpty(specNo))
            {
                return (dbOperator.ExecuteScalar(@"select dbo.fun_fm_getRelativePath(@dirTabId)",
                    dbOperator.GetParameter("@dirTabId", dirTabId, DbType.String))?.ToString()??"").Replace("\n", "").Trim();
            }
            return (dbOperator.ExecuteScalar(@"select dbo.fun_fm_getRelativePath(@dirTabId,@specNo)",
                dbOperator.GetParameter("@dirTabId", dirTabId, DbType.String),
                dbOperator.GetParameter("@specNo", specNo, DbType.String))?.ToString() ?? "").Replace("\n", "").Trim();
        }

        /// <summary>
        /// 文件绝对路径
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        private string GetAbsolutePath(string fileId)
        {
            fileId = fileId ?? "";
            // Follows the same pattern as the relative path lookups: null id becomes "", and
            // newlines are stripped and the result trimmed.
            return (dbOperator.ExecuteScalar(@"select dbo.fun_fm_getAbsolutePath(@fileId)",
                dbOperator.GetParameter("@fileId", fileId, DbType.String))?.ToString() ?? "").Replace("\n", "").Trim();
        }

        /// <summary>
        /// 用户视图类型
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private int GetViewType(string moduleId, string userId)
        {
            moduleId = moduleId ?? "";
            userId = userId ?? "";
            // Reads the saved view type for this module and user. The scalar goes through ToInt32,
            // so a user with no saved row gets whatever that conversion yields for a null result.
            return dbOperator.ExecuteScalar("select viewType from P_fm_WebCusSetTab where dllcoid=@dllcoid and operatorId=@userId",
                    dbOperator.GetParameter("@dllcoid", moduleId, DbType.String),
                    dbOperator.GetParameter("@userId", userId, DbType.String)).ToInt32();
        }

        /// <summary>
        /// 存储过程是否存在
        /// </summary>
        /// <returns></returns>
        private bool ExistsProcedure(string proName)
        {
            string exitsSql =
                @"select 1 from dbo.sysobjects where id = object_id(@proName) and OBJECTPROPERTY(id, N'IsProcedure') = 1";
            // The name is wrapped as [dbo].[name] so object_id resolves it in the dbo schema. No
            // matching procedure yields no row, and that null result is converted by ToBoolean.
            var ret = dbOperator.ExecuteScalar(exitsSql,
                        dbOperator.GetParameter("@proName", "[dbo].[" + proName + "]", DbType.String)
                        ).ToBoolean();
            return ret;
        }

        /// <summary>
        /// 打印类型
        /// </summary>
        /// <returns></returns>
        private DataTable GetPrintTypes(string moduleId)
        {
            var ret = new DataTable();
            // Returns every column of the module's print templates that have visible equal to 1,
            // ordered by orderid.
            string sql =
                @"select * from p_systemdllPrintModTab where tab=@moduleId and visible=1 order by orderid";
            ret = dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@moduleId", moduleId, DbType.String)
                        );
            return ret;
        }

        /// <summary>
        /// 打印布局
        /// </summary>
        /// <returns></returns>
        private DataTable GetPrintLayoutByMenu(string menuid)
        {
            // Page height and width use the explicit page size when positive. Otherwise the parent
            // layout size is divided by 10 and rounded to two places, with 0 when absent, for
            // example parentHeight 2970 gives 297.00. The form key is the first one found for the
            // menu in P_systemdlltab.
            var sql = @"select case when isnull(pageheight,0)>0 then pageheight when ISNULL(parentHeight,0)=0 then 0 else Round(parentHeight/10,2) end pageHeight,case when isnull(pagewidth,0)>0 then pagewidth when ISNULL(parentWidth,0)=0 then 0 else Round(parentWidth/10,2) end pageWidth ,direction from p_systemControlParent where formKey=(select top 1 formKey from P_systemdlltab where DllCoid=@menuid)";
            return dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@menuid", menuid, DbType.String));
        }

        /// <summary>
        /// 打印布局
        /// </summary>
        /// <returns></returns>
        private DataTable GetPrintLayoutByFormKey(string formKey)
        {
            // The same page size rules as the menu variant, but keyed directly by form key.
            var sql = @"select case when isnull(pageheight,0)>0 then pageheight when ISNULL(parentHeight,0)=0 then 0 else Round(parentHeight/10,2) end pageHeight,case when isnull(pagewidth,0)>0 then pagewidth when ISNULL(parentWidth,0)=0 then 0 else Round(parentWidth/10,2) end pageWidth,direction from p_systemControlParent where formKey=@formKey";
            return dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@formKey", formKey, DbType.String));
        }

        /// <summary>
        /// 打印字段
        /// </summary>
        /// <returns></returns>
        private DataTable GetPrintFieldsByMenu(string menuid)
        {
            // Control positions and sizes are divided by 10 and rounded to two places, with 0 kept
            // for missing values. Only controls with positive width and height and addVisible 0
            // are returned, with captions from username1 and types from fieldsqlTag.
            var sql = string.Format(@"select fieldname,username1 [text],fieldsqlTag fieldType,
	                                            case when ISNULL(controlLeft,0)=0 then 0 else Round(controlLeft/10,2) end [left],
	                                            case when ISNULL(controlTop,0)=0 then 0 else Round(controlTop/10,2) end [top],
	                                            case when ISNULL(controlWidth,0)=0 then 0 else Round(controlWidth/10,2) end width,
	                                            case when ISNULL(controlHeight,0)=0 then 0 else Round(controlHeight/10,2) end height,
	                                            mobile_fontsize fontSize 
                                             from p_systemwordbooktab where tab=@menuid and controlWidth>0 and controlHeight>0 and addVisible=0");
            return dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@menuid", menuid, DbType.String));
        }

        /// <summary>
        /// 打印字段
        /// </summary>
        /// <returns></returns>
        private DataTable GetPrintFieldsByFormKey(string formkey)
        {
            // The form-key variant reads control placements from p_systemControlLocation, takes
            // captions from username and types from fieldTypeId, and defaults the font size to 12
            // when none is set.
            var sql = string.Format(@"select fieldname,username [text],fieldTypeId fieldType,
	                                            case when ISNULL(controlLeft,0)=0 then 0 else Round(controlLeft/10,2) end [left],
	                                            case when ISNULL(controlTop,0)=0 then 0 else Round(controlTop/10,2) end [top],
	                                            case when ISNULL(controlWidth,0)=0 then 0 else Round(controlWidth/10,2) end width,
	                                            case when ISNULL(controlHeight,0)=0 then 0 else Round(controlHeight/10,2) end height,
	                                            isnull(mobile_fontsize,12) fontSize 
                                             from p_systemControlLocation where formKey=@formKey and controlWidth>0 and controlHeight>0");
            return dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@formKey", formkey, DbType.String));
        }

        /// <summary>
        /// 字段是否存在
        /// </summary>
        /// <returns></returns>
        private bool ExistsAuditOperatorsField()
        {
            // col_length gives null when the view or the column is absent, which maps to 0 and so
            // to false.
            string exitSql = @"select case when col_length('wms_billflowOperView', 'auditoperators') is null then 0 else 1 end;";
            return dbOperator.ExecuteScalar(exitSql, true).ToInt32() > 0;
        }

        /// <summary>
        /// 启用的角色数据
        /// </summary>
        /// <returns></returns>
        public DataTable GetEnabledRoles()
        {
            // A role counts as enabled when enableflag is 0 or null.
            var sql =
                @"select id,roleName,ReadPurview,EditPurview from  p_systemRoleSetTab where isnull(enableflag,0)=0";
            // Column names are lowercased, so callers read id, rolename, readpurview and
            // editpurview.
            return DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(sql, true));
        }

        /// <summary>
        /// 员工数据
        /// </summary>
        /// <param name="name"></param>
        /// <param name="code"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private DataTable GetEmployees(string name, string code, int userId = 0)
        {
            // Without the P_employeeBaseView view, the query reads the employee, department and
            // category tables, aliasing columns to the view's Chinese column names so both
            // branches return the same shape. It keeps rows with sign 0 or null and useflag 1. The
            // name matches either the raw name or dbo.P_GetPy of it. A userId of 0 disables the id
            // filter.
            var sqlText = @"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_employeeBaseView]') and xtype='v')
                    select employeeid 员工ID,loginaccount 员工工号,employeename  员工姓名,departmentname 所属部门,speciesname as 所属类别
	                    From p_employeetab a left join P_DepartmentTab b
	                on a.departmentid=b.departmentid
	                left join P_EmployeeSpecTab c on a.speciesno=c.speciesno
	                where isnull(a.sign,0)=0 and isnull(useflag,0)=1  and  (employeename like @nameLike OR dbo.P_GetPy(employeename) like @nameLike) and  loginaccount like @codeLike and (@userId=0 or employeeid=@userId);
                    else 
	                    select * from  P_employeeBaseView where 1=1 and  (员工姓名 like @nameLike OR dbo.P_GetPy(员工姓名) like @nameLike) and 员工工号 like @codeLike and (@userId=0 or 员工ID=@userId)";
            // Name and code are wrapped in % on both sides, for example "Li" becomes "%Li%". A
            // null argument concatenates as empty and becomes "%%", matching any non-null value.
            var dt = dbOperator.ExecuteDataTable(sqlText,
                    dbOperator.GetParameter("@nameLike", "%" + name + "%", DbType.String),
                    dbOperator.GetParameter("@codeLike", "%" + code + "%", DbType.String),
                    dbOperator.GetParameter("@userId", userId, DbType.Int32)
                    );
            return DataTableUtil.ToLowerColumnName(dt);
        }

        /// <summary>
        /// 是否有审核按需接收审核字段
        /// </summary>
        /// <returns></returns>
        private bool ExistsStepOverField()
        {
            // col_length returns the column's byte length, or null when the column or table is
            // missing. Only a positive length counts as present.
            string exitSql = @"select col_length('P_SystemCheckTab', 'stepover')";
            return dbOperator.ExecuteScalar(exitSql, true).ToInt32() > 0;
        }
    }
}
