/*
 * Seeds and syncs desktop card layouts, reads a user's favorite links for a card, reads and writes
 * the *_weixin columns of p_employeetab, and lists pending notifications with system messages, all
 * through the shared dbOperator. Layout rows flow in two steps. CheckAndFillDesktopModuleMain
 * copies template items from P_SystemFirstPageSetTab into a module's P_SystemDllFirstPageTab as
 * disabled rows. CheckAndFillDesktopModuleOper copies only the module's enabled rows into an
 * operator's P_SystemDllOperFirstPageTab, so an item reaches operators only after the module fill
 * has run and the item has been enabled. The methods that read or write the *_weixin columns call
 * CheckClientUserTabProps first, so those columns exist before the SQL names them.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// Adds to the module every template item it lacks, matched by itemCode, and never updates
        /// rows already there, so a second call with the same dllcoid inserts nothing.
        /// </summary>
        public void CheckAndFillDesktopModuleMain(string dllcoid)
        {
            // Only itemCode is checked from this result; it is the set of codes the module already
            // holds.
            var sql = @"SELECT 
                          [itemCode]
                          ,[itemWidth]
                          ,[itemHeight]
                      FROM [P_SystemDllFirstPageTab] where [dllcoid]=@dllcoid";

            DataTable firstPageData = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String));

            // All template items with enableType -1 or 2 are candidates, whatever their own
            // enableFlag is.
            var commonsql = @"SELECT 
                          [itemCode]
                          ,[itemOrder]
                          ,[itemWidth]
                          ,[itemHeight]
                          ,[enableFlag]
                      FROM [P_SystemFirstPageSetTab] where enableType in (-1, 2)";

            DataTable commonFirstPageData = dbOperator.ExecuteDataTable(commonsql);

            foreach (DataRow item in commonFirstPageData.Rows)
            {
                string itemCode = item["itemCode"]?.ToString() ?? "";

                // DataTable.Select takes a filter expression, so quotes are doubled: code A'1
                // becomes the filter itemCode='A''1' instead of ending the literal early.
                DataRow[] rowlist = firstPageData.Select(string.Format("itemCode='{0}'", itemCode.Replace("'", "''")));
                // No match means the module has no row with this code, and only then is a row
                // inserted.
                if (rowlist.Count() == 0)
                {
                    string instsql = @"insert into P_SystemDllFirstPageTab (itemCode, itemOrder, itemWidth, itemHeight, enableFlag, dllcoid) values (@itemCode, @itemOrder, @itemWidth, @itemHeight, @enableFlag, @dllcoid)";
                    // The unboxing cast needs itemOrder to hold a non-null Int32; a DBNull width
                    // or height becomes "" through ToString. New rows always get enableFlag 0, not
                    // the template's flag.
                    int inscnt = dbOperator.ExecuteNonQuery(instsql,
                                            new DbParameter[]{
                                                dbOperator.GetParameter("@itemCode", itemCode, DbType.String),
                                                dbOperator.GetParameter("@itemOrder", (int)item["itemOrder"], DbType.Int32),
                                                dbOperator.GetParameter("@itemWidth", item["itemWidth"]?.ToString() ?? "", DbType.String),
                                                dbOperator.GetParameter("@itemHeight", item["itemHeight"]?.ToString() ?? "", DbType.String),
                                                dbOperator.GetParameter("@enableFlag", 0, DbType.Int32),
                                                dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String)
                        });
                }
            }
        }

        /// <summary>
        /// Rebuilds an operator's items only when some enabled module item is missing for that
        /// operator. Nothing changes when every enabled code is present, even if the operator still
        /// holds codes the module has since disabled.
        /// </summary>
        public void CheckAndFillDesktopModuleOper(string dllcoid, string userId)
        {
            var sql = @"SELECT 
                          [itemCode]
                          ,[itemWidth]
                          ,[itemHeight]
                      FROM [P_SystemDllOperFirstPageTab] where [dllcoid]=@dllcoid and [operatorId]=@userId";

            // operatorId is an int column, so the string userId is converted here and again in the
            // delete and inserts.
            DataTable operFirstPageData = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String), dbOperator.GetParameter("@userId", userId.ToInt32(), DbType.Int32));

            var commonsql = @"SELECT 
                        [itemCode]
                        ,[itemOrder]
                        ,[itemWidth]
                        ,[itemHeight]
                        ,[enableFlag]
                    FROM [P_SystemDllFirstPageTab] where [dllcoid]=@dllcoid and [enableFlag]=1";

            // Only rows with enableFlag=1 are copied, so rows just inserted with flag 0 by
            // CheckAndFillDesktopModuleMain do not reach operators yet.
            DataTable commonFirstPageData = dbOperator.ExecuteDataTable(commonsql, dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String));

            // Becomes true at the first missing code; the loop breaks because a single gap
            // triggers a full rebuild.
            bool needRedo = false;
            foreach (DataRow item in commonFirstPageData.Rows)
            {
                string itemCode = item["itemCode"]?.ToString() ?? "";
                DataRow[] rowlist = operFirstPageData.Select(string.Format("itemCode='{0}'", itemCode.Replace("'", "''")));

                if (rowlist.Count() == 0)
                {
                    needRedo = true;
                    break;
                }
            }

            if (needRedo)
            {
                // Deleting all of the operator's rows first stops the full re-copy from
                // duplicating codes. It also discards the operator's own order, sizes and flags
                // for this module.
                string delsql = @"delete from P_SystemDllOperFirstPageTab  where  dllcoid=@dllcoid and operatorId=@operatorId";
                // The delete and each insert run as separate calls. A failure partway leaves only
                // the rows inserted up to that point.
                dbOperator.ExecuteNonQuery(delsql,
                                            dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String),
                                            dbOperator.GetParameter("@operatorId", userId.ToInt32(), DbType.Int32)
                    );

                foreach (DataRow item in commonFirstPageData.Rows)
                {
                    string itemCode = item["itemCode"]?.ToString() ?? "";
                    string instsql = @"insert into P_SystemDllOperFirstPageTab (itemCode, itemOrder, itemWidth, itemHeight, enableFlag, dllcoid, operatorId) values (@itemCode, @itemOrder, @itemWidth, @itemHeight, @enableFlag, @dllcoid, @operatorId)";
                    // enableFlag comes from the module row, so it is 1 in every row inserted here.
                    int inscnt = dbOperator.ExecuteNonQuery(instsql,
                                            new DbParameter[]{
                                                dbOperator.GetParameter("@itemCode", itemCode, DbType.String),
                                                dbOperator.GetParameter("@itemOrder", (int)item["itemOrder"], DbType.Int32),
                                                dbOperator.GetParameter("@itemWidth", item["itemWidth"]?.ToString() ?? "", DbType.String),
                                                dbOperator.GetParameter("@itemHeight", item["itemHeight"]?.ToString() ?? "", DbType.String),
                                                dbOperator.GetParameter("@enableFlag", (int)item["enableFlag"], DbType.Int32),
                                                dbOperator.GetParameter("@dllcoid", dllcoid, DbType.String),
                                                dbOperator.GetParameter("@operatorId", userId.ToInt32(), DbType.Int32)
                        });
                }
            }
        }



        /// <summary>
        /// 得到我的收藏
        /// </summary>
        /// <returns></returns>
        public virtual DataTable GetDeskTopCommonUse(int cardId, string userId)
        {
            // Default query, used for cardId >= 0. The recursive CTE builds the menu tree. Roots
            // have a two-character MenuStruct in subsystems with UseEd=1 and visible=0. Each
            // child's parent id is its own id minus the last two characters, so SubSysId 5 with
            // MenuStruct 0102 gets id 5_0102 and parent 5_01. The inner join to tmenu keeps only
            // favorites whose menu hangs from such a root. dllfilename1 overrides dllfilename;
            // href is ObjDll only when it contains www, otherwise #. needcount is 1 when either
            // countsql is non-empty, and rows without a file name or dllcoid are dropped.
            string sql = @"WITH tmenu(id,MenuCaption,ParentId,menuid,SubSysId,level)
                        as
                        (
                            SELECT  convert(varchar(50), menu.SubSysId)+'_'+ MenuStruct id,MenuCaption,CONVERT(varchar(50), -CONVERT(int, menu.SubSysId)) ParentId,menu.menuid,menu.SubSysId,1 level FROM p_formmenuconfigtab menu
                            inner join P_SubSystemTab sub on menu.SubSysId=sub.SubSysId and  ISNULL(UseEd,0)=1 and ISNULL(visible,0)=0 
                            where  LEN(menustruct)=2 and isnull(menu.SeriesId, 1)=1 and ISNULL(menu.UseFlag,1)=1 
                            UNION ALL  
                            SELECT convert(varchar(50), a.SubSysId)+'_'+A.MenuStruct id, A.MenuCaption,CONVERT(varchar(50),convert(varchar(50), a.SubSysId)+'_'+  SUBSTRING(a.MenuStruct,1,case when LEN(a.MenuStruct)>2 then LEN(a.MenuStruct)-2 else 0 end)) ParentId,a.MenuId,a.SubSysId ,b.level+1 FROM p_formmenuconfigtab A,tmenu b   
                            where LEN(a.MenuStruct)>2 and ISNULL(UseFlag,1)=1 and convert(varchar(50), a.SubSysId)+'_'+ SUBSTRING(a.MenuStruct,1,case when  LEN(a.MenuStruct)>2 then LEN(a.MenuStruct)-2 else 0 end) = b.id and a.SubSysId=b.SubSysId
                        )
                         select * from (
                            select pfmc.serverId, case when isnull(pfmc.dllfilename1,'')='' then pfmc.dllfilename else pfmc.dllfilename1 end dllfilename,case when CHARINDEX('www',pmt.ObjDll)>0 then pmt.objdll else '#' end href,pmt.id,
                            pmt.DllShowCaption text,pmt.LMenuid menuid,pmt.Lsubsysid subsysid,
                            isnull(pfmc.UrlParams,isnull(psdt.dllcoid,psdtp.typeCode)) dllcoid,psdt.dlltype,
                            case when isnull(cast(psdt.countsql as varchar),isnull(cast(psdtp.countsql as varchar),''))='' then 0 else 1 end needcount 
                            from P_MessageToolLinkDllTab pmt
                            inner join tmenu lm on lm.menuid=pmt.lmenuid
                            inner join p_formmenuconfigtab pfmc on pmt.Lmenuid=pfmc.menuid
                            left join p_systemdlltab psdt on pfmc.urlparams=psdt.dllcoid and isnull(pfmc.UrlParams,'') !=''
                            left join p_systembilltype psdtp on pfmc.urlparams=psdtp.typeCode and isnull(pfmc.UrlParams,'') !=''
                            where EmployeeID=@userId and pmt.cardId=@cardId and (isnull(pfmc.targetmode,0)=0 or pfmc.targetmode=3)
                        ) a where isnull(dllfilename,'')<>'' and isnull(dllcoid,'')<>'' ";
            // Negative card ids replace the query text and skip the menu tree.
            if (cardId < 0)
            {
                #region 顶级的
                // Card -99 reads links straight from P_MessageToolLinkDllTab with no employee
                // filter, so every user gets the same rows. dlltype is empty and serverId and
                // needcount are fixed at 0.
                if (cardId == -99)
                {
                    sql = @"select pmt.objdll dllfilename,case when CHARINDEX('www',pmt.ObjDll)>0 then pmt.objdll else '#' end href,pmt.id,
                                pmt.DllShowCaption text,pmt.LMenuid menuid,pmt.Lsubsysid subsysid,
                                pmt.dllcoid dllcoid,'' dlltype,
                                0 needcount ,0 serverId
                                from P_MessageToolLinkDllTab pmt
                                where   pmt.cardId='-99' and isnull(objdll,'')<>'' and isnull(dllcoid,'')<>'' ";
                }
                else
                {
                    // Other negative ids keep the default projection and filters without the tmenu
                    // join, so favorites are not limited to menus reachable in the tree. DISTINCT
                    // folds duplicate rows from the joins, and pmt.id is not returned here.
                    sql = @"select * from (                                
                        select distinct pfmc.serverId,  case when isnull(pfmc.dllfilename1,'')='' then pfmc.dllfilename else pfmc.dllfilename1 end dllfilename,case when CHARINDEX('www',pmt.ObjDll)>0 then pmt.objdll else '#' end href,
                        pmt.DllShowCaption text,pmt.LMenuid menuid,pmt.Lsubsysid subsysid,
                        isnull(pfmc.UrlParams,isnull(psdt.dllcoid,psdtp.typeCode)) dllcoid,psdt.dlltype,
                        case when isnull(cast(psdt.countsql as varchar),isnull(cast(psdtp.countsql as varchar),''))='' then 0 else 1 end needcount 
                        from P_MessageToolLinkDllTab pmt
                        --inner join tmenu lm on lm.menuid=pmt.lmenuid
                        inner join p_formmenuconfigtab pfmc on pmt.Lmenuid=pfmc.menuid
                        left join p_systemdlltab psdt on pfmc.urlparams=psdt.dllcoid and isnull(pfmc.UrlParams,'') !=''
                        left join p_systembilltype psdtp on pfmc.urlparams=psdtp.typeCode and isnull(pfmc.UrlParams,'') !=''
                        where EmployeeID=@userId and pmt.cardId=@cardId and (isnull(pfmc.targetmode,0)=0 or pfmc.targetmode=3)
                    ) a where isnull(dllfilename,'')<>'' and isnull(dllcoid,'')<>'' ";
                }
                #endregion
            }
            // Both parameters are passed whatever text was chosen; the -99 text names neither.
            // userId is sent as a string to match EmployeeID.
            DataTable DT = dbOperator.ExecuteDataTable(sql,
                           dbOperator.GetParameter("@userId", userId, DbType.String),
                            dbOperator.GetParameter("@cardId", cardId, DbType.Int32)
            );


            return DT;
        }

        /// <summary>
        /// 从客户端库中得到用户信息（微信用）
        /// </summary>
        /// <returns></returns>
        public DataTable GetUserWXInfoFromClient(string userid)
        {
            string sql;

            DataTable dt;

            // Runs the column check first because the select names the *_weixin columns, which a
            // database without them would reject.
            CheckClientUserTabProps();

            // Returns the stored Password as well; an unknown id yields an empty table.
            sql = @"select [EmployeeId], [Password], [EmployeeName], openid_weixin, company_code_weixin, company_name_weixin from [p_employeetab] where [EmployeeId]=@userid";
            dt = dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@userid", userid, DbType.String));

            return dt;
        }

        public DataTable GetUserInfoFromClient(string username, string password)
        {
            string sql;

            DataTable dt;

            // Both values must match as stored; an empty table means no employee has that name and
            // password.
            sql = @"select [EmployeeId], [Password], [EmployeeName] from [p_employeetab] where [Password]=@password and EmployeeName=@username";
            dt = dbOperator.ExecuteDataTable(sql,
                        dbOperator.GetParameter("@password", password, DbType.String),
                        dbOperator.GetParameter("@username", username, DbType.String));

            return dt;
        }

        public void CheckClientUserTabProps()
        {
            string sql;

            // Each ALTER runs only when col_length returns null, that is when the column is
            // absent, so repeated calls change nothing once all three columns exist.
            sql = @"if col_length('p_employeetab', 'openid_weixin') is null
                                 exec('alter table p_employeetab add openid_weixin varchar(200)');
                            if col_length('p_employeetab', 'company_code_weixin') is null
                                 exec('alter table p_employeetab add company_code_weixin varchar(50)');
                            if col_length('p_employeetab', 'company_name_weixin') is null
                                 exec('alter table p_employeetab add company_name_weixin varchar(200)');";
            dbOperator.ExecuteNonQuery(sql, true);
        }

        public int UpdateClientUserTab(int userid, string openid, string company_code, string company_name)
        {
            string sql;

            int cnt;

            // Ensures the columns exist before the update names them.
            CheckClientUserTabProps();

            // Returns the affected row count, so 0 means no employee has that id.
            sql = @"update p_employeetab set openid_weixin=@openid, company_code_weixin=@companyCode, company_name_weixin=@companyName where EmployeeId=@userid;";
            cnt = dbOperator.ExecuteNonQuery(sql,
                        dbOperator.GetParameter("@openid", openid, DbType.String),
                        dbOperator.GetParameter("@companyCode", company_code, DbType.String),
                        dbOperator.GetParameter("@companyName", company_name, DbType.String),
                        dbOperator.GetParameter("@userid", userid, DbType.Int32));

            return cnt;
        }

        public int UnBindClientUserTab(int userid)
        {
            string sql;

            int cnt;

            CheckClientUserTabProps();

            // Unbinding writes empty strings rather than NULL, so readers see '' in all three
            // columns afterwards.
            sql = @"update p_employeetab set openid_weixin='', company_code_weixin='', company_name_weixin='' where EmployeeId=@userid;";
            cnt = dbOperator.ExecuteNonQuery(sql,
                        dbOperator.GetParameter("@userid", userid, DbType.Int32));

            return cnt;
        }

        public DataTable GetAuditMsgTab(string userId = "")
        {
            // An empty or null userId adds no filter, so notifications and messages for all users
            // are returned.
            string w1A = string.IsNullOrEmpty(userId) ? "" : "and a.UserId=@userId";
            string w1B = string.IsNullOrEmpty(userId) ? "" : "and NoticeUserID=@userId";
            // Unions two sources by column position. t1 holds the latest 100 pending
            // notifications: status 0, non-zero Cnt1 and a bill id. Its text reads like
            // [Orders]=>SO001 followed by msg. t2 holds the latest 100 undeleted messages; there
            // NoticeUserID fills UserId, CreateDate fills OperateDate, Title fills modulename and
            // MsgDetail fills keyvalue. tablecode is 1 or 2 to mark the source. The outer TOP 100
            // keeps the newest rows overall. dllname prefers the notification's file, then the
            // menu's dllfilename1, then its DllFileName. hasSearch comes from the module row when
            // the menu's UrlParams matched one, otherwise from the bill type.
            var sql = string.Format(@"select top 100 * from (select * from (select distinct top 100 '['+b.MenuCaption+']'+'=>'+isnull(a.billdocument_id,'')+msg as AuditMessages,
                a.UserId, a.Created as OperateDate,a.id,a.messid,a.DLLCoid moduleid,Cnt1 num, case when isnull(a.DllFileName,'')<>'' then  a.DllFileName when isnull(b.dllfilename1,'')='' then b.DllFileName  else b.dllfilename1 end  dllname,b.MenuCaption modulename
                ,billdocument_id keyvalue,stepcode ,ISNULL(MenuMode_Mobile,0) menumode,b.menuid,
                case when ISNULL(c.DllCoid,'')='' 
                then isnull(d.defaultShowSearch,0)
                else isnull(c.defaultShowSearch,0) 
                end hasSearch,
                1 tablecode,a.templetename tplname
                from p_systemNotification a with(nolock)
                inner join P_FormMenuConfigTab b  with(nolock) ON ISNULL(a.menuid,0)=b.MenuId  
                LEFT JOIN p_systemdlltab c with(nolock) ON b.UrlParams = c.DllCoid
                LEFT JOIN p_systembilltype d with(nolock) ON b.UrlParams = d.typeCode 

                where isnull(a.billdocument_id,'')<>'' and isnull(a.status,0)=0 
                and isnull(a.Cnt1,0)<>0 {0} order by a.Created desc
                ) t1
                union all
                select * from (select top 100 Msg, NoticeUserID, CreateDate, id,1 messid,DllCoid,0 num,'' dllname,Title,MsgDetail,0 stepcode,0 menumode,0 menuid,0 hasSearch,
                2 tablecode,templetename tplname
                from p_systemMessageTab with(nolock) where   DeleteFlag=0 {1}  order by CreateDate desc
                ) t2
                ) cc order by OperateDate desc", w1A, w1B);

            DataTable dt;
            // Without a userId the text holds no @userId, so it runs with no parameters.
            if (string.IsNullOrEmpty(userId))
            {
                dt = dbOperator.ExecuteDataTable(sql, true);
            }
            else
                dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@userId", userId, DbType.String));

            return dt;
        }
    }
}
