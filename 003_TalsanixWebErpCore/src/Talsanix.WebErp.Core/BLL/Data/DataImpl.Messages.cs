/*
 * Reads a user's pending approval counts, notifications and messages for the home page, and marks
 * them as read or confirmed, all through SQL run on dbOperator. GetNotification counts unfinished
 * bill-flow steps per module for a user; it checks once whether the view has optional columns and
 * keeps the answer in static flags. GetAuditMsgTab1 keeps every user's notifications in a cache
 * for 20 seconds and reloads it on a background thread. Each cached row carries a tablecode and
 * id, and SeeOneAuditMsg uses those to pick the table to update. SeeAllAuditMsg clears both
 * sources for a user, GetAuditMsgTabSimple builds a push list that skips items already in the
 * history table, and ComfirmMsg and GetMsg handle confirmations and cloud message lookups.
 */
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core;
using Talsanix.WebErp.Core.BLL.Impl;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Talsanix.Web.Core.BLL;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        #region 获取首页消息接口
        /// <summary>
        /// 判断是否是多级审核单据通知
        /// </summary>
        /// <returns></returns>
        [LogBll(IntentCode.DataImpl_CheckIsMulitAudit)]
        public bool CheckIsMulitAudit()
        {
            // The setting is read again on every call. GetNotification uses the result to decide
            // whether to hide bills the user has already approved.
            return StructUtil.ToBoolean(dbOperator.GetSingleConfig("checkIsMulitAuditset"));
        }

        /// <summary>
        /// Null means the view has not been checked for a serverId column yet. After the first
        /// check, every instance reuses the stored true or false.
        /// </summary>
        public static bool? HasServerIdCol { get; set; }
        /// <summary>
        /// Same three states as HasServerIdCol, but for the targetdllcoid and targetdllname columns
        /// of the view.
        /// </summary>
        public static bool? HasMenuModule { get; set; }

        [LogBll(IntentCode.DataImpl_GetRoles)]
        public DataTable GetRoles()
        {
            // Returns every column of every role row; no parameters are bound.
            return dbOperator.ExecuteDataTable("select * from p_systemRoleTab", new DbParameter[]{
            
            });
        }
        public DataTable GetNotification(string username, bool oldMobile = false)
        {
            // The defaults produce a query that works on any schema: serverId becomes the literal
            // 0, and the other fragments are empty.
            string checkIsMulitAuditStr = "", serverId = "0", serverIdGroupStr = "", appendSelectModuleSql = "", appendSelectModuleQrySql = "";

            // 判断是否是多审核用户呢
            if (CheckIsMulitAudit())
            {
                // Commas are added around both sides so that only a whole list entry matches. For
                // example, user "an" against auditoperators "tom,ann" searches ",tom,ann," for
                // ",an," and finds nothing. The filter then hides bills this user has already
                // approved in a multi-level flow.
                checkIsMulitAuditStr = @"and CHARINDEX(','+@username+',',','+isnull(a.auditoperators,'')+',')<=0";
            }

            // 如果表单含有 服务器auto_id进行跳转单据详情
            if (HasServerIdCol == null)
            {
                // col_length returns null when the column is missing, so the scalar is 1 only if
                // the view has serverId. The result is stored so the catalog is queried once per
                // process.
                HasServerIdCol = StructUtil.ToBoolean(dbOperator.ExecuteScalar("select case when col_length('wms_billflowOperView', 'serverId') is null then 0 else  1 end",true));
            }
            // HasServerIdCol is a nullable bool, so the comparison with true is needed. When
            // serverId is selected it must also be added to the GROUP BY, or SQL Server rejects
            // the aggregate query.
            if (HasServerIdCol == true)
            {
                serverId = "a.serverId";
                serverIdGroupStr = ",serverId";
            }

            // 如果表单含有 模块dll跳转 可为空
            if (HasMenuModule == null)
            {
                // Same one-time column probe, here for the optional target-module columns.
                HasMenuModule = StructUtil.ToBoolean(dbOperator.ExecuteScalar("select case when col_length('wms_billflowOperView', 'targetdllcoid') is null then 0 else  1 end", true));
            }
            if (HasMenuModule == true)
            {
                // The real columns are both selected and grouped. Without the matching GROUP BY
                // entry, COUNT(1) would fail on the non-aggregated columns.
                appendSelectModuleSql = ",a.targetdllcoid,a.targetdllname";
                appendSelectModuleQrySql = ",a.targetdllcoid,a.targetdllname";
            }
            else
            {
                // Empty literals keep the outer query's xx.targetdllcoid and xx.targetdllname
                // valid. Literals need no GROUP BY entry, so appendSelectModuleQrySql stays empty.
                appendSelectModuleSql = ",'' targetdllcoid,'' targetdllname";
            }

            // The inner query counts the view rows per bill type for which the user is among the
            // operators. It keeps only rows whose step is not yet over, checking the bill-flow
            // table first and then the base-flow table, with 0 if neither has a row. The outer
            // query adds the search flag, taking the bill-type setting before the module setting.
            string sql = @"select xx.typecode as moduleid,ISNULL(xx.tot,0) as num,xx.dllfilename dllname,xx.typename modulename,'' menumode,'' menuid,
                        isnull(d.defaultShowSearch,isnull(c.defaultShowSearch,0)) hasSearch, '' dllurl,xx.serverId,xx.targetdllcoid targetmoduleid,xx.targetdllname
                        from (
                            select  a.typeCode,a.typename,a.dllfilename,COUNT(1) tot, " + serverId + @" serverId " + appendSelectModuleSql + @"  from wms_billflowOperView a with(nolock) 
		                    left join wms_billflowOper  a1 on a.modid=a1.modid and a.keyvalue=a1.keyvalue
		                    left join p_baseflowOper a2 on a.modid=a2.modid and a.keyvalue=a2.keyvalue 
		                    where CHARINDEX(','+@username+',',','+a.operators+',')>0 " + checkIsMulitAuditStr + @" and isnull(a1.stepover,isnull(a2.stepOver,0))=0
		                    group by a.typeCode, a.typeName,a.dllfilename " + serverIdGroupStr + @" " + appendSelectModuleQrySql + @"
                        )xx
	                    
                        left join p_systemdlltab c ON  c.DllCoid=xx.typecode
                        LEFT JOIN p_systembilltype d ON  d.typeCode=xx.typecode
                        order by xx.typecode";

            // Older mobile clients need the menu caption, mode, id and URL, so they get a
            // different query.
            if (oldMobile)
            {
                // The inner join keeps only modules that have an enabled approval or browser menu
                // entry matching on UrlParams or PurviewId. Because the menu rows are grouped by
                // those two keys, each key gives one row. This variant does not include the
                // multi-audit exclusion or the target-module columns.
                sql = @"select xx.typecode as moduleid,ISNULL(xx.tot,0) as num,xx.dllfilename dllname,b.MenuCaption modulename,ISNULL(MenuMode_Mobile,0) menumode,b.menuid,
                        isnull(d.defaultShowSearch,isnull(c.defaultShowSearch,0)) hasSearch, isnull(DllFileUrl,'') dllurl,xx.serverId
                        from (
                            select  a.typeCode,a.typename,a.dllfilename,COUNT(1) tot, " + serverId + @" serverId from wms_billflowOperView a with(nolock) 
		                    left join wms_billflowOper  a1 on a.modid=a1.modid and a.keyvalue=a1.keyvalue
		                    left join p_baseflowOper a2 on a.modid=a2.modid and a.keyvalue=a2.keyvalue 
		                    where CHARINDEX(','+@username+',',','+a.operators+',')>0 and isnull(a1.stepover,isnull(a2.stepOver,0))=0
		                    group by a.typeCode, a.typeName,a.dllfilename " + serverIdGroupStr + @"
                        )xx
	                    inner join(
		                    select max(menuid) menuid,max(MenuCaption) MenuCaption,max(dllfilename) dllfilename,max(MenuMode_Mobile) MenuMode_Mobile,max(DllFileUrl) DllFileUrl,UrlParams, PurviewId from P_FormMenuConfigTab 
                            where isnull(useFlag,1)=1 and (isnull(urlparams,'')<>'' or isnull(PurviewId,'')<>'' ) and (dllfilename like 'Talsanix.PubAccraditation%' or dllfilename like 'Talsanix.BaseAccraditation.dll%' or dllfilename = 'Talsanix.PubBrower.dll') group by UrlParams,PurviewId
	                    )b ON (xx.typeCode=b.urlparams or xx.typecode=b.PurviewId)      
                        left join p_systemdlltab c ON  c.DllCoid=xx.typecode
                        LEFT JOIN p_systembilltype d ON  d.typeCode=xx.typecode";
            }
            // The username is the only bound parameter. The other fragments are fixed text chosen
            // above.
            return dbOperator.ExecuteDataTable(sql, new DbParameter[] {
                dbOperator.GetParameter("@username", username,DbType.String)
            });
        }


        /// <summary>
        /// 获取用户的审核消息，结果缓存20秒，过期后在后台线程刷新
        /// </summary>
        /// <returns></returns>
        [LogBll(IntentCode.DataImpl_GetAuditMsgTab1)]
        public DataTable GetAuditMsgTab1(string userId = "")
        {
            // The cache is only used while it is younger than 20 seconds and has been loaded at
            // least once. A cache that is old or not yet loaded falls through to the refresh path.
            if (((TimeSpan)(DateTime.Now - LastGetTime)).TotalSeconds < 20 && MsgCacheTab != null)
            {
                // A DBNull UserId turns into "" through ToString. So the default userId "" matches
                // rows that have no user, while a real id matches only its own rows. No rows gives
                // null rather than an empty table.
                var table = MsgCacheTab.Rows.Cast<DataRow>().Where(row => (row["UserId"]?.ToString() ?? "") == userId);
                if (table.Any())
                    return table.CopyToDataTable();
                else
                    return null;
            }
            
            // The query loads notifications for all users, because it caches one shared table. The
            // two branches are told apart by tablecode: 1 is p_systemNotification and 2 is
            // p_systemMessageTab. SeeOneAuditMsg reads this value back.
            var sql = @"select * from (select distinct '['+b.MenuCaption+']'+'=>'+isnull(a.billdocument_id,'')+msg as AuditMessages,
                a.UserId, a.Created as OperateDate,a.id,a.messid,a.DLLCoid moduleid,Cnt1 num, case when isnull(a.DllFileName,'')<>'' then  a.DllFileName when isnull(b.dllfilename1,'')='' then b.DllFileName  else b.dllfilename1 end  dllname,b.MenuCaption modulename
                ,billdocument_id keyvalue,stepcode ,ISNULL(MenuMode_Mobile,0) menumode,b.menuid,
                case when ISNULL(c.DllCoid,'')='' 
                then isnull(d.defaultShowSearch,0)
                else isnull(c.defaultShowSearch,0) 
                end hasSearch,
                1 tablecode
                from p_systemNotification a 
                inner join P_FormMenuConfigTab b ON ISNULL(a.menuid,0)=b.MenuId  
                LEFT JOIN p_systemdlltab c ON b.UrlParams = c.DllCoid
                LEFT JOIN p_systembilltype d ON b.UrlParams = d.typeCode 

                where isnull(a.billdocument_id,'')<>'' and isnull(a.status,0)=0 
                and isnull(a.Cnt1,0)<>0 --{0}
                union all
                select Msg, NoticeUserID, CreateDate, id,1,DllCoid,0,'',Title,MsgDetail,0,0,0,0,
                2 tablecode
                from p_systemMessageTab where   DeleteFlag=0 --{1} 
                ) cc order by OperateDate desc";
            // Only one refresh runs at a time. Callers that arrive while a refresh is running get
            // the existing cache.
            if (!isGetting)
            {
                lock (lockObj)
                {
                    // The connection string is copied out before the thread starts. The thread
                    // opens its own DbTemplate with it instead of sharing dbOperator.
                    string constr = this.dbOperator.ConnectionString;
                    isGetting = true;
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            // On success the new table replaces the cache as a whole and the
                            // timestamp moves forward. On failure the old cache and time stay as
                            // they were, so the next call tries again.
                            MsgCacheTab = ((AdsOperater)new DbTemplate(constr, "")).ExecuteDataTable(sql, true);
                            LastGetTime = DateTime.Now;
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // This runs in finally, so a failed load still clears the flag and
                            // later calls can start a new refresh.
                            isGetting = false;
                        }
                    });
                    // Marked as a background thread so that a long query does not keep the process
                    // alive.
                    thread.IsBackground = true;
                    thread.Start();
                }
            }

            // The caller does not wait for the thread. A call that finds no cache yet gets null,
            // and later calls get the loaded rows.
            if (MsgCacheTab != null)
            {
                var table = MsgCacheTab.Rows.Cast<DataRow>().Where(row => (row["UserId"]?.ToString() ?? "") == userId);
                if (table.Any())
                    return table.CopyToDataTable();
                else
                    return null;
            }
            else
                return null;
        }
        /// <summary>
        /// 获取消息推送(来自p_systemNotification,p_systemmessageTab)
        /// </summary>
        /// <returns></returns>
        [LogBll(IntentCode.DataImpl_GetAuditMsgTabSimple)]
        public DataTable GetAuditMsgTabSimple(string userId = "")
        {
            CheckClientUserTabProps();

            // Each branch needs its own filter because the user column has a different name and
            // table alias in each source. With an empty userId all three filters are left out and
            // every user's pending items are returned.
            string sql1 = string.IsNullOrEmpty(userId) ? "" : " and a.UserId=@userId ";
            string sql2 = string.IsNullOrEmpty(userId) ? "" : " and NoticeUserID=@userId ";
            string sql3 = string.IsNullOrEmpty(userId) ? "" : " and bs.UserId=@userId ";

            // Three sources are combined: audit notifications, general messages and the
            // P_WX_BSclientMsg table. In each source, rows with a matching entry in the history
            // table are left out, so items already recorded there are not returned again. The
            // first two sources also require a non-empty openid_weixin for the employee. The
            // column names come from the first branch, so later branches must supply 16 values in
            // the same order.
            var sql = string.Format(@"select distinct '['+b.MenuCaption+']'+'=>'+
isnull(a.billdocument_id,'')+msg as AuditMessages,
                a.UserId,
				a.messid,
				a.DLLCoid moduleid,
				
				a.Cnt1 num,
				a.DllFileName dllname,
				
				b.MenuCaption modulename,
				a.billdocument_id keyvalue, 
				a.stepcode ,

				ISNULL(b.MenuMode_Mobile,0) menumode,
				b.menuid,

                case when ISNULL(c.DllCoid,'')='' 
                then isnull(d.defaultShowSearch,0)
                else isnull(c.defaultShowSearch,0) 
                end hasSearch, 

				uTab.employeename,
				uTab.openid_weixin,
				uTab.password

                from p_systemNotification a 
                inner join P_FormMenuConfigTab b ON ISNULL(a.menuid,0)=b.MenuId  
                LEFT JOIN p_systemdlltab c ON b.UrlParams = c.DllCoid
                LEFT JOIN p_systembilltype d ON b.UrlParams = d.typeCode 

				left join p_systemNotification_history his on a.billdocument_id=his.keyvalue and a.menuid=his.menuid and a.UserId=his.userid and  a.stepcode=his.stepcode
				left join P_EmployeeTab uTab on a.UserId=uTab.employeeid

                where isnull(a.billdocument_id,'')<>'' and 
                    isnull(a.status,0)=0 
                    and isnull(a.Cnt1,0)<>0 and isnull(his.userid, '')='' 
                        and isnull(uTab.openid_weixin, '')<>''  and isnull(his.Id, '')='' {0}
                union all
                select Msg, NoticeUserID, 1,a2.DllCoid,0,'',Title,MsgDetail,0,0,0,0,
                        
				uTab2.employeename,
				uTab2.openid_weixin,
				uTab2.password
                    from p_systemMessageTab a2

				left join P_EmployeeTab uTab2 on a2.NoticeUserID=uTab2.employeeid
				left join p_systemNotification_History his2 on a2.MsgDetail=his2.keyvalue and a2.NoticeUserID=his2.userid

                    where   DeleteFlag=0 and isnull(uTab2.openid_weixin, '')<>'' and isnull(his2.userid, '')=''  {1}

				--【3】2021-1-26 为实施人员方便，写一个不与其他程序冲突的表来进行推送
				union all 
				select bs.AuditMessages, 
				bs.UserId,
				1,
				bs.moduleid,

				0,
				'',

				'',
				bs.keyvalue,
				bs.stepcode,

				0,0,0,
				
				uTab.employeename,
				uTab.openid_weixin,
				uTab.password

				from P_WX_BSclientMsg bs 
				left join P_EmployeeTab uTab on bs.UserId=uTab.employeeid
				left join p_systemNotification_History his2 on bs.keyvalue=his2.keyvalue and bs.UserId=his2.userid and bs.stepcode=his2.stepcode
				
				where isnull(his2.UserId, '')='' {2}", sql1, sql2, sql3);
            // With no userId the query has no @userId placeholder, so it runs without parameters.
            if (string.IsNullOrEmpty(userId))
            {
                return dbOperator.ExecuteDataTable(sql, true);
            }
            else
                return dbOperator.ExecuteDataTable(sql, new DbParameter[]{
                dbOperator.GetParameter("@userId",userId,DbType.String)
            });
        }

        /// <summary>
        /// 读取一条消息
        /// 如果是消息表则直接更改状态
        /// 如果是费时表则删除
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        [LogBll(IntentCode.DataImpl_SeeOneAuditMsg)]
        public int SeeOneAuditMsg(string userid, Hashtable record)
        {
            string sql = string.Empty;
            // tablecode and id come from a row returned by GetAuditMsgTab1. For example, tablecode
            // 2 with id 15 marks message 15 as read and deleted, while tablecode 1 deletes
            // notification row 15.
            int type = StructUtil.ToInt32(record["tablecode"]);
            long id = StructUtil.ToInt64(record["id"]);

            // The message-table branch is only used when that table exists in this database.
            if (type == 2 && HasExistsTable("p_systemMessageTab"))
            {
                sql = "Update p_systemMessageTab set ReadFlag=1, DeleteFlag=1 where Id=@id";
            }
            else if (type == 1)
            {
                sql = "delete p_systemNotification where Id=@id";
            }
            // cnt is the number of rows changed by the update or delete, and it is what this
            // method returns.
            var cnt = dbOperator.ExecuteNonQuery(sql,
                new DbParameter[]{
                dbOperator.GetParameter("@id",id,DbType.Int64)
                });

            // 读完消息之后，插入一条公告，2020-5-20
            if (HasExistsTable("p_systemNoticeSheet"))
            {
                // The Created column is changed to datetime first, because a varchar column would
                // not hold the datetime parameter. Any default constraint named like DF% is
                // dropped before the ALTER so that the change can run. Errors are ignored so that
                // the result of marking the message read still reaches the caller.
                try
                {
                    // 2020-11-18 提交的字段是datetime，而sqlserver这边是varchar类型，所以手动更改类型
                    var createTable = @"
                            declare @type varchar(200)
                            select @type=c.name
                            from sys.columns a inner join sys.tables b on b.object_id=a.object_id
                            inner join sys.types c on c.system_type_id=a.system_type_id
                            where b.name='p_systemNoticeSheet' and a.name='Created'

                            --select @type
                            --order by b.name,a.column_id
                            if @type <> 'datetime' 
                            begin 
	                            declare @constraintName varchar(200)
	                            set @constraintName = ''
	                            select @constraintName = b.name from syscolumns a,sysobjects b where a.id=object_id('p_systemNoticeSheet') and b.id=a.cdefault and a.name='Created' and b.name like 'DF%'
	                            exec('alter table p_systemNoticeSheet drop constraint '+@constraintName)

	                            alter table p_systemNoticeSheet
	                            alter column Created datetime null
                            end

                            insert into p_systemNoticeSheet (Msg, Created,UserId) VALUES (@msg,@created,@userid)";
                    // The notice records the message id as text, today's date at midnight, and the
                    // reading user.
                    dbOperator.ExecuteNonQuery(createTable,
                    new DbParameter[]{
                    dbOperator.GetParameter("@msg",id.ToString(),DbType.String),
                    dbOperator.GetParameter("@created",DateTime.Now.Date,DbType.DateTime),
                    dbOperator.GetParameter("@userid",userid,DbType.String)
                    });
                }
                catch (Exception)
                {
                }
            }
            // The notice insert does not change the count returned.
            return cnt;
        }

        /// <summary>
        /// 清空消息
        /// 如果是消息表则直接更改
        /// 如果是费时表则删除
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        [LogBll(IntentCode.DataImpl_SeeAllAuditMsg)]
        public int SeeAllAuditMsg(string userid)
        {
            StringBuilder sql = new StringBuilder();
            // Only pending notifications with a bill number and a non-zero Cnt1 are removed. These
            // are the same conditions GetAuditMsgTab1 uses to show them.
            sql.AppendLine("delete p_systemNotification where isnull(billdocument_id,'')<>'' and isnull(status,0)=0  and isnull(Cnt1, 0) <> 0 and UserId=@userid;");
            if (HasExistsTable("p_systemMessageTab"))
            {
                // Messages are marked as read and deleted rather than removed, as in
                // SeeOneAuditMsg.
                sql.AppendLine("Update p_systemMessageTab set ReadFlag=1, DeleteFlag=1 where DeleteFlag=0 and NoticeUserID=@userid;");
            }
            // Both statements run as one batch with the single @userid parameter. The count
            // returned is whatever the batch reports.
            return dbOperator.ExecuteNonQuery(sql.ToString(),
                new DbParameter[]
                {
                    dbOperator.GetParameter("@userid",userid,DbType.String),
                });
        }
        #endregion

        #region 获取消息


        /// <summary>
        /// 确认单据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int ComfirmMsg(string moduleId, string idValue, string userId, string remark)
        {
            // Base modules keep confirmations in p_baseflowComfirm and bill modules in
            // wms_BillflowComfirm. Both tables are updated with the same columns.
            var baseModule = IsBaseModule(moduleId);
            // Only the row assigned to this user for the module and key is updated. If the user is
            // not an assigned confirmer, nothing changes and 0 is returned.
            var sql = string.Format(@"Update {0} set comfirmFlag=1,comfirmOper=@userId,comfirmDate=@comfirmDate,comfirmAdvice=@remark where modid=@moduleId and keyvalue=@idValue and operatorid=@userId",baseModule?"p_baseflowComfirm":"wms_BillflowComfirm");
            return dbOperator.ExecuteNonQuery(sql, new DbParameter[]{
                dbOperator.GetParameter("@userId",userId,DbType.String),
                dbOperator.GetParameter("@comfirmDate",DateTime.Now,DbType.DateTime),
                dbOperator.GetParameter("@moduleId",moduleId,DbType.String),
                dbOperator.GetParameter("@idValue",idValue,DbType.String),
                dbOperator.GetParameter("@remark",remark,DbType.String)
            });
        }

        /// <summary>
        /// 根据类型获取消息实体
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type">
        /// 如果为4,则在云端数据中查找消息,其他类型返回null
        /// </param>
        /// <returns></returns>
        public DataTable GetMsg(int id, int type)
        {
            string sql = "";
            // Only type 4 builds a query. Type 3 and all other values leave sql empty, which gives
            // null.
            switch (type)
            {
                case 3:
                    break;
                case 4:
                    // The query reads one cloud notification with the employee's name and login.
                    // It picks the dll file name in this order: the notification's own value, then
                    // dllfilename1 from the menu, then the menu's DllFileName.
                    sql = @"select  
                            a.UserId,emp.EmployeeName username,emp.LoginAccount,a.messid,a.DLLCoid moduleid, msg,
                            case when isnull(a.DllFileName,'')<> '' then a.DllFileName when isnull(b.dllfilename1, '') = '' then b.DllFileName  else b.dllfilename1 end  dllname,
                            isnull(a.ModuleName,b.MenuCaption) modulename , billdocument_id idvalue,stepcode ,b.menuid
                            from p_systemNotification_cloud a
                            left join p_employeetab emp on a.UserId=emp.employeeid
                            left join P_FormMenuConfigTab b ON ISNULL(a.menuid,0)= b.MenuId
                            where a.id=@msgId
                            ";
                    break;
            }
            if (!string.IsNullOrEmpty(sql))
            {
                // Column names are lowercased before return, so callers read fields such as userid
                // and idvalue in lower case.
                return DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(sql, new DbParameter[]{
                dbOperator.GetParameter("@msgId",id,DbType.Int32)
                }));
            }
            else
                return null;
        }
        #endregion
    }
}
