/*
 * Finds the users who should hear about a record awaiting approval and sends each one a JPush
 * notice for Android and iOS with a count of their open approval rows. A caller builds PushHelper
 * with the record key, flow step, menu id and optional previous-step details, then calls
 * push_bill_oper_message (wms_billflowOper rows) or push_base_oper_message (P_baseflowOper rows).
 * Either method reads the JPush keys from p_systemtab and turns comma-separated operator names
 * into employee ids through GetUsersByNames. It counts pending rows per user through the cached
 * GetPendingFlowOperCount and gathers one PushMessage per user id in addPushSource. A new thread
 * then runs push_all_message over the gathered messages.
 */
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public class PushHelper : Talsanix.Web.Core.BLL.BaseImpl
    {
        /// <summary>
        /// One message per recipient user id; addPushSource keeps the first entry for each user and
        /// only fills in its total afterwards.
        /// </summary>
        private Dictionary<string, PushMessage> pushMessages = new Dictionary<string, PushMessage>();
        /// <summary>
        /// Pending counts keyed by "table|modid|username" and compared case-insensitively, so a
        /// user met twice in one pass costs one query.
        /// </summary>
        private readonly Dictionary<string, int> pendingFlowOperCountCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private string billid;
        private string stepcode;
        private string menuid;
        /// <summary>
        /// Comma-separated employee names of the previous step. beforeusers, beforemenuname and
        /// beforeid are overwritten by the oper methods when not all three are supplied.
        /// </summary>
        private string beforeusers;
        private string beforemenuname;
        private int beforeid;

        /// <summary>
        /// Only stores the arguments; no database work happens until an oper method runs.
        /// </summary>
        public PushHelper(string billid, string stepcode, string menuid, string beforeusers, string beforemenuname, int beforeid)
        {
            this.billid = billid;
            this.menuid = menuid;
            this.stepcode = stepcode;
            this.beforeusers = beforeusers;
            this.beforemenuname = beforemenuname;
            this.beforeid = beforeid;
        }

        private DataTable GetUsersByNames(string names)
        {
            var userNames = (names ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (userNames.Length == 0) return new DataTable();
            var parameterNames = new List<string>();
            var parameters = new List<System.Data.Common.DbParameter>();
            for (int i = 0; i < userNames.Length; i++)
            {
                var paramName = "@name" + i;
                parameterNames.Add(paramName);
                parameters.Add(dbOperator.GetParameter(paramName, userNames[i].Trim(), DbType.String));
            }
            string sql = $@"select employeeid userid,employeename username from P_employeeTab where employeename in ({string.Join(",", parameterNames.ToArray())})";
            return dbOperator.ExecuteDataSet(sql, parameters.ToArray()).Tables[0];
        }

        /// <summary>
        /// Counts open (stepOver=0) rows in the given flow table for one module where the user is
        /// among the comma-separated operators, and caches the result until the next pass clears
        /// the cache.
        /// </summary>
        private int GetPendingFlowOperCount(string tableName, string modid, string username)
        {
            var cacheKey = $"{tableName}|{modid}|{username}";
            if (pendingFlowOperCountCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }
            // Wrapping both sides in commas matches whole names only: for operators "Li,Wang" the
            // search is ",Wang," inside ",Li,Wang,", and "Wan" finds nothing. tableName goes
            // straight into the SQL text, and the callers pass fixed table names.
            var sql = $@"select COUNT(1) total from {tableName} where stepOver=0 and modid=@modid and CHARINDEX(','+@username+',',','+operators+',')>0";
            var ds = dbOperator.ExecuteDataSet(sql,
                dbOperator.GetParameter("@modid", modid, DbType.String),
                dbOperator.GetParameter("@username", username, DbType.String));
            // COUNT returns exactly one row, so Rows[0] is present even when nothing matches.
            var total = Convert.ToInt32(ds.Tables[0].Rows[0]["total"]?.ToString() ?? "");
            pendingFlowOperCountCache[cacheKey] = total;
            return total;
        }

        public void push_bill_comfirm_message()
        {

        }

        /// <summary>
        /// Gathers recipients from wms_billflowOper for the current record and step, then starts
        /// the send thread. The previous-step users come from the constructor when all three before
        /// values are set. Otherwise they are taken from any open flow row of the record.
        /// </summary>
        public void push_bill_oper_message()
        {

            try
            {
                // Both dictionaries belong to one pass; clearing them keeps users and counts from
                // an earlier call on this instance out of this one.
                pushMessages.Clear();
                pendingFlowOperCountCache.Clear();

                DataSet _set = dbOperator.ExecuteDataSet("select * from p_systemtab", true);
                string appkey = _set.Tables[0].Rows[0]["JPushAppKey"]?.ToString() ?? "";
                string appsecret = _set.Tables[0].Rows[0]["JPushMaster_Secret"]?.ToString() ?? "";
                string clientCode = _set.Tables[0].Rows[0]["ClientCode"]?.ToString() ?? "";
                // The return happens inside the try, so without an app key no send thread is
                // started.
                if (string.IsNullOrEmpty(appkey)) return;
                // The menu id is the type id with '2' in front: type id 15 becomes "215", then 215
                // after conversion. The base variant uses '1'.
                string sql = @"select operators,typeName menuname,'2'+CAST(b.id as varchar(10)) id from wms_billflowOper a,p_systembilltype b where a.modid=b.typeCode and keyvalue=@keyvalue and stepcode=@stepcode and a.stepover=0";
                DataTable _dt = dbOperator.ExecuteDataSet(sql
                 , dbOperator.GetParameter("@keyvalue", billid, DbType.String)
                 , dbOperator.GetParameter("@stepcode", stepcode, DbType.String)).Tables[0];

                // Previous-step users are registered first with a total of 0, so addPushSource can
                // replace that 0 with a real count if the same user is also a current operator.
                if (!string.IsNullOrEmpty(beforeusers) && !string.IsNullOrEmpty(beforemenuname) && beforeid > 0)
                {
                    var userData = GetUsersByNames(beforeusers);
                    foreach (DataRow row in userData.Rows)
                    {
                        string userid = row["userid"]?.ToString() ?? "";
                        string username = row["username"]?.ToString() ?? "";
                        addPushSource(appkey, appsecret, clientCode, beforeid, 0, beforemenuname, menuid, userid);
                    }
                }
                else
                {
                    // Same query without the step filter. Its first open row supplies the
                    // previous-step users, menu name and id that the later branches read.
                    sql = @"select operators,typeName menuname,'2'+CAST(b.id as varchar(10)) id from wms_billflowOper a,p_systembilltype b where a.modid=b.typeCode and keyvalue=@keyvalue and a.stepover=0";

                    var _dbefore = dbOperator.ExecuteDataSet(sql
                           , dbOperator.GetParameter("@keyvalue", billid, DbType.String)).Tables[0];

                    if (_dbefore.Rows.Count > 0)
                    {
                        beforeusers = _dbefore.Rows[0]["operators"]?.ToString() ?? "";
                        beforemenuname = _dbefore.Rows[0]["menuname"]?.ToString() ?? "";
                        beforeid = Convert.ToInt32(_dbefore.Rows[0]["id"]?.ToString() ?? "");
                    }

                }


                // Only the first matching flow row's operators are used.
                if (_dt != null && _dt.Rows.Count > 0)
                {
                    var operators = _dt.Rows[0]["operators"]?.ToString() ?? "";
                    var menuTitle = _dt.Rows[0]["menuname"]?.ToString() ?? "";
                    var flowMenuId = Convert.ToInt32(_dt.Rows[0]["id"]?.ToString() ?? "");

                    // _dt is reused to hold the resolved employees.
                    _dt = GetUsersByNames(operators);

                    foreach (System.Data.DataRow _dr in _dt.Rows)
                    {
                        string userid = _dr["userid"]?.ToString() ?? "";
                        string username = _dr["username"]?.ToString() ?? "";

                        int total = GetPendingFlowOperCount("wms_BillflowOper", menuid, username);
                       
                        // The count is for the constructor's menuid, and the message carries
                        // beforeid and beforemenuname as they stand after the branch above.
                        addPushSource(appkey, appsecret, clientCode, beforeid, total, beforemenuname, menuid, userid);
                    }

                }
                else
                {
                    // When no open row exists for this step, previous-step users still get a
                    // notice, this time with their pending counts.
                    if (!string.IsNullOrEmpty(beforeusers) && !string.IsNullOrEmpty(beforemenuname) && beforeid > 0)
                    {
                        var _dtbefore = GetUsersByNames(beforeusers);

                        foreach (System.Data.DataRow _dr in _dtbefore.Rows)
                        {
                            string userid = _dr["userid"]?.ToString() ?? "";
                            string username = _dr["username"]?.ToString() ?? "";

                            int total = GetPendingFlowOperCount("wms_BillflowOper", menuid, username);
                            
                            addPushSource(appkey, appsecret, clientCode, beforeid, total, beforemenuname, menuid, userid);
                        }
                    }
                }
            }
            catch (Exception e)
            {

            }
            // Any exception above is swallowed and the thread still starts, sending whatever
            // messages were gathered before the failure.
            var thread = new System.Threading.Thread(push_all_message);
            thread.Start();

        }

        public void push_base_comfirm_message()
        {

        }

        /// <summary>
        /// Same flow as push_bill_oper_message, but over P_baseflowOper joined to P_systemdlltab.
        /// Ids get a '1' prefix (dllid 7 becomes 17), and counts are taken from P_baseflowOper.
        /// </summary>
        public void push_base_oper_message()
        {
            try
            {
                pushMessages.Clear();
                pendingFlowOperCountCache.Clear();
                DataSet _set = dbOperator.ExecuteDataSet("select * from p_systemtab", true);
                string appkey = _set.Tables[0].Rows[0]["JPushAppKey"]?.ToString() ?? "";
                string appsecret = _set.Tables[0].Rows[0]["JPushMaster_Secret"]?.ToString() ?? "";
                string clientCode = _set.Tables[0].Rows[0]["ClientCode"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(appkey)) return;

                string sql = @"select operators,ToolsName menuname,'1'+CAST(b.dllid as varchar(10)) id from P_baseflowOper a,P_systemdlltab b where a.modid=b.DllCoid and keyvalue=@keyvalue and stepcode=@stepcode and a.stepover=0";
                DataTable _dt = dbOperator.ExecuteDataSet(sql
                  , dbOperator.GetParameter("@keyvalue", billid, DbType.String)
                  , dbOperator.GetParameter("@stepcode", stepcode, DbType.String)).Tables[0];

                if (!string.IsNullOrEmpty(beforeusers) && !string.IsNullOrEmpty(beforemenuname) && beforeid > 0)
                {
                    var userData = GetUsersByNames(beforeusers);
                    foreach (DataRow row in userData.Rows)
                    {
                        string userid = row["userid"]?.ToString() ?? "";
                        string username = row["username"]?.ToString() ?? "";
                        addPushSource(appkey, appsecret, clientCode, beforeid, 0, beforemenuname, menuid, userid);
                    }
                }
                else
                {
                    sql = @"select operators,ToolsName menuname,'1'+CAST(b.dllid as varchar(10)) id from P_baseflowOper a,P_systemdlltab b where a.modid=b.DllCoid and keyvalue=@keyvalue and a.stepover=0";

                    var _dbefore = dbOperator.ExecuteDataSet(sql
                           , dbOperator.GetParameter("@keyvalue", billid, DbType.String)).Tables[0];

                    if (_dbefore.Rows.Count > 0)
                    {
                        beforeusers = _dbefore.Rows[0]["operators"]?.ToString() ?? "";
                        beforemenuname = _dbefore.Rows[0]["menuname"]?.ToString() ?? "";
                        beforeid = Convert.ToInt32(_dbefore.Rows[0]["id"]?.ToString() ?? "");
                    }

                }
                if (_dt != null && _dt.Rows.Count > 0)
                {
                    var operators = _dt.Rows[0]["operators"]?.ToString() ?? "";
                    var menuTitle = _dt.Rows[0]["menuname"]?.ToString() ?? "";
                    var flowMenuId = Convert.ToInt32(_dt.Rows[0]["id"]?.ToString() ?? "");



                    _dt = GetUsersByNames(operators);

                    foreach (System.Data.DataRow _dr in _dt.Rows)
                    {
                        string userid = _dr["userid"]?.ToString() ?? "";
                        string username = _dr["username"]?.ToString() ?? "";

                        int total = GetPendingFlowOperCount("P_baseflowOper", menuid, username);


                        addPushSource(appkey, appsecret, clientCode, beforeid, total, beforemenuname, menuid, userid);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(beforeusers) && !string.IsNullOrEmpty(beforemenuname) && beforeid > 0)
                    {
                        var _dtbefore = GetUsersByNames(beforeusers);

                        foreach (System.Data.DataRow _dr in _dtbefore.Rows)
                        {
                            string userid = _dr["userid"]?.ToString() ?? "";
                            string username = _dr["username"]?.ToString() ?? "";

                            int total = GetPendingFlowOperCount("P_baseflowOper", menuid, username);

                            addPushSource(appkey, appsecret, clientCode, beforeid, total, beforemenuname, menuid, userid);
                        }
                    }
                }
            }
            catch (Exception e)
            {

            }
            // As in the bill variant, the thread starts even after a caught exception.
            var thread = new System.Threading.Thread(push_all_message);
            thread.Start();
        }

        /// <summary>
        /// Adds one PushMessage per user id. For a user already present, the total is set only
        /// while it is still 0, so the first non-zero count wins: a user stored with 0 and then
        /// offered 3 ends at 3, but one at 3 stays at 3 when offered 5. The stored id and menu name
        /// are read from the beforeid and beforemenuname fields at call time, not from the id and
        /// menuname arguments.
        /// </summary>
        private void addPushSource(string appkey, string appsecret, string appclict, int id, int total, string menuname, string menuid, string uid)
        {
            if (pushMessages.ContainsKey(uid))
            {
                var message = pushMessages[uid];
                if (message.total == 0)
                {
                    message.total = total;
                }
            }
            else
            {
                pushMessages.Add(uid, new PushMessage()
                {
                    appkey = appkey,
                    appsecret = appsecret,
                    appclict = appclict,
                    id = beforeid,
                    total = total,
                    menuname = beforemenuname,
                    menuid = menuid,
                    uid = uid
                });
            }

        }

        /// <summary>
        /// Runs on its own thread and sends each gathered message twice, once as an Android message
        /// and once as an iOS alert, both addressed to the alias clientCode_userid. It enumerates
        /// the same pushMessages dictionary that the oper method filled.
        /// </summary>
        private void push_all_message()
        {
            foreach (var message in pushMessages.Values)
            {
                var jPushClient = new Talsanix.PubJPush.JPushClient(message.appkey, message.appsecret);
                var extras = new System.Collections.Generic.Dictionary<string, object>();
                // The extras carry the id, title, count and a sentence stating the count. menuid
                // comes from the PushHelper field, not from the message.
                extras.Add("id", message.id);
                extras.Add("title", message.menuname);
                extras.Add("total", message.total);
                extras.Add("desc", $"您有{message.total}条数据需要审批.");
                extras.Add("menuid", menuid);
                // Each platform send has its own try, so a failed Android send is logged and the
                // iOS send still runs, and one user's failure does not stop the rest.
                try
                {
                    var payload = Talsanix.PubJPush.JPushApi.PushObject_Android_Message("1002", message.appclict + "_" + message.uid, extras);
                    var result = jPushClient.SendPush(payload);
                }
                catch (Exception e)
                {
                    log.Error("发送安卓消息错误", e);
                }

                try
                {
                    var payload_ios = Talsanix.PubJPush.JPushApi.PushObject_Ios_Alias_TitleWithContent(message.menuname, $"您有{message.total}条数据需要审批.", message.appclict + "_" + message.uid, extras);
                    var result_ios = jPushClient.SendPush(payload_ios);
                }
                catch (Exception e)
                {
                    log.Error("发送IOS消息错误", e);
                }
            }
        }
    }

    /// <summary>
    /// Data for one recipient's notice: the JPush credentials, the client code used in the alias,
    /// the menu id and title, the pending count and the user id.
    /// </summary>
    public class PushMessage
    {
        public string appkey;
        public string appsecret;
        public string appclict;
        public int id;
        public int total;
        public string menuname;
        public string menuid;
        public string uid;

    }


}
