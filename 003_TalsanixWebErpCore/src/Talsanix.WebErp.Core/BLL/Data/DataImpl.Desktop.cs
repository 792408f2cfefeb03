/*
 * Reads desktop layout data for the first page: the item catalogue, each operator's personal
 * desktop items, the per-module workbench items, and a quick menu search. Every method runs one
 * parameterised SQL text through the inherited dbOperator and returns the resulting DataTable.
 * Nothing is shared between calls, so they can be called in any order. Personal and per-module
 * rows override catalogue defaults column by column. Items are filtered by an enable type and an
 * optional comma-separated privilege list of user names.
 */
using System;
using System.Web;
using System.Data;
using System.Data.Common;


using Talsanix.Data.ADO.Util;

using Talsanix.Web.Core.Util;

using Talsanix.WebErp.Core.BLL.Impl;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {

        #region 桌面第一页

        /// <summary>
        /// 获取桌面栏
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public DataTable GetBSDesktopItemList(string userId, string userName)
        {
            // Any exception is rethrown unchanged, so callers see the original database error and
            // its stack trace.
            try
            {
                // Personal size and position values win over catalogue defaults, e.g. a.itemWidth
                // NULL and b.itemWidth 4 gives 4. enableType -1 or 1 limits this to
                // personal-desktop items. Rows with deleted NULL or not 1 are kept. The privilege
                // test wraps both sides in commas so only whole names match: user u1 against list
                // "u12,u3" searches ",u1," in ",u12,u3," and is excluded, while an empty list
                // admits everyone.
                var sql = @"SELECT a.[id]
                  ,a.[operatorId]
                  ,a.[itemCode]
                  ,ISNULL(a.[itemRowNo], b.[itemRowNo]) [itemRowNo]
                  ,isnull( a.[itemOrder], b.[itemOrder]) [itemOrder]
                  ,ISNULL(a.[itemWidth], b.[itemWidth]) [itemWidth]
                  ,ISNULL(a.[itemHeight], b.[itemHeight]) [itemHeight]
                  ,a.[enableFlag]

	              ,b.[itemTemplate]
	              ,b.[itemTitle]
                  ,b.[itemIMG]
                  ,b.[itemType]
                  ,b.[itemTypeFull]
                  ,b.[itemDataSource]
                  ,b.[itemLinked]
                  ,b.[itemPrivilege]
              FROM [P_SystemOperFirstPageTab] a
              inner join [P_SystemFirstPageSetTab] b on
              a.itemCode=b.itemCode where isnull(a.itemCode, '') <> ''
                and  b.enableType in (-1, 1)
                and (isnull(a.[deleted], 1) <> 1 or a.[deleted] is null)
                and  b.[enableFlag]=1 and  a.[enableFlag]=1 
                and (isnull(b.itemPrivilege,'')='' or charIndex(','+@userName+',',','+b.itemPrivilege+',')>0 )
                and a.[operatorId]=@userId";


                // userName feeds only the privilege filter and userId selects the operator's rows;
                // both are bound as string parameters.
                return this.dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@userName", userName, DbType.String),
                    dbOperator.GetParameter("@userId", userId, DbType.String));
            }
            catch (Exception ex)
            {
                // Rethrow without wrapping so the caller handles the failure.
                throw;
            }
        }

        /// <summary>
        /// 组件工作台栏
        /// </summary>
        /// <param name="dllcoid"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public DataTable GetBSDesktopModuleItemList(string dllcoid, string userId)
        {
            // Same pass-through error handling as the other readers in this file.
            try
            {
                // Like the personal desktop query, but the operator rows come from the per-module
                // table, and enableType -1 or 2 picks workbench items. The c join supplies
                // queryField and condition for the module. Because the WHERE clause requires
                // c.enableFlag = 1, only items with an enabled c row for the same itemCode and
                // dllcoid are returned. No privilege filter is applied here.
                var sql = @"SELECT a.[id]
                  ,a.[dllcoid]
                  ,a.[itemCode]
                  ,ISNULL(a.[itemRowNo], b.[itemRowNo]) [itemRowNo]
                  ,isnull( a.[itemOrder], b.[itemOrder]) [itemOrder]
                  ,ISNULL(a.[itemWidth], b.[itemWidth]) [itemWidth]
                  ,ISNULL(a.[itemHeight], b.[itemHeight]) [itemHeight]
                  ,a.[enableFlag]

	              ,b.[itemTemplate]
	              ,b.[itemTitle]
                  ,b.[itemIMG]
                  ,b.[itemType]
                  ,b.[itemTypeFull]
                  ,b.[itemDataSource]
                  ,b.[itemLinked]
                  ,b.[itemPrivilege]

                  ,c.[queryField]
                  ,c.[condition]
                    
              FROM [P_SystemDllOperFirstPageTab] a
              inner join [P_SystemFirstPageSetTab] b on
              a.itemCode=b.itemCode
                
              left join [P_SystemDllFirstPageTab] c on
                a.itemCode=c.itemCode and a.dllcoid = c.dllcoid

            where isnull(a.itemCode, '') <> ''
                and b.enableType in (-1, 2)
                and (isnull(a.[deleted], 1) <> 1 or a.[deleted] is null)
                and  b.[enableFlag]=1 and  a.[enableFlag]=1 and c.[enableFlag]=1
                and a.[dllcoid]=@dllcoid
                and a.[operatorId]=@userId";


                // dllcoid scopes both the operator rows and the c join; userId picks the operator.
                return this.dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String),
                    dbOperator.GetParameter("@userId", userId, DbType.String));
            }
            catch (Exception ex)
            {
                // Rethrown as is.
                throw;
            }
        }

        /// <summary>
        /// 获取桌面管理基础数据
        /// </summary>
        /// <returns></returns>
        public DataTable GetBSDesktopAdminBase()
        {
            // Exceptions pass straight through to the caller.
            try
            {
                // Returns the whole catalogue, with every enable state and type, ordered by id for
                // the admin screen; nothing is filtered or overridden.
                var sql = @"SELECT [id]
                          ,[itemCode]
                          ,[itemTitle]
                          ,[itemIMG]
                          ,[itemRowNo]
                          ,[itemOrder]
                            ,[itemWidth]
                            ,[itemHeight]
                          ,[itemType]
                          ,[itemDataSource]
                          ,[itemLinked]
                          ,[itemPrivilege]
                            ,[enableFlag]
                            ,[enableType]
                          ,[operateDate]
                          ,[operatorName]
                          ,[itemTemplate]
                          ,[itemTypeFull]
                      FROM [P_SystemFirstPageSetTab] order by id";

                // No parameters: the SQL is fixed.
                return this.dbOperator.ExecuteDataTable(sql);
            }
            catch (Exception ex)
            {
                // Rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取个人桌面扩展
        /// </summary>
        /// <returns></returns>
        public DataTable GetBSDesktopExtend(string userId, string userName)
        {
            // Errors are not handled here.
            try
            {
                // The catalogue is the driving table, so every permitted personal-desktop item
                // appears even when the operator has no row; then the a columns are NULL. The
                // enableFlag case reports 1 when the personal row is marked deleted, otherwise the
                // personal flag or 0. Example: no personal row gives deleted NULL, so 0, and
                // enableFlag NULL becomes 0. Ordering by a.id places items without a personal row
                // first, since NULL sorts lowest ascending in SQL Server.
                var sql = @"SELECT a.[id]
                    ,a.[operatorId]
                    ,b.[itemCode]
                    ,isnull( a.[itemRowNo], b.[itemRowNo]) [itemRowNo]
                    ,isnull( a.[itemOrder], b.[itemOrder]) [itemOrder]
                    ,isnull( a.[itemWidth], b.[itemWidth]) [itemWidth]
                    ,isnull( a.[itemHeight], b.[itemHeight]) [itemHeight]
	                ,a.[itemLeft]
	                ,a.[itemTop]
                    ,case when isnull(a.[deleted],0)=1  then 1 else isnull(a.[enableFlag],0) end [enableFlag]
                    ,b.[itemTitle]
                    ,b.[itemTypeFull]

                    FROM [P_SystemFirstPageSetTab] b
                    left join [P_SystemOperFirstPageTab] a on a.itemCode=b.itemCode and a.operatorId=@userId
                    
                    where b.enableType in (-1, 1) and (isnull(b.itemPrivilege,'')='' or charIndex(','+@userName+',',','+b.itemPrivilege+',')>0 )
                    order by a.id";


                // The same userId filters inside the join condition, not in WHERE, which keeps
                // unmatched catalogue rows.
                return this.dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@userId", userId, DbType.String),
                dbOperator.GetParameter("@userName", userName, DbType.String));
            }
            catch (Exception ex)
            {
                // Rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取操作员的桌面组件栏
        /// </summary>
        /// <returns></returns>
        public DataTable GetDesktopModuleOper(string userId, string dllcoid)
        {
            // Exceptions go to the caller unmodified.
            try
            {
                // Drives from the module's item table for dllcoid, requiring a matching catalogue
                // entry of enableType -1 or 2 for title and type. The operator's per-module row is
                // left joined, so module items without operator customisation still appear with
                // NULL id and position and enableFlag 0. The enableFlag case and the ordering
                // behave as in GetBSDesktopExtend. Unlike that query, no privilege filter applies.
                var sql = string.Format(@"SELECT a.[id]
                    ,a.[operatorId]
                    ,b.[itemCode]
                    ,isnull( a.[itemRowNo], b.[itemRowNo]) [itemRowNo]
                    ,isnull( a.[itemOrder], b.[itemOrder]) [itemOrder]
                    ,isnull( a.[itemWidth], b.[itemWidth]) [itemWidth]
                    ,isnull( a.[itemHeight], b.[itemHeight]) [itemHeight]
	                ,a.[itemLeft]
	                ,a.[itemTop]
                    ,case when isnull(a.[deleted],0)=1  then 1 else isnull(a.[enableFlag],0) end [enableFlag]
                    ,b1.[itemTitle]
                    ,b1.[itemTypeFull]
                    ,b.[queryField]
                    ,b.[condition]

	                from [P_SystemDllFirstPageTab]  b
	                inner join [P_SystemFirstPageSetTab] b1 on b.itemCode=b1.itemCode and b1.enableType in (-1, 2)
	                left join [P_SystemDllOperFirstPageTab] a on a.itemCode=b.itemCode and a.dllcoid=b.dllcoid and a.operatorid=@operatorId
	                where b.dllcoid=@dllcoid and b.enableFlag=1 
	                order by a.id");


                // The operator id is converted with ToInt32 and bound as Int32 here, unlike the
                // other methods, which bind userId as a string.
                return this.dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@operatorId", userId.ToInt32(), DbType.Int32),
                    dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String));
            }
            catch (Exception ex)
            {
                // Rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取快捷查询
        /// </summary>
        /// <returns></returns>
        public DataTable GetDeskQueryResult(string queryText)
        {
            // Errors propagate to the caller.
            try
            {
                // The script branches on whether p_systemSearchTextTab exists as a user table;
                // both branches return the same 12 columns. The recursive CTE walks the menu tree.
                // Roots have a two-character MenuStruct under a used, visible subsystem. A child's
                // parent key drops the last two characters: SubSysId 3 and MenuStruct "0102" gives
                // id "3_0102" and parent "3_01". Only menus reachable from such a root qualify.
                // Matching is by substring on urlparams, caption or P_GetPy(caption). When the
                // table exists, up to 50 of its SYSTEM_MENU rows are appended; SELECT * relies on
                // that table's column order matching.
                var sql = @"
            if exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemSearchTextTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) 
            begin 
               WITH tmenu(id,ParentId,menuid,SubSysId,level)
                as
                (
                    SELECT  convert(varchar(50), menu.SubSysId)+'_'+ MenuStruct id,CONVERT(varchar(50), -CONVERT(int, menu.SubSysId)) ParentId,menu.menuid,menu.SubSysId,1 level FROM p_formmenuconfigtab menu
                    inner join P_SubSystemTab sub on menu.SubSysId=sub.SubSysId and  ISNULL(UseEd,0)=1 and  ISNULL(visible,0)=0 
                    where ISNULL(UseFlag,1)=1 and LEN(menustruct)=2
                    UNION ALL  
                    SELECT convert(varchar(50), a.SubSysId)+'_'+A.MenuStruct id,CONVERT(varchar(50),convert(varchar(50), a.SubSysId)+'_'+  SUBSTRING(a.MenuStruct,1,case when LEN(a.MenuStruct)>2 then LEN(a.MenuStruct)-2 else 0 end)) ParentId,a.MenuId,a.SubSysId ,b.level+1 FROM p_formmenuconfigtab A,tmenu b   
                    where LEN(a.MenuStruct)>2 and ISNULL(UseFlag,1)=1 and convert(varchar(50), a.SubSysId)+'_'+ SUBSTRING(a.MenuStruct,1,case when  LEN(a.MenuStruct)>2 then LEN(a.MenuStruct)-2 else 0 end) = b.id and a.SubSysId=b.SubSysId
                )
                   select pm.menuid id,'SYSTEM_MENU' keyvalue,
                  urlparams src_modid,menuCaption	src_modtitle,urlparams	target_modid,menuCaption target_modtitle,case when isnull(dllfilename1,'')='' then DllFileName else dllfilename1 end target_dllname,'MENU'	key_fieldname,'功能模块' key_fieldcnname, menuCaption key_context,getdate() operatedate,'管理员' operatorname
                    from p_formmenuconfigtab pm
                    inner join tmenu tm on pm.menuid=tm.menuid
                    inner join P_SubSystemTab s on pm.subsysid=s.subsysid and s.useed=1 and  ISNULL(s.visible,0)=0 
                    inner join v_systemdlltab  v on pm.urlparams=v.dllcoid
                    where isnull(pm.urlparams,'')<>'' and (ISNULL(pm.dllfilename1,'')<>'' or ISNULL(pm.dllfilename,'')<>'') and (isnull(pm.targetmode,0)=0 or pm.targetmode=3) and isnull(pm.useFlag,1)=1
                    and (pm.urlparams like ('%' + @queryText +'%') OR pm.menuCaption like ('%' + @queryText +'%') OR dbo.P_GetPy(pm.menuCaption) like ('%' + @queryText +'%'))
                union all
                     select top 50 * from p_systemSearchTextTab  where keyvalue='SYSTEM_MENU' 
               and   ( key_context like ('%' + @queryText +'%') OR dbo.P_GetPy(key_context) like ('%' + @queryText +'%')
                            or target_modid like ('%' + @queryText +'%')  or src_modid like ('%' + @queryText +'%') )
              
            end
            else 
            begin
                WITH tmenu(id,ParentId,menuid,SubSysId,level)
				as
				(
					SELECT  convert(varchar(50), menu.SubSysId)+'_'+ MenuStruct id,CONVERT(varchar(50), -CONVERT(int, menu.SubSysId)) ParentId,menu.menuid,menu.SubSysId,1 level FROM p_formmenuconfigtab menu
					inner join P_SubSystemTab sub on menu.SubSysId=sub.SubSysId and  ISNULL(UseEd,0)=1 and  ISNULL(visible,0)=0 
					where ISNULL(UseFlag,1)=1 and LEN(menustruct)=2
					UNION ALL  
					SELECT convert(varchar(50), a.SubSysId)+'_'+A.MenuStruct id,CONVERT(varchar(50),convert(varchar(50), a.SubSysId)+'_'+  SUBSTRING(a.MenuStruct,1,case when LEN(a.MenuStruct)>2 then LEN(a.MenuStruct)-2 else 0 end)) ParentId,a.MenuId,a.SubSysId ,b.level+1 FROM p_formmenuconfigtab A,tmenu b   
					where LEN(a.MenuStruct)>2 and ISNULL(UseFlag,1)=1 and convert(varchar(50), a.SubSysId)+'_'+ SUBSTRING(a.MenuStruct,1,case when  LEN(a.MenuStruct)>2 then LEN(a.MenuStruct)-2 else 0 end) = b.id and a.SubSysId=b.SubSysId
				)
                select pm.menuid id,'SYSTEM_MENU' keyvalue,
                urlparams src_modid,menuCaption	src_modtitle,urlparams	target_modid,menuCaption target_modtitle,case when isnull(dllfilename1,'')='' then DllFileName else dllfilename1 end target_dllname,'MENU'	key_fieldname,'功能模块' key_fieldcnname, menuCaption key_context,getdate() operatedate,'管理员' operatorname
                from p_formmenuconfigtab pm
                inner join tmenu tm on pm.menuid=tm.menuid
                inner join P_SubSystemTab s on pm.subsysid=s.subsysid and s.useed=1 and  ISNULL(s.visible,0)=0 
              --  inner join v_systemdlltab  v on pm.urlparams=v.dllcoid
                where isnull(pm.urlparams,'')<>'' and (ISNULL(pm.dllfilename1,'')<>'' or ISNULL(pm.dllfilename,'')<>'') and (isnull(pm.targetmode,0)=0 or pm.targetmode=3) and isnull(pm.useFlag,1)=1
                and (pm.urlparams like ('%' + @queryText +'%') OR pm.menuCaption like ('%' + @queryText +'%') OR dbo.P_GetPy(pm.menuCaption) like ('%' + @queryText +'%'))
            end ";
                // One parameter serves every LIKE in both branches; it is wrapped in % on the SQL
                // side, so it is passed without wildcards.
                return this.dbOperator.ExecuteDataTable(sql,
                  dbOperator.GetParameter("@queryText", queryText, DbType.String));
            }
            catch (Exception ex)
            {
                // Rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取个人桌面组件左侧栏
        /// </summary>
        /// <returns></returns>
        public DataTable GetDesktopModuleLeft()
        {
            // Exceptions are not caught for handling.
            try
            {
                // Lists each module code that has at least one workbench item, once, skipping NULL
                // and empty codes.
                var sql = "SELECT distinct [dllcoid]  FROM [P_SystemDllFirstPageTab] where isnull(dllcoid, '')<>''";
                // Returns a one-column table.
                return this.dbOperator.ExecuteDataTable(sql);
            }
            catch (Exception ex)
            {
                // Rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// 获取个人桌面组件主界面
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="dllcoid"></param>
        /// <returns></returns>
        public DataTable GetDesktopModuleMain(string userId, string userName, string dllcoid)
        {
            // Failures propagate unchanged.
            try
            {
                // Catalogue-driven like GetBSDesktopExtend, but joined to the module defaults for
                // dllcoid instead of a personal table. Every permitted workbench item (enableType
                // -1 or 2) appears. Items not yet assigned to the module have NULL id, position,
                // queryField and condition, and enableFlag 0. Assigned ones report 1 when deleted,
                // otherwise their own flag. The privilege check uses the same comma-wrapped
                // whole-name match.
                var sql = @"
                SELECT a.[id]
                ,a.[dllcoid]
                ,b.[itemCode]
                ,isnull( a.[itemRowNo], b.[itemRowNo]) [itemRowNo]
                ,isnull( a.[itemOrder], b.[itemOrder]) [itemOrder]
                ,isnull( a.[itemWidth], b.[itemWidth]) [itemWidth]
                ,isnull( a.[itemHeight], b.[itemHeight]) [itemHeight]
	            ,a.[itemLeft]
	            ,a.[itemTop]
                ,case when isnull(a.[deleted],0)=1  then 1 else isnull(a.[enableFlag],0) end [enableFlag]
                ,b.[itemTitle]
                ,b.[itemTypeFull]
                ,a.[queryField]
                ,a.[condition]

                FROM [P_SystemFirstPageSetTab] b
                left join [P_SystemDllFirstPageTab] a on a.itemCode=b.itemCode and a.[dllcoid]=@dllcoid
                where b.enableType in (-1, 2)  and (isnull(b.itemPrivilege,'')='' or charIndex(','+@userName+',',','+b.itemPrivilege+',')>0 )";

                // Only dllcoid and userName are bound; dllcoid goes into the join condition so
                // that unassigned catalogue items survive the left join.
                return this.dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String),
                dbOperator.GetParameter("@userName", userName, DbType.String));
            }
            catch (Exception ex)
            {
                // Rethrown unchanged.
                throw;
            }
        }

        #endregion
    }
}
