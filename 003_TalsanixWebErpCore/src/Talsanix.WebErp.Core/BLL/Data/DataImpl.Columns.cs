/*
 * Reads UI layout metadata from configuration tables and returns it as DataTables: field
 * definitions for main forms, detail grids, left grids, posting details, bills and search
 * conditions, plus PDA fields, popup menus, attachments and card layouts. A second group inspects
 * live table schemas (identity column, primary keys, all columns, one column's type) through the
 * operator and name handed back by GetOtherDbOper. Most queries share the inherited dbOperator,
 * and the WindowsDirver flag picks desktop or mobile variants of visibility, width and ordering.
 * Grid methods left-join P_systemGridConfigTab on a CusGridColumnPrefix value plus a form key and
 * the operator id, so a user's saved caption, width, visibility and order override the defaults.
 * Each query starts as a fixed SELECT, then gains a WHERE keyed either by a module or form key or
 * by a single row id, with values passed as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Diagnostics.Contracts;


using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Util;


namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// 获取需要显示在界面上的列
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public DataTable GetMainColumns(string moduleId, string userId, string userName, Int32 id = 0)
        {
            // Placeholders: {0} becomes Disabled2 and {1} Disabled, {2} scanAble, {3} width, and
            // {4} is appended to the grid-config join. On mobile, {4} is "and 1<>1", so the join
            // never matches and every gcfg column is NULL. The caption then falls back through
            // username1, sysname and FieldName. The Edit case returns the edit column when
            // privilegeOper is empty. Otherwise it collects userList from p_systemPrivilege rows
            // whose privTypeId appears in privilegeOper, e.g. privTypeId 5 is found as ',5,' in
            // ',3,5,', and gives 0 when ','+@userName+',' occurs in that text, else 1. fieldDbType
            // comes from syscolumns of the module's sqldt1 table and is NULL for fields that are
            // not real columns there.
            String sb = String.Format(@"select top 1000 book.id,book.FieldName,isnull(CONVERT(varchar(200),gcfg.userName), isnull(ISNULL(username1,sysname),book.FieldName)) FieldCaption,ControlWidth ,ControlHeight,{1} Disabled ,{0} Disabled2, fieldsqltag FieldType,addModuleId,{2} scanAble,
            ControlTop,ControlLeft,book.tagid nullable,book.cancopy,
            case when isnull(book.privilegeOper,'')='' then edit when charIndex(','+@userName+',',','+(SELECT userList [data()] FROM p_systemPrivilege pri WHERE book.tab=pri.modid and charIndex(','+convert(varchar(10),pri.privTypeId)+',',','+book.privilegeOper+',')>0 FOR XML PATH(''))+',')>0 then 0 else 1 end Edit,
            isSum [sum],sumCond,sumCalc,fieldsql,fieldsqlid valuemember,fieldsqlname displaymember,calcExpr CalcExpress,calcOrder CalcOrderId,{3} width,book.fieldkey fromkey,book.disableType,book.IsAddControl,book.dataAlign textalign,
            unionValue UnionSQL,unionFields UnionField,dataformat,BandTitle,BandFields BandField,InputHintText HintText,TitleColor FontColor,limitLen LimitMaxValue,defaultdate defaultvalue,TM_HeadString othermember,book.labelWidth,book.labelAlign,book.disableCond,c.xtype fieldDbType,frozenFlag locked,
            (SELECT userList [data()] FROM p_systemPrivilege pri WHERE book.tab=pri.modid and charIndex(','+convert(varchar(10),pri.privTypeId)+',',','+book.privilegeView+',')>0 FOR XML PATH('')) userList,book.FontSize fontSize,book.highlightFColor fcolor,book.highlightBColor bcolor,book.highlightBold bold,book.doNotSpelling,
            book.lookupWidth pickerWidth,book.lookupFieldsWidth pickerColsWidth,book.bmptype ftype,book.bmpsource,book.ifmerge rowspan,book.ScanAfterEmpty scanClear,book.resultFields
            from p_systemwordbooktab book
            left join p_systemdlltab dll on book.tab=dll.dllcoid
            left join syscolumns c on c.id=OBJECT_ID(dll.sqldt1) and c.name=book.fieldname 
            left join P_systemGridConfigTab gcfg on @gridPrefix+convert(varchar(100), dll.formkey)=convert(varchar(100),gcfg.formkey) and book.fieldName=gcfg.fieldname and gcfg.operatorid=@userId {4}
            where 1=1 and (isnull(book.privilegeView,'')='' or charIndex(','+@userName+',',','+(SELECT userList [data()] FROM p_systemPrivilege pri WHERE book.tab=pri.modid and charIndex(','+convert(varchar(10),pri.privTypeId)+',',','+book.privilegeView+',')>0 FOR XML PATH(''))+',')>0) ",
                                            WindowsDirver ? "book.addVisible" : "case when isnull(ShowMobile1,0)=0 then 1 else 0 end",
                                            WindowsDirver ? "case when isnull(vislble, 0) = 1 then 1 else isnull(1-gcfg.isvisible, 0) end" : "case when isnull(ShowMobile,0)=0 then 1 else 0 end",
                                            WindowsDirver ? "0" : "book.vislble5",
                                            WindowsDirver ? "isnull(gcfg.fieldwidth,width)" : "mobilewidth",
                                            WindowsDirver ? "" : "and 1<>1"
                                        );
            // The grid-config join compares @gridPrefix plus dll.formkey with gcfg.formkey, both
            // converted to varchar(100), and @userId limits it to the current operator's saved
            // settings.
            List<DbParameter> pas = new List<DbParameter>
            {
                dbOperator.GetParameter("@gridPrefix",CusGridColumnPrefix.BaseMainGridView,DbType.String ),  
                dbOperator.GetParameter("@userId",userId,DbType.String ),              
                dbOperator.GetParameter("@userName",userName,DbType.String ), 
            };
            // A non-empty moduleId wins over id; with neither, only the privilegeView filter
            // applies and up to 1000 rows of every module come back unordered.
            if (!string.IsNullOrEmpty(moduleId))
            {
                // Field order on the form follows book.orderId; the single-row id lookup below has
                // no ORDER BY.
                sb = String.Format("{0} and book.tab=@moduleId order by book.orderId", sb);
                pas.Add(dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            }
            else if (id > 0)
            {
                // Used to reload one field definition by its row id, for example after it has been
                // edited.
                sb = String.Format("{0} and book.id=@id ", sb);
                pas.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            if (!String.IsNullOrEmpty(sb))
            {
                DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }

        /// <summary>
        /// 获取需要显示在界面上的列
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns>返回dt包涵必要字段p_systemwordbooktab</returns>
        private DataTable GetModuleFieldNames(string moduleId)
        {
            // Returns only the fieldname column, unordered and without ToLowerColumnName, so
            // callers read it as "fieldname" exactly as written in the SELECT.
            String sb = "select fieldname from p_systemwordbooktab  where tab=@moduleId ";
            DataTable dt = dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            return dt;
        }


        /// <summary>
        /// 获取页面排序信息
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public DataTable GetSortColumns(string moduleId, string userId, string userName)
        {
            // The caption falls back from username1 to sysname to FieldName, and bs_field is
            // exposed as defaultvalue for the sort setting.
            String sb = @"select id,FieldName,isnull(ISNULL(username1,sysname),FieldName) FieldCaption,bs_field defaultvalue,bs_color FontColor,bs_fontsize fontsize from p_systemwordbooktab";
            List<DbParameter> pas = new List<DbParameter>();
            if (!string.IsNullOrEmpty(moduleId))
            {
                // Only fields with a non-empty bs_field and a positive bs_order take part in
                // sorting, in bs_order sequence; a NULL bs_field also fails the <>'' test. Without
                // moduleId the SELECT has no WHERE and returns every row.
                sb = String.Format("{0} where tab=@moduleId and bs_field<>'' and bs_order>0 order by bs_order", sb);
                pas.Add(dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            }
            if (!String.IsNullOrEmpty(sb))
            {
                DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }
        #region[PDA相关的]
        /// <summary>
        /// 根据菜单编码获取PDA上模板显示出来的列
        /// </summary>
        /// <param name="i_menuid">菜单编码i_menuid</param>
        /// <returns></returns>
        private DataTable GetPdaColumns(string i_menuid)
        {
            // Keeps fields that have a real mobile_field (neither empty nor '0') and showmobile1
            // set to 1. Ties on mobile_order are broken by mobile_field so the order stays fixed.
            String sb = "select mobile_field field,mobile_color color,mobile_fontsize size,dataformat from p_systemwordbooktab  where tab = @menuid and ISNULL(mobile_field,'')<>'' and ISNULL(mobile_field,'')<>'0' and isnull(showmobile1,'0')=1 order by mobile_order,mobile_field";
            return dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@menuid", i_menuid, DbType.String));
        }
        #endregion
        /// <summary>
        /// 获取需要显示在界面上的列
        /// </summary>
        /// <param name="fromkey">模块编码</param>
        /// <returns></returns>
        private DataTable GetDetailGridColumns(string fromkey, string userId, string userName, Int32 id = 0)
        {
            // isnull(1-gcfg.isvisible, detail.isVisible) inverts the user's saved visibility into
            // Disabled, e.g. isvisible 1 gives 0; with no saved row it falls back to the
            // template's isVisible. Width and caption also prefer the user's saved values.
            String sb = @"select detail.id,detail.FieldName,isnull(CONVERT(varchar(200),gcfg.userName), isnull(ISNULL(detail.username,detail.sysname),detail.FieldName)) FieldCaption,isnull(1-gcfg.isvisible,detail.isVisible) Disabled,isSum [sum],sumCond,calcExpr CalcExpress,dataformat,isnull(gcfg.fieldWidth,width) width,TM_tagID tagid,detail.dataAlign textalign,frozenFlag locked from p_systemDlltabDetailGrid detail
                            left join P_systemGridConfigTab gcfg on @gridFormKey=gcfg.formkey and detail.fieldName=gcfg.fieldname and gcfg.operatorid=@userId";
            // The config key is the detail-grid prefix plus fromkey, so each detail grid keeps its
            // own per-user settings; a null fromkey leaves just the prefix.
            List<DbParameter> pas = new List<DbParameter>
            {
                dbOperator.GetParameter("@gridFormKey",CusGridColumnPrefix.BaseDetailGridView+ fromkey,DbType.String ),     
                dbOperator.GetParameter("@userId",userId,DbType.String ),              
            };
            if (!string.IsNullOrEmpty(fromkey))
            {
                // Rows are ordered by the user's saved orderId when present, otherwise by the
                // template orderId, so reordering in the grid persists per operator.
                sb = String.Format("{0} where detail.detailKey=@fromkey  order by isnull(gcfg.orderId,detail.orderId)", sb);
                pas.Add(dbOperator.GetParameter("@fromkey", fromkey, DbType.String));
            }
            else if (id > 0)
            {
                // Single-row lookup by id without ordering; when both fromkey and id are absent,
                // the SELECT runs with no WHERE and returns every detail-grid row.
                sb = String.Format("{0} where detail.id=@id ", sb);
                pas.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            if (!String.IsNullOrEmpty(sb))
            {
                DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }
        /// <summary>
        /// 获取左表格需要在界面显示的信息
        /// </summary>
        /// <param name="moduleCode">模块编码</param>
        /// <returns></returns>
        private DataTable GetLeftGridColumns(string moduleCode, string fieldId, string userId, string userName, Int32 id = 0)
        {
            // The caption here has only one fallback: the user's saved caption, else
            // book.username. Disabled is the saved visibility inverted, else the template's
            // visible value.
            string sb = @"select book.id, book.FieldName,isnull(CONVERT(varchar(200),gcfg.userName), book.username) FieldCaption,isnull(gcfg.fieldwidth, width)width ,isnull(1-gcfg.isvisible, visible) Disabled from p_systemwordbookgrid book
                left join P_systemGridConfigTab gcfg on gcfg.formkey=@gridFormKey and book.fieldName=gcfg.fieldname and gcfg.operatorid=@userId";
            // The config key is built from moduleCode, while the row filter below uses fieldId, so
            // callers pass both to match a left grid's rows with its saved settings.
            List<DbParameter> pas = new List<DbParameter>
            {
                dbOperator.GetParameter("@gridFormKey",CusGridColumnPrefix.BaseLeftGridView+moduleCode,DbType.String ),    
                dbOperator.GetParameter("@userId",userId,DbType.String ),              
            };

            // fieldId takes precedence over id; the saved orderId overrides book.orderId when the
            // user has one.
            if (!string.IsNullOrEmpty(fieldId))
            {
                sb = string.Format("{0} where book.fieldid=@fieldId  order by isnull(gcfg.orderId,book.orderId)", sb);
                pas.Add(dbOperator.GetParameter("@fieldId", fieldId, DbType.String));
            }
            else if (id > 0)
            {
                sb = String.Format("{0} where book.id=@id ", sb);
                pas.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            if (!String.IsNullOrEmpty(sb))
            {
                DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }
        /// <summary>
        /// 获取过账单的明细列
        /// </summary>
        /// <param name="fromkey">模块编码</param>
        /// <returns></returns>
        private DataTable GetPostingDetailColumns(string fromkey, string userName, string moduleId, Int32 id = 0)
        {
            // Reads from the view v_systemcontrolLocation and tags every row with FieldDataType 3,
            // so consumers can tell posting-detail fields from the other sources, which use 1 and
            // 4.
            string sb = @" select id,FieldName,ISNULL(userName,fieldname) FieldCaption,ControlWidth,ControlHeight,ControlTop,ControlLeft,visible disabled,fieldtypeid FieldType,nullable,edited Edit,
	        lookupSql fieldsql,lookupKeyField valuemember,lookupResult displaymember,calcExpr CalcExpress,calcOrder CalcOrderId,unionValue UnionSQL,unionFields UnionField,3 FieldDataType,
	        dataformat,InputHintText HintText,TitleColor FontColor,limitLen LimitMaxValue,defaultvalue from v_systemcontrolLocation ";
            List<DbParameter> pas = new List<DbParameter>();
            // Unlike the main, detail and left-grid lookups, id is checked first here, and it
            // still requires formkey to match, so an id belonging to another form returns no rows.
            if (id > 0)
            {
                sb = string.Format("{0} where id=@id and formkey=@fromkey", sb);
                pas.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
                pas.Add(dbOperator.GetParameter("@fromkey", fromkey, DbType.String));
            }
            else if (!string.IsNullOrEmpty(fromkey))
            {
                // Key-based load ordered by orderId; with neither id nor fromkey, the view is read
                // unfiltered.
                sb = String.Format("{0} where formkey=@fromkey  order by orderId", sb);
                pas.Add(dbOperator.GetParameter("@fromkey", fromkey, DbType.String));
            }
            if (!String.IsNullOrEmpty(sb))
            {
                DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }

        /// <summary>
        /// 获取单据列(批次选择页面只读列用到，起始日期法无此列)
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        private DataTable GetBillColumns(string moduleId, string userName, Int32 id = 0)
        {
            // {0} fills disabled2 and {1} ControlWidth. On mobile, a NULL or 0 width becomes 1.
            // Here privilegeOper holds user names directly, not privilege type ids: with
            // privilegeOper 'u1, u2' the spaces are removed to give ',u1,u2,', and user 'u2' finds
            // ',u2,' and gets Edit 0. Every row carries FieldDataType 4 and CalcOrderId 0.
            string sb = string.Format(@"select a.id,FieldName,ISNULL(userName,fieldname) FieldCaption,{1} ControlWidth,ControlHeight,ControlTop,ControlLeft,{0} disabled2, fieldtypeid FieldType,nullable,
                                        case when isnull(a.privilegeOper,'')='' then edited
                                             when charIndex(','+@userName+',',','+replace(isnull(a.privilegeOper,''),' ','')+',')>0 then 0
                                             else 1 end Edit,
	                                    lookupSql fieldsql,lookupKeyField valuemember,lookupResult displaymember,calcExpr CalcExpress,0 CalcOrderId,unionValue UnionSQL,unionFields UnionField,4 FieldDataType,a.addmoduleid,a.doNotSpelling,
	                                    dataformat,InputHintText HintText,a.FontSize fontSize,TitleColor FontColor,limitLen LimitMaxValue,defaultvalue, a.labelWidth, a.labelAlign,a.highlightFColor fcolor,a.highlightBColor bcolor,a.highlightBold bold,a.resultFields from p_systembillInfo a
                            left join p_systembilltype b on a.typeCode=b.typeCode
                           -- left join p_systemdlltab c on a.addmoduleid=c.DllCoid  and isnull(a.AddModuleId,'')<>''
                        ",
                        WindowsDirver ? "a.isVisible" : "case when isnull(a.ShowMobile,0)=0 then 1 else 0 end",
                         WindowsDirver ? "a.ControlWidth" : "case when isnull(a.ControlWidth,0)=0 then 1 else a.ControlWidth end"
                );
            // A null userName becomes empty, and its spaces are stripped the same way
            // privilegeOper's are in the SQL, so both sides compare without blanks.
            List<DbParameter> pas = new List<DbParameter>
            {
                dbOperator.GetParameter("@userName",(userName??"").Replace(" ",""),DbType.String ) 
            };
            // Lookup by row id comes first and ignores moduleId.
            if (id > 0)
            {
                sb = string.Format("{0} where a.id=@id", sb);
                pas.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
                return dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
            }
            else if (!string.IsNullOrEmpty(moduleId))
            {
                // moduleId is matched against the bill type code through the left join to
                // p_systembilltype, and fields are ordered by a.orderId.
                sb = string.Format("{0} where b.typecode=@moduleId  order by a.orderId", sb);
                pas.Add(dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
                return dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
            }
            else if (!string.IsNullOrEmpty(sb))
            {
                // With neither id nor moduleId, every bill field row is returned without ordering.
                DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }
        /// <summary>
        /// 获取查询条件需要显示在界面的模板列
        /// </summary>
        /// <param name="fromkey"></param>
        /// <returns></returns>
        private DataTable GetSearchConditionColumns(string fromkey, int id)
        {
            // With no key and id 0, this returns an empty DataTable with no columns, not null and
            // not a query result. A negative id with no fromkey passes this check and matches
            // neither branch below, so the query runs unfiltered.
            if (string.IsNullOrEmpty(fromkey) && id == 0)
                return new DataTable();
            // Each row is marked searchcontrol 1 and FieldDataType 1, and checkCond is exposed as
            // WhereCond. Disabled2 is always 0 on Windows; on mobile it is 1-isnull(ShowMobile,0),
            // so only ShowMobile=1 gives 0.
            String sb = string.Format(@"select id,controlname FieldName,controllabel FieldCaption,ControlWidth,ControlHeight,controlType fieldtype,ControlTop,ControlLeft,edited edit,sourceSql fieldsql,keyField valuemember,
              resultField displaymember,InputHintText HintText,TitleColor FontColor,fontsize,nullable ,defaultvalue,1 searchcontrol,checkCond WhereCond,1 FieldDataType,{0} Disabled2,dataformat,disableCond,disableType,ScanAfterEmpty scanClear,unionValue UnionSQL,unionFields UnionField
              from p_systembillsourcecond  ", WindowsDirver ? "0" : "1-isnull(ShowMobile,0)");
            List<DbParameter> pas = new List<DbParameter>();
            if (!string.IsNullOrEmpty(fromkey))
            {
                // Desktop orders conditions by id, while mobile uses the configured orderid.
                sb = string.Format("{0} where formkey=@fromkey order by {1}", sb, WindowsDirver ? "id" : "orderid");
                pas.Add(dbOperator.GetParameter("@fromkey", fromkey, DbType.String));
            }
            else if (id > 0)
            {
                sb = string.Format("{0} where id=@id ", sb);
                pas.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            DataTable dt = dbOperator.ExecuteDataTable(sb, pas.ToArray()).ToLowerColumnName();
            return dt;
        }
        /// <summary>
        /// 获取查询条件需要显示在界面的模板列最下边区域
        /// </summary>
        /// <param name="condKey"></param>
        /// <returns></returns>
        private int GetSearchConditionBottom(string condKey)
        {
            int locationY = 0;
            DataTable resultDT = dbOperator.ExecuteDataTable("select isnull(controlTop,0) controlTop from p_systembillsourcecond where formkey=@formkey",
                dbOperator.GetParameter("@formkey", condKey, DbType.String));
            if (resultDT.Rows.Count < 1)
            {
                locationY = 0;
            }
            else
            {
                // Takes the largest controlTop among the form's condition controls; the SQL's
                // isnull turns missing tops into 0, so the int read does not meet NULL.
                locationY = resultDT.AsEnumerable().Select(t => t.Field<int>("controlTop")).Max();
                // Adds a fixed 34 below the lowest control, e.g. tops 10, 44 and 78 give 78 + 34 =
                // 112; a form with no conditions returns 0 from the branch above.
                locationY += 34;
            }

            return locationY;
        }
        /// <summary>
        /// 主要获取单据增加的多行按钮信息
        /// </summary>
        /// <param name="formKey"></param>
        /// <returns></returns>
        private DataTable GetAddGroups(String formKey)
        {
            // Selects every column as stored and skips ToLowerColumnName, so callers use the
            // table's own column-name casing.
            return dbOperator.ExecuteDataTable("select * from p_systemaddgroup where formkey=@formKey",
                dbOperator.GetParameter("@formKey", formKey, DbType.String));
        }
        /// <summary>
        /// 根据表KEY获取表名称中的菜单
        /// </summary>
        /// <param name="fromkey"></param>
        /// <returns></returns>
        private DataTable GetPopupMenus(String fromkey, Int32 menutype, string username, Int32 menuid = 0)
        {
            // Null inputs become empty strings so the parameters below are never null; an empty
            // username then matches only menus whose privilegeoper is empty.
            fromkey = fromkey ?? "";
            username = username ?? "";
            // {0} receives the id or tab/menutype filter and {1} the visibility filter. Access is
            // granted when privilegeoper is empty or contains ','+@username+',' within the
            // comma-wrapped list.
            string sb = @"select orderid,id,privilegeoper, dllname library, action, dllpar1 param1, dllpar2 param2, dllpar3 param3, dllpar4 param4, dllpar5 param5, dllpar6 param6, dllpar7 param7,dllpar8 param8, dllpar9 param9, dllpar10 param10,maxwindow, menuname menucaption,menucond,actiontype,beforemsg,ifrefresh refresh,DBClickEvent dbclick,ifMoreClick multi,mergeExec [merge],showtoolbar toBar,showMode,isCopy,beforeTab,isnull(isStartRun,0) notRec,defailtImage icon,isnull(disabletype,0) disabletype,isnull(hintMsg,'') desp,isnull(countSql,'') countSql,isMrpClickBtn   from p_systempopupmenu where 
                             1=1 {0} {1} and (isnull(privilegeoper,'')='' or charIndex(','+@username+',',','+privilegeoper+',')>0 ) order by orderid asc";
            // A direct menu id lookup fills {1} with nothing, so the Windows/mobile visibility
            // filter is not applied; the user check still is.
            if (menuid > 0)
            {
                return dbOperator.ExecuteDataTable(
                                                    string.Format(sb, " and id=@menuid", ""),
                                                    dbOperator.GetParameter("@menuid", menuid, DbType.Int32),
                                                    dbOperator.GetParameter("@username", username, DbType.String)).ToLowerColumnName();
            }
            else
            {
                string parms="and tab=@fromKey ";
                // Only menutype 0 or 1 adds a type filter, and a NULL type counts as 0; any other
                // value returns menus of every type for the tab. E.g. menutype 1 yields "and
                // tab=@fromKey  AND ISNULL([menutype],0)=1".
                if (menutype == 0)
                    parms += " AND ISNULL([menutype],0)=0 ";
                else if (menutype == 1)
                    parms += " AND ISNULL([menutype],0)=1 ";

                // On desktop, menus with visible=0 are kept; on mobile only those with ShowMobile
                // set to 1.
                string after = string.Format(sb, parms, WindowsDirver ? "and visible=0" : "and isnull(ShowMobile,0)=1");
                return dbOperator.ExecuteDataTable(after,
                    dbOperator.GetParameter("@fromKey", fromkey, DbType.String),
                    dbOperator.GetParameter("@username", username, DbType.String)).ToLowerColumnName();

            }
        }
        /// <summary>
        /// 获取单据列模板
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        private DataTable GetDataFormatColumns(String moduleId)
        {
            String sb = string.Empty;
            if (!string.IsNullOrEmpty(moduleId))
            {
                // Only fields that define a non-empty dataformat are returned; a null or empty
                // moduleId skips the query and returns null.
                sb = @"select fieldname,dataformat from p_systemwordbooktab zsc where zsc.tab=@moduleId and isnull(dataformat,'')<>''";
            }
            if (!String.IsNullOrEmpty(sb))
            {
                DataTable dt = dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@moduleId", moduleId, DbType.String)).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }
        /// <summary>
        /// 获取左表格下拉框列
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        private DataTable GetLeftGridLookupColumns(String moduleId)
        {
            if (!String.IsNullOrEmpty(moduleId))
            {
                // The two check-edit enum values are written into the SQL as integers. A field
                // qualifies when it has a TitleColor, when it has a complete lookup (fieldsql,
                // fieldsqlname and fieldsqlid all non-empty), or when it uses one of those
                // check-edit control types.
                String sb = String.Format("select fieldname,fieldsqltag FieldType,fieldsql,fieldsqlid valuemember,fieldsqlname displaymember,TitleColor fontcolor from p_systemwordbooktab zsc where zsc.tab=@moduleId and (isnull(TitleColor,'')<>'' or (isnull(fieldsql,'')<>'' and  isnull(fieldsqlname,'')<>'' and isnull(fieldsqlid,'')<>'' ) or  fieldsqltag={0} or  fieldsqltag={1})", (Int32)CusBaseControlTypes.byStringCheckEdit, (Int32)CusBaseControlTypes.byIntegerCheckEdit);
                DataTable dt = dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@moduleId", moduleId, DbType.String)).ToLowerColumnName();
                return dt;
            }
            else
                return null;
        }

        /// <summary>
        /// 根据表名获取自增列名
        /// </summary>
        /// <param name="tabname"></param>
        /// <returns></returns>
        private string GetIdentityColumn(string tabname)
        {
            // Strips surrounding whitespace and then CR/LF characters from the name; a null
            // tabname throws here.
            tabname = tabname.Trim().Trim("\r\n".ToCharArray());
            string dbo;
            // GetOtherDbOper chooses the operator to query and returns through dbo the table name
            // to use with it, and that name is what gets passed to the SQL.
            AdsOperater dboper = GetOtherDbOper(tabname, out dbo);
            string iSql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.columns " +
                  " WHERE TABLE_NAME=@tabname " +
                  "AND  COLUMNPROPERTY( OBJECT_ID(@tabname),COLUMN_NAME,'IsIdentity')=1";
            // A table with no identity column yields an empty string; otherwise the column name
            // comes back lower-cased.
            String id = (dboper.ExecuteScalar(iSql, dboper.GetParameter("@tabname", dbo, DbType.String)) ?? "").ToString().ToLower();
            return id;
        }
        /// <summary>
        /// 获取数据库上的主键列名
        /// </summary>
        /// <param name="tabname"></param>
        /// <returns></returns>
        private List<string> GetPrimaryKeyColumns(string tabname)
        {
            string dbo;
            AdsOperater dboper = GetOtherDbOper(tabname, out dbo);
            string sql = @"SELECT k.COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
                inner join INFORMATION_SCHEMA.TABLE_CONSTRAINTS t on k.CONSTRAINT_NAME=t.CONSTRAINT_NAME and k.CONSTRAINT_SCHEMA=t.CONSTRAINT_SCHEMA and k.TABLE_NAME=t.TABLE_NAME
                where t.CONSTRAINT_TYPE='PRIMARY KEY' and k.TABLE_NAME = PARSENAME(@tabname,1)";
            DataTable dt = dboper.ExecuteDataTable(sql, dboper.GetParameter("@tabname", dbo, DbType.String));
            // Each COLUMN_NAME value is turned into a string in result order; a table without a
            // primary key gives an empty list.
            List<Object> keys = dt.Rows.Cast<DataRow>().Select(row => row["COLUMN_NAME"]).ToList();
            List<string> result = new List<string>();
            foreach (var key in keys)
            {
                result.Add(key.ToString());
            }
            return result;
        }
        /// <summary>
        /// Builds the key list with GetPrimaryKeysArray and passes it to ListUtil.SJoin with "," as
        /// the separator.
        /// </summary>
        private string GetPrimaryKeysText(string tabname)
        {
            List<String> keyList = GetPrimaryKeysArray(tabname);
            return ListUtil.SJoin(keyList, ",");
        }
        /// <summary>
        /// 获取一张表的所有列
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        private DataTable GetTableColumns(string tablename)
        {
            string dbo;
            AdsOperater dboper = GetOtherDbOper(tablename, out dbo);
            // For the five xtype codes listed in the CASE, length is reported as 0 instead of
            // c.length. Default definitions come from syscomments, and identity and computed flags
            // come from sys.columns, joined by object id and column name.
            return dboper.ExecuteDataTable(@"Select c.name,c.xtype,case when xtype in (35,99,34,173,165) then 0 else c.length end length,c.isnullable,m.text,c.colstat,sc.is_identity isIdentity,sc.is_computed isComputed from syscolumns c
                left join syscomments m on c.cdefault=m.id
                left join sys.columns sc on sc.object_id=c.id and c.name=sc.name
                Where c.ID=OBJECT_ID(@tablename) ",
                dboper.GetParameter("@tablename", dbo.Trim("\r\n ".ToCharArray()), DbType.String));
        }

        /// <summary>
        /// 根据表名和列名获取C#中的类型
        /// </summary>
        /// <param name="tabName"></param>
        /// <param name="colName"></param>
        /// <returns></returns>
        private System.Type GetColumnType(string tabName, string colName)
        {
            string dbo;
            AdsOperater dboper = GetOtherDbOper(tabName, out dbo);
            // Reads the column's xtype for the table name returned by GetOtherDbOper and converts
            // the scalar with StructUtil.ToInt32.
            Int32 type = StructUtil.ToInt32(dboper.ExecuteScalar("Select xtype from syscolumns Where ID=OBJECT_ID(@tabName) and name=@colName",
                dboper.GetParameter("@tabName", dbo, DbType.String), dboper.GetParameter("@colName", colName, DbType.String)));
            // Only a positive xtype is mapped to a .NET type through PublicUtil.SqlxtypeToProType;
            // otherwise the method returns null.
            if (type > 0)
            {
                return PublicUtil.SqlxtypeToProType(type);
            }
            return null;
        }
        /// <summary>
        /// 获取菜单附件
        /// </summary>
        /// <param name="moduleId">菜单Id</param>
        /// <returns></returns>
        public DataTable GetModuleAttachments(String moduleId, Int32 id = 0)
        {
            // Rows with isVisible set are excluded; a NULL isVisible counts as visible. The module
            // query is ordered by orderid, and neither query uses ToLowerColumnName.
            string sb = "select id,orderid, attachname,unionmodule,unionvalue,attachtype,attachimg,unionCond,library,params from p_systemdlltabattach where isnull(isVisible,0)=0 and tab=@tab order by orderid";
            if (id > 0)
            {
                // A positive id ignores moduleId and loads that single attachment row, still only
                // if it is visible.
                sb = "select id,orderid, attachname,unionmodule,unionvalue,attachtype,attachimg,unionCond,library,params from p_systemdlltabattach where isnull(isVisible,0)=0 and id=@id";
                return dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            else
                return dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@tab", moduleId, DbType.String));
        }
        /// <summary>
        /// 获取卡片页数据
        /// </summary>
        /// <param name="moduleId">菜单ID</param>
        /// <param name="isMain">是否主卡片</param>
        /// <param name="mxId">当前明细行ID</param>
        /// <returns></returns>
        private DataTable GetCardData(String moduleId, bool? isMain, int mxId = 0, bool isBase = false, bool cellTpl = false)
        {
            // Placeholders: {0} is the extra card filter, {1} the parent table and {2} its key
            // column. Card and detail keys are compared as varchar(100) on both sides, and both
            // the card and its detail row must have visible=1.
            String sb = @"select c.groupname,c.groupvisible,cd.colid,cd.rowid,c.mxorderid mxid,cd.rowheight,cd.fieldwidth width,cd.splitline,cd.displaytext,cd.fontname,cd.colname,
                            cd.fontsize,cd.fcolor,cd.bcolor,cd.dbcolor,cd.dfcolor,cd.fbold,cd.fitalic,cd.fstrikeline,cd.lineHeight,
                            cd.RightAlign,cd.displayType,cd.condition displayCond,cd.textAlign from  p_systemCardDetailTab cd
                            inner join p_systemCardTab c on convert(varchar(100), cd.sourceKey)=convert(varchar(100),c.formkey)
                            inner join {1} p on convert(varchar(100), c.sourceKey)=convert(varchar(100),p.formkey)
                            where p.{2}=@tab and c.visible=1 and cd.visible=1 {0} order by c.orderid,cd.colid,cd.rowid,cd.orderid
                            ";
            String tj = "";
            // The main/detail card filter applies only when isMain is given and cellTpl is false.
            if (isMain != null && !cellTpl)
            {
                if ((bool)isMain)
                    tj = string.Format("and c.maincard={0}", 1);
                else
                    tj = string.Format("and c.maincard={0}", 0);
            }
            if (mxId != 0)
            {
                // A non-zero mxId replaces the whole filter built so far, so the maincard
                // condition is dropped and only cards for that detail row remain.
                tj = string.Format("and c.mxorderid='{0}'", mxId);
            }
            // Cell templates are the rows with a non-empty colname, other cards use rows with an
            // empty colname. E.g. isMain true, mxId 0, cellTpl false gives "and c.maincard=1 and
            // isnull(cd.colname,'')='' ".
            tj = string.Format("{0} and isnull(cd.colname,''){1}'' ", tj, cellTpl ? "<>" : "=");
            // isBase switches the parent between p_systemdlltab keyed by dllcoid and
            // p_systembilltype keyed by typeCode; @tab is compared with that key.
            sb = string.Format(sb, tj, isBase ? "p_systemdlltab" : "p_systembilltype", isBase ? "dllcoid" : "typeCode");

            DataTable dt = dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@tab", moduleId, DbType.String));
            return dt;
        }
        /// <summary>
        /// 获取卡片页数据
        /// </summary>
        /// <param name="moduleId">菜单ID</param>
        /// <returns></returns>
        private DataTable GetTaskCardData(String moduleId, bool isBase = false, bool cellTpl = false)
        {
            // Placeholders are ordered differently from GetCardData: {0} is the parent table, {1}
            // its key column and {2} the filter. A task card's sourceKey is 'TASK_' followed by
            // the parent's formkey.
            String sb = @"select c.groupname,c.groupvisible,cd.colid,cd.rowid,c.mxorderid mxid,cd.rowheight,cd.fieldwidth width,cd.splitline,cd.displaytext,cd.fontname,cd.colname,
                            cd.fontsize,cd.fcolor,cd.bcolor,cd.dbcolor,cd.dfcolor,cd.fbold,cd.fitalic,cd.fstrikeline,cd.lineHeight,
                            cd.RightAlign,cd.displayType,cd.condition displayCond,cd.textAlign from  p_systemCardDetailTab cd
                            inner join p_systemCardTab c on cd.sourceKey=c.formkey
                            inner join {0} p on c.sourceKey='TASK_'+convert(varchar(100), p.formkey)
                            where p.{1}=@tab and c.visible=1 and cd.visible=1 {2} order by c.orderid,cd.colid,cd.rowid,cd.orderid
                            ";
            String wh = "";
            if (cellTpl)
            {
                // Only cellTpl adds a colname filter (non-empty names). Otherwise every visible
                // detail row is returned, unlike GetCardData, which then requires an empty
                // colname.
                wh = " and isnull(cd.colname,'')<>'' ";
            }
            // isBase picks the parent table and key exactly as in GetCardData; there is no
            // main-card or detail-row filter here.
            sb = string.Format(sb, isBase ? "p_systemdlltab" : "p_systembilltype", isBase ? "dllcoid" : "typeCode", wh);

            DataTable dt = dbOperator.ExecuteDataTable(sb, dbOperator.GetParameter("@tab", moduleId, DbType.String));
            return dt;
        }
    }
}
