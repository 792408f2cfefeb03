/*
 * Wraps ADO.NET calls (non-query, scalar, reader, DataTable and DataSet queries, stored-procedure
 * parameter discovery) behind one template. It reuses the connection, command and adapter held by
 * the inherited base class. Each public overload narrows down to one worker per result kind, which
 * builds the command through SetParamter, opens the connection if it is closed, runs the
 * statement, and in finally releases state through either Dispose or DisposeNoCon, depending on
 * isCloseCon and CloseCon. Paged DataTable queries either send rewritten SQL from SqlAnalyzer or
 * stream a DataReader and keep only the requested rows. Calls slower than 500 ms are passed to
 * ProLog, which writes the statement to a log table from a one-shot timer. SlowQuerys and the
 * log-table cache are static, so every instance shares them, and writes to both are guarded by
 * lockObj.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Transactions;
using System.Data;
using System.Data.Common;
using Talsanix.Data.ADO;
using Talsanix.Data.ADO.DbHandlers;
using Talsanix.Data.ADO.Delegate;
using Talsanix.Data.ADO.Interface;
using Talsanix.Data.ADO.Util;

namespace Talsanix.Data.ADO.Template
{
    /// <summary>
    /// The Template of ado operate
    /// </summary>
    public class DbTemplate : Abstract.AdsOperater
    {
        public DbTemplate()
            : base() { }
        public DbTemplate(string connectstring, string providerName)
            : base(connectstring, providerName) { }
        #region 执行接口

        /// <summary>
        /// Passes the delegate the connection returned by the base class and returns whatever it
        /// returns. On failure the current command is cancelled, the error is logged and the
        /// original exception is rethrown unchanged.
        /// </summary>
        public override object Execute(ExcuteDelegate ext)
        {
            try
            {
                var con = base.GetConnection();
                var re = ext(con);
                return re;
            }
            catch (Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                if (Log.IsErrorEnabled)
                {
                    Log.Error("execute db error ", ex);
                }
                throw;
            }
            finally
            {
                // Runs after both success and failure, so the held objects are released even when
                // the delegate throws.
                this.Dispose();
            }
        }
        #endregion
        #region 执行非查询语句或存储过程
        /// <summary>
        /// Shortcut for text SQL with no parameters. Every ExecuteNonQuery overload ends in the
        /// CommandType worker, apart from the delegate one.
        /// </summary>
        public override int ExecuteNonQuery(string cmdText, bool isCloseCon = true)
        {
            return ExecuteNonQuery(cmdText, null,isCloseCon);
        }
        public override int ExecuteNonQuery(string cmdText, params DbParameter[] pms)
        {
            return ExecuteNonQuery(cmdText, pms,true);
        }
        public override int ExecuteNonQuery(string cmdText, DbParameter[] pma,bool isCloseCon)
        {
            return ExecuteNonQuery(cmdText, CommandType.Text, pma,isCloseCon);
        }
        /// <summary>
        /// Runs the delegate inside a new transaction scope. The scope is completed only when the
        /// delegate's result converts to an integer greater than zero; any other result is rolled
        /// back. For example, a delegate returning 0 or null (Convert.ToInt32(null) is 0) rolls the
        /// work back and returns 0.
        /// </summary>
        public override int ExecuteNonQuery(ExcuteDelegate ext)
        {
            // RequiresNew keeps this work out of any ambient transaction. The 120-second timeout
            // bounds the whole delegate call.
            using (EFTransaction ts = new EFTransaction(TransactionScopeOption.RequiresNew, new TransactionOptions()
            {
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                Timeout = TimeSpan.FromSeconds(120)
            }))
            {
                try
                {
                    Dispose();
                    // The caller's CloseCon value is saved and forced to true for the delegate
                    // call, then restored only on the success path.
                    bool closeCon = this.CloseCon;
                    this.CloseCon = true;
                    var re = ext(GetConnection());
                    if (Convert.ToInt32(re) > 0)
                    {
                        ts.Complete();
                        ts.Rollback();//结束事务范围 (已 Complete 则提交) 后再关连接: Mono 的 SqlConnection 在已完成的事务范围内不能关闭
                    }
                    else
                    {
                        ts.Rollback();
                    }
                    this.CloseCon = closeCon;
                    Dispose();
                    return Convert.ToInt32(re);
                }
                catch (Exception ex)
                {
                    // A thrown delegate always rolls back, even if it had already done some of its
                    // work.
                    ts.Rollback();
                    if (Cmd != null) Cmd.Cancel();
                    if (Log.IsErrorEnabled)
                    {
                        Log.Error("execute db error", ex);
                    }
                    throw;
                }
                finally
                {
                    Dispose();
                }
            }
        }
        /// <summary>
        /// Main non-query worker. It starts by releasing any state left from an earlier call, then
        /// builds a fresh connection and command and returns the affected-row count from the
        /// provider.
        /// </summary>
        public override int ExecuteNonQuery(string cmdText, CommandType cmdType, DbParameter[] pma,bool isCloseCon=true)
        {
            try
            {
                var sTime = DateTime.Now;
                Dispose();
                bool closeCon = this.CloseCon;
                // CloseCon is forced to true while the statement runs and is restored to the
                // caller's value after it succeeds.
                this.CloseCon = true;
                GetConnection();
                GetCommand(Con, cmdText);
                SetParamter(cmdType, cmdText, pma);
                if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                int result = Cmd.ExecuteNonQuery();
                this.CloseCon = closeCon;
                var eTime = DateTime.Now;
                // Only calls slower than 500 ms are sent to ProLog; for example, a 620 ms update
                // is logged and a 480 ms one is not.
                if ((eTime - sTime).TotalMilliseconds > 500)
                {
                    ProLog((eTime - sTime).TotalMilliseconds, cmdText, pma);
                }
                return result;
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:{0},pms:{1}", cmdText, PmsToString(pma));
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                // Callers get a new exception whose message holds the SQL text and the parameters,
                // formatted like "{@id:5,@name:x}", with the provider error as its inner
                // exception.
                throw new System.Exception(_error, ex);
            }
            finally
            {
                // Unlike the other workers, this finally looks only at isCloseCon and not at
                // CloseCon when it chooses between Dispose and DisposeNoCon.
                if (isCloseCon) Dispose(); else DisposeNoCon();
            }
        }
        #endregion
        #region 执行查询返回第一行第一列
        public override object ExecuteScalar(string cmdText,bool isCloseCon=true)
        {
            return ExecuteScalar(cmdText, null,isCloseCon);
        }
        public override object ExecuteScalar(string cmdText, params DbParameter[] pms)
        {
            return ExecuteScalar(cmdText, pms,true);
        }
        public override object ExecuteScalar(string cmdText, DbParameter[] pma,bool isCloseCon)
        {
            return ExecuteScalar(cmdText, CommandType.Text, pma,isCloseCon);
        }
        /// <summary>
        /// Returns the first column of the first row through Cmd.ExecuteScalar. An adapter is
        /// created as well, but this method does not use it.
        /// </summary>
        public override object ExecuteScalar(string cmdText, CommandType cmdType, DbParameter[] pma,bool isCloseCon=true)
        {
            try
            {
                // An empty or null command text returns null without touching the database; the
                // finally block still runs.
                if (string.IsNullOrEmpty(cmdText)) return null;
                GetConnection();
                GetCommand(Con, cmdText);
                GetAdapter(Cmd);
                SetParamter(cmdType, cmdText, pma);
                if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                return Cmd.ExecuteScalar();
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:{0},pms:{1}", cmdText, PmsToString(pma));
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                throw new System.Exception(_error, ex);
            }
            finally
            {
                // DisposeNoCon is chosen when the caller passes isCloseCon = false or CloseCon is
                // false. ExecuteDataTableByReader relies on this when it runs its count query
                // before opening the reader.
                if (isCloseCon && this.CloseCon == true) Dispose(); else DisposeNoCon();
            }
        }
        #endregion
        #region 执行查询返回DataReader
        public override void ExecuteDataReader(string cmdText, ExcuteDataReaderDelegate exc,bool isCloseCon=true)
        {
            ExecuteDataReader(cmdText, null, exc, isCloseCon);
        }
        public override void ExecuteDataReader(string cmdText, DbParameter[] pma, ExcuteDataReaderDelegate exc,bool isCloseCon=true)
        {
            ExecuteDataReader(cmdText, CommandType.Text, pma, exc,isCloseCon);
        }
        /// <summary>
        /// The reader exists only while the callback runs. It is disposed as soon as the callback
        /// returns, so the callback must copy out anything it needs.
        /// </summary>
        public override void ExecuteDataReader(string cmdText, CommandType cmdType, DbParameter[] pma, ExcuteDataReaderDelegate exc,bool isCloseCon=true)
        {
            try
            {
                GetConnection();
                GetCommand(Con, cmdText);
                SetParamter(cmdType, cmdText, pma);
                if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                using (DbDataReader reader = Cmd.ExecuteReader())
                {
                    exc(reader);
                    // The command is cancelled before the reader is closed, so the remaining rows
                    // need not be read when the callback stopped early, as the paging readers
                    // below do.
                    Cmd.Cancel();
                    reader.Close();
                }
            }
            catch (System.Exception)
            {
                // Errors here are neither logged nor wrapped; the original exception goes back to
                // the caller after the command is cancelled.
                if (Cmd != null) Cmd.Cancel();
                throw;
            }
            finally
            {
                if (isCloseCon && this.CloseCon == true) Dispose(); else DisposeNoCon();
            }
        }
        #endregion

        #region 执行查询返回DataRow
        /// <summary>
        /// Hash keys of paged queries that once took more than 20 seconds. It is shared by every
        /// instance for the life of the process, and ExecuteDataTable with tot uses it to decide
        /// when to try server-side paging.
        /// </summary>
        static Dictionary<string, bool> SlowQuerys = new Dictionary<string, bool>();

        public override DataTable ExecuteDataTable(string cmdText,bool isCloseCon=true)
        {
            return ExecuteDataTable(cmdText, null,isCloseCon);
        }
        public override DataTable ExecuteDataTable(string cmdText, int start, int count,bool isCloseCon=true)
        {
            return ExecuteDataTable(cmdText, System.Data.CommandType.Text, (DbParameter[])null, start, count,isCloseCon);
        }
        public override DataTable ExecuteDataTable(string cmdText, int start, int count, out int tot,bool isCloseCon=true)
        {
            return ExecuteDataTable(cmdText, System.Data.CommandType.Text, (DbParameter[])null, start, count, out tot,isCloseCon);
        }
        /// <summary>
        /// A count of -1 means "all rows", which the worker handles through Adapter.Fill rather
        /// than through reader paging.
        /// </summary>
        public override DataTable ExecuteDataTable(string cmdText, params DbParameter[] pms)
        {
            return ExecuteDataTable(cmdText, pms, 0, -1,true);
        }
        public override DataTable ExecuteDataTable(string cmdText, DbParameter[] pma,bool isCloseCon)
        {
            return ExecuteDataTable(cmdText, pma, 0, -1,isCloseCon);
        }

        public override DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, int start, int count,bool isCloseCon=true)
        {
            return ExecuteDataTable(cmdText, CommandType.Text, pma, start, count, isCloseCon);
        }
        public override DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, int start, int count, out int tot,bool isCloseCon=true)
        {
            return ExecuteDataTable(cmdText, CommandType.Text, pma, start, count, out tot, isCloseCon);

        }
        public override DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma,bool isCloseCon=true)
        {
            return ExecuteDataTable(cmdText, cmdType, pma, 0, -1,isCloseCon);
        }
        /// <summary>
        /// Paged worker without a total. A positive count streams rows through
        /// ExecuteDataTableByReader, a negative count fills every row through the adapter, and a
        /// count of 0 returns the empty table without running anything.
        /// </summary>
        public override DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count,bool isCloseCon=true)
        {
            DataTable _result = new DataTable();
            // Empty SQL returns an empty table before the try, so the finally block does not run
            // for it.
            if (string.IsNullOrEmpty(cmdText)) return _result;
            DateTime sTime = DateTime.Now;
            try
            {
                if (count > 0)
                {
                    _result = ExecuteDataTableByReader(cmdText, cmdType, pma, start, count,isCloseCon);
                }
                else if (count < 0)
                {
                    GetConnection();
                    GetCommand(Con, cmdText);
                    GetAdapter(Cmd);
                    SetParamter(cmdType, cmdText, pma);
                    if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                    Adapter.Fill(_result);
                }
                DateTime eTime = DateTime.Now;
                if ((eTime - sTime).TotalMilliseconds > 500)
                {
                    ProLog((eTime - sTime).TotalMilliseconds, cmdText, pma);                    
                }
                return _result;
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:{0}\r\n pms:{1}", cmdText, PmsToString(pma));
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                throw new System.Exception(_error, ex);
            }
            finally
            {
                if (isCloseCon && CloseCon) Dispose(); else DisposeNoCon();
            }
        }

        /// <summary>
        /// Paged worker that also returns the total row count. It first tries a rewritten SQL
        /// statement that returns both the count and the page, and falls back to reading the
        /// original query through a DataReader.
        /// </summary>
        public override DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, out int tot,bool isCloseCon=true)
        {
            DataTable _result = new DataTable();
            DateTime sTime = DateTime.Now;
            tot = 0;
            string execTxt = "";
            // The key is the string form of cmdText.GetHashCode(), so any two texts with the same
            // hash share one SlowQuerys entry.
            var execKey = cmdText.GetHashCode() + "";
            try
            {
                string orderField = "";
                // Rewritten paging SQL is built only for SqlHandler. When IsLocal is true, it is
                // built only for queries already recorded in SlowQuerys; when IsLocal is false, it
                // is built for every query. In all other cases execTxt stays empty and the reader
                // path is used.
                execTxt = (Ado is Talsanix.Data.ADO.DbHandlers.SqlHandler && !(IsLocal && !SlowQuerys.ContainsKey(execKey))) ? new Util.SqlAnalyzer(cmdText).BuildSplitPageCmdText1(start, count, out  orderField ) : "";
                if (!string.IsNullOrEmpty(execTxt))
                {
                    try
                    {
                        GetConnection();
                        GetCommand(Con, cmdText);
                        GetAdapter(Cmd);
                        if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                        DataSet ds = new DataSet();
                        // The command was created with cmdText, but SetParamter replaces its text
                        // with execTxt before the fill.
                        SetParamter(cmdType, execTxt, pma);
                        Adapter.Fill(ds);
                        // The rewritten SQL is expected to return two tables: the first cell of
                        // table 0 is the total and table 1 is the page. With fewer tables, _result
                        // stays empty and tot stays 0.
                        if (ds.Tables.Count > 1)
                        {
                            tot = (int)ds.Tables[0].Rows[0][0];
                            _result = ds.Tables[1];
                            if (_result.Columns.Contains(orderField))
                            {
                                // The ordering column added by the rewrite is dropped, so callers
                                // see only the columns of the original query.
                                _result.Columns.Remove(orderField);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        var _error = string.Format("execute sql error:sourceSql:{0}\r\n\t execSql:{1}\r\n\t try ExecuteDataTableByReader", cmdText, execTxt);
                        if (cmdText == execTxt)
                        {
                            _error = string.Format("execute sql error:sourceSql:{0}\r\n\t try ExecuteDataTableByReader", cmdText);
                        }
                        if (Log.IsErrorEnabled)
                        {
                            Log.Error(_error, ex);
                        }
                        // Any failure of the rewritten SQL is logged, and the same page is then
                        // fetched from the original text through the reader path instead of
                        // failing the call.
                        _result = ExecuteDataTableByReader(cmdText, cmdType, pma, start, count, out tot,isCloseCon);
                    }
                }
                else
                {
                    _result = ExecuteDataTableByReader(cmdText, cmdType, pma, start, count, out tot,isCloseCon);
                }
                DateTime eTime = DateTime.Now;
                // A call that takes more than 20 seconds records its key, so on later calls where
                // IsLocal is true the same query also gets the server-side paging SQL.
                if ((eTime - sTime).TotalSeconds > 20)
                {
                    lock (lockObj)
                    {
                        if (!SlowQuerys.ContainsKey(execKey)) SlowQuerys.Add(execKey, true);
                    }
                }
                if ((eTime - sTime).TotalMilliseconds > 500)
                {
                    ProLog((eTime - sTime).TotalMilliseconds, cmdText, pma);                    
                }
                return _result;
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:sourceSql:{0}\r\n\t execSql:{1}", cmdText, execTxt);
                if (cmdText == execTxt || string.IsNullOrEmpty(execTxt))
                {
                    _error = string.Format("execute sql error:{0},pms:{1}", cmdText, PmsToString(pma));
                }
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                throw new System.Exception(_error, ex);
            }
            finally
            {
                if (isCloseCon && CloseCon) Dispose(); else DisposeNoCon();
            }
        }
        /// <summary>
        /// execute query By DataReader
        /// </summary>
        /// <param name="cmdText">sql cmd</param>
        /// <param name="cmdType">CommandType</param>
        /// <param name="pma">pms</param>
        /// <param name="start">The start row num</param>
        /// <param name="count">request rows nums</param>
        /// <returns>DataTable</returns>
        public DataTable ExecuteDataTableByReader(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count,bool isCloseCon=true)
        {
            // Rows are copied by hand instead of through an adapter, so the loop can skip rows
            // before the page and stop reading after it.
            DataTable dt = new DataTable();
            int tt = 0;
            // Rows are counted from 1 in tt; a row is kept when start < tt <= entCount. For
            // example, start = 10 and count = 5 keep rows 11 through 15, and reading stops at row
            // 16.
            int entCount = start + count;
            ExecuteDataReader(cmdText, cmdType, pma, (reader) =>
            {
                DataTable schemaTable = reader.GetSchemaTable();
                if (schemaTable != null)
                {
                    ArrayList arry = new ArrayList();
                    for (int i = 0; i < schemaTable.Rows.Count; i++)
                    {
                        DataRow dataRow = schemaTable.Rows[i];
                        string columnName = (string)dataRow["ColumnName"];
                        // An empty column name becomes "column" plus its position, and a name that
                        // is already taken gets its position appended; for example, a second "id"
                        // at position 3 becomes "id3".
                        if (string.IsNullOrEmpty(columnName))
                        {
                            columnName = "column" + arry.Count;
                        }
                        if (dt.Columns.Contains(columnName))
                        {
                            columnName = columnName + arry.Count;
                        }
                        arry.Add(columnName);
                        DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]);
                        dt.Columns.Add(column);
                    }
                    while (reader.Read())
                    {
                        tt++;
                        // A negative count keeps every row. Rows before the page are read and
                        // skipped.
                        if (count < 0 || (tt > start && !(tt > entCount)))
                        {
                            DataRow dataRow = dt.NewRow();
                            for (int i = 0; i < schemaTable.Rows.Count; i++)
                            {
                                dataRow[i] = reader[i];
                            }
                            dt.Rows.Add(dataRow);
                        }
                        else if (tt >= entCount)
                        {
                            // With a positive count this is reached only at the first row after
                            // the page, so reading stops there.
                            break;
                        }
                    }
                }
            },isCloseCon);
            return dt;
        }
        /// <summary>
        /// execute query By DataReader
        /// </summary>
        /// <param name="cmdText">sql cmd</param>
        /// <param name="cmdType">CommandType</param>
        /// <param name="pma">pms</param>
        /// <param name="start">The start row num</param>
        /// <param name="count">request rows nums</param>
        /// <param name="tot">out params of total rows</param>
        /// <returns>DataTable</returns>
        public DataTable ExecuteDataTableByReader(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, out int tot,bool isCloseCon=true)
        {
            DataTable dt = new DataTable();
            tot = 0;
            int tt = 0;
            int entCount = start + count;
            // readCount stays true until a separate count query succeeds. While it is true, the
            // reader has to scan every row so that tt can serve as the total.
            bool readCount = true;
            try
            {
                // The count statement is derived from the query text with "count(1) tot" as its
                // aggregate. If building or running it throws, the empty catch below leaves
                // readCount true and the scan supplies the total.
                var counttxt = new Util.SqlAnalyzer(cmdText).BuildCoutCmdText("count(1) tot", true);
                if (!string.IsNullOrEmpty(counttxt))
                {
                    // isCloseCon = false makes ExecuteScalar finish through DisposeNoCon, before
                    // the same method opens the main reader.
                    tot = Convert.ToInt32(ExecuteScalar(counttxt,false));
                    readCount = false;
                }
            }
            catch { }
            ExecuteDataReader(cmdText, cmdType, pma, (reader) =>
            {
                DataTable schemaTable = reader.GetSchemaTable();
                if (schemaTable != null)
                {
                    ArrayList arry = new ArrayList();
                    for (int i = 0; i < schemaTable.Rows.Count; i++)
                    {
                        DataRow dataRow = schemaTable.Rows[i];
                        string columnName = (string)dataRow["ColumnName"];
                        if (string.IsNullOrEmpty(columnName))
                        {
                            columnName = "column" + arry.Count;
                        }
                        if (dt.Columns.Contains(columnName))
                        {
                            columnName = columnName + arry.Count;
                        }
                        arry.Add(columnName);
                        DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]);
                        dt.Columns.Add(column);
                    }
                    while (reader.Read())
                    {
                        tt++;
                        if (count < 0 || (tt > start && !(tt > entCount)))
                        {
                            DataRow dataRow = dt.NewRow();
                            for (int i = 0; i < schemaTable.Rows.Count; i++)
                            {
                                dataRow[i] = reader[i];
                            }
                            dt.Rows.Add(dataRow);
                        }
                        else if (!readCount && tt >= entCount)
                        {
                            // The early stop is allowed only when the total is already known from
                            // the count query; otherwise every row must still be read to count it.
                            break;
                        }
                    }
                }
            },isCloseCon);
            // Example: with no count query, start = 0 and count = 10 over 37 rows keeps 10 rows
            // and sets tot to 37.
            if (readCount) tot = tt;
            return dt;
        }
        /// <summary>
        /// get data set via paging count when read
        /// </summary>
        /// <param name="cmdText">sql cmd</param>
        /// <param name="cmdType">CommandType</param>
        /// <param name="pma">pms</param>
        /// <param name="start">The start row num</param>
        /// <param name="count">request rows nums</param>
        /// <param name="tot">out params of total rows</param>
        /// <returns>DataTable</returns>
        public DataTable ExecuteDataTableByCount(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, out int tot,bool isCloseCon=true)
        {
            DataTable _result = new DataTable();
            tot = 0;
            try
            {
                // One command and one adapter are used for two statements in turn; SetParamter
                // swaps the text and the parameters before each fill.
                GetConnection();
                GetCommand(Con, cmdText);
                GetAdapter(Cmd);
                if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                // The count statement comes from BuildCountSql, whose default aggregate is aliased
                // "tot", and that is the column read below.
                string countTxt = BuildCountSql(cmdText);
                if (!string.IsNullOrEmpty(countTxt))
                {
                    var countDt = new DataTable();
                    SetParamter(cmdType, countTxt, pma);
                    Adapter.Fill(countDt);
                    if (countDt.Rows.Count > 0)
                    {
                        tot = Convert.ToInt32(countDt.Rows[0]["tot"]);
                    }
                    if (count > 0)
                    {
                        SetParamter(cmdType, cmdText, pma);
                        // The page fill is skipped when the start is past the total; for example,
                        // tot = 25 and start = 30 returns an empty table with tot = 25.
                        if (start < tot)
                        {
                            // The adapter overload fills count rows beginning at the zero-based
                            // record start of the result.
                            Adapter.Fill(start, count, _result);
                        }
                    }
                    else
                    {
                        // A count of 0 with a count statement returns only tot and an empty table.
                        if (count < 0)
                        {
                            SetParamter(cmdType, cmdText, pma);
                            Adapter.Fill(_result);
                        }
                    }
                }
                else
                {
                    // Without a count statement every row is loaded, tot becomes the number of
                    // rows loaded, and the page is cut in memory afterwards.
                    SetParamter(cmdType, cmdText, pma);
                    Adapter.Fill(_result);
                    if (_result.Rows.Count > 0)
                    {
                        tot = _result.Rows.Count;
                        if (count > 0)
                        {
                            // Skip/Take apply the same zero-based start as the adapter fill; for
                            // example, start = 20 and count = 10 keep rows 21 through 30.
                            _result = _result.AsEnumerable().Skip(start).Take(count).CopyToDataTable();
                        }
                    }
                }

                return _result;
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:{0},pms:{1}", cmdText, PmsToString(pma));
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                throw new System.Exception(_error, ex);
            }
            finally
            {
                if (isCloseCon && CloseCon) Dispose(); else DisposeNoCon();
            }
        }
        #endregion
        #region 执行查询返回DataSet
        public override DataSet ExecuteDataSet(string cmdText, params DbParameter[] pms)
        {
            return ExecuteDataSet(cmdText, CommandType.Text, pms, string.Empty);
        }
        public override DataSet ExecuteDataSet(string cmdText, bool isCloseCon=true)
        {
            return ExecuteDataSet(cmdText, null,isCloseCon);
        }
        public override DataSet ExecuteDataSet(string cmdText, DbParameter[] pma,bool isCloseCon)
        {
            return ExecuteDataSet(cmdText, CommandType.Text, pma, string.Empty,isCloseCon);
        }
        /// <summary>
        /// Fills a DataSet with every result set the statement returns and logs the call through
        /// ProLog when it exceeds 500 ms.
        /// </summary>
        public override DataSet ExecuteDataSet(string cmdText, CommandType cmdType, DbParameter[] pma, string tabName,bool isCloseCon=true)
        {
            DataSet _result = new DataSet();
            DateTime sTime = DateTime.Now;
            try
            {
                GetConnection();
                GetCommand(Con, cmdText);
                GetAdapter(Cmd);
                SetParamter(cmdType, cmdText, pma);
                if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                // Without a table name the adapter's default table names are used; with one, the
                // fill maps the result to tabName.
                if (string.IsNullOrEmpty(tabName))
                    Adapter.Fill(_result);
                else
                    Adapter.Fill(_result, tabName);
                DateTime eTime = DateTime.Now;
                if ((eTime - sTime).TotalMilliseconds > 500)
                {
                    ProLog((eTime - sTime).TotalMilliseconds, cmdText, pma);                    
                }
                return _result;
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:{0}\r\n pms:{1}", cmdText, PmsToString(pma));
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                throw new System.Exception(_error, ex);
            }
            finally
            {
                if (isCloseCon && CloseCon) Dispose(); else DisposeNoCon();
            }
        }
        #endregion
        #region tools method
        /// <summary>
        /// Builds the DataSet by hand from a reader that is already open. It adds one table per
        /// result set and does not close the reader.
        /// </summary>
        public static DataSet convertDataReaderToDataSet(DbDataReader reader)
        {
            DataSet dataSet = new DataSet(); // 结果集合

            // A do-while loop is used because the reader already sits on its first result set;
            // NextResult moves on to the next one and returns false after the last.
            do
            {
                // 创建新的 DataTable.
                DataTable schemaTable = reader.GetSchemaTable(); // DataReader.GetSchemaTable() 方法, 主要用于获取或返回一个 System.Data.DataTable, 该对象描述 DataReader 的列元数据.
                DataTable dataTable = new DataTable(); // 返回的 DatTable 对象

                if (schemaTable != null)
                {
                    // 添加新的 DataColumn 到 DataTable Columns 集合中.
                    for (int i = 0; i < schemaTable.Rows.Count; i++)
                    {
                        DataRow dataRow = schemaTable.Rows[i];
                        // 创建新的 DataColumn, 设置 DataColumn 属性.

                        string columnName = (string)dataRow["ColumnName"]; // 源数据集中的 ColumnName, 用于设置 ColumnName 属性.

                        DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]); // 源数据集中的 DataType, 用于设置 DataType 属性.

                        dataTable.Columns.Add(column); // 添加创建的 column 到 DataTable Columns 集合中.
                    }

                    dataSet.Tables.Add(dataTable); // 添加 DataTable 到 DataSet 中.


                    // DataTable 添加数据行 DataRow.
                    while (reader.Read())
                    {
                        DataRow dataRow = dataTable.NewRow(); // 创建新的 DataRow. 使用 DataTable.NewRow() 方法.

                        // Values are copied by position, so the table columns must follow the
                        // reader's field order, which they do because both come from the same
                        // schema.
                        for (int i = 0; i < reader.FieldCount; i++) // 添加数据到 DataRow 中.
                            dataRow[i] = reader.GetValue(i);

                        dataTable.Rows.Add(dataRow); // 添加 DataRow 到 DatTable Rows 集合中.
                    }
                }
                else
                {
                    // 当没有结果返回时, 仅返回受影响的行数.
                    DataColumn column = new DataColumn("RowsAffected");

                    // A result with no schema produces a table with one RowsAffected column and
                    // one row.
                    dataTable.Columns.Add(column);

                    dataSet.Tables.Add(dataTable);

                    DataRow dataRow = dataTable.NewRow();

                    dataRow[0] = reader.RecordsAffected;

                    dataTable.Rows.Add(dataRow);
                }
            }
            while (reader.NextResult());

            return dataSet;
        }
        /// <summary>
        /// Lists the parameters of a stored procedure. Each parameter is passed through
        /// CloneParameter before the command is disposed in finally, so the returned array does not
        /// depend on that command.
        /// </summary>
        public override DbParameter[] GetStoreParams(string storename)
        {
            IList<DbParameter> list = new List<DbParameter>();
            try
            {
                GetConnection();
                var sd = GetCommand(Con, storename);
                // A null cmdText keeps the procedure name that GetCommand set and switches only
                // the command type to StoredProcedure.
                SetParamter(System.Data.CommandType.StoredProcedure, storename, null);
                if (Con.State.Equals(ConnectionState.Closed)) Con.Open();
                this.DeriveParameters(sd);
                foreach (DbParameter pa in sd.Parameters)
                {
                    list.Add(CloneParameter(pa));
                }
            }
            catch (System.Exception ex)
            {
                if (Cmd != null) Cmd.Cancel();
                var _error = string.Format("execute sql error:{0}", storename);
                if (Log.IsErrorEnabled)
                {
                    Log.Error(_error, ex);
                }
                throw new System.Exception(_error, ex);
            }
            finally
            {
                this.Dispose();
            }
            return list.ToArray();
        }
        /// <summary>
        /// allowed=false is passed to SqlAnalyzer here, while ExecuteDataTableByReader passes true;
        /// the default alias "tot" is what ExecuteDataTableByCount reads.
        /// </summary>
        public override string BuildCountSql(string cmdText, string aggSql = "count(1) tot" )
        {
            return new Util.SqlAnalyzer(cmdText).BuildCoutCmdText(aggSql, false);
        }
        /// <summary>
        /// Every worker configures the shared Cmd through this method. When no command exists it
        /// does nothing.
        /// </summary>
        public override void SetParamter(CommandType cmdType, string cmdText, DbParameter[] pma)
        {
            if (this.Cmd != null)
            {
                this.Cmd.CommandType = cmdType;
                // A null text keeps the command's current text, which is how GetStoreParams keeps
                // the procedure name.
                this.Cmd.CommandText = cmdText ?? this.Cmd.CommandText;
                // SqlDangerousOperationGuard.Check runs on the final command text and type before
                // every execution that passes through here.
                Util.SqlDangerousOperationGuard.Check(cmdType, this.Cmd.CommandText);
                // Parameters are cleared each time because one command is reused for several
                // statements, such as the count query and then the page query in
                // ExecuteDataTableByCount.
                if (Cmd.Parameters.Count > 0)
                {
                    Cmd.Parameters.Clear();
                }
                if (pma != null)
                {
                    Cmd.Parameters.AddRange(pma);
                }
            }
        }
        /// <summary>
        /// Guards the writes to the static SlowQuerys and hasLogCache collections, which all
        /// instances share.
        /// </summary>
        static object lockObj = new object();

        string PmsToString(DbParameter[] pma)
        {
            StringBuilder strBlu = new StringBuilder();
            strBlu.Append("{");
            if (pma != null && pma.Length > 0)
            {
                for (int i = 0; i < pma.Length; i++)
                {
                    DbParameter pm = pma[i];
                    strBlu.AppendFormat("{0}:{1}", pm.ParameterName, pm.Value);
                    if (i != pma.Length - 1)
                    {
                        strBlu.Append(",");
                    }
                }
            }
            strBlu.Append("}");
            return strBlu.ToString();
        }


        /// <summary>
        /// 记录慢查询到日志表 p_sysWebProLogTab
        /// </summary>
        /// <param name="passT">耗时(毫秒)</param>
        /// <param name="sql">sql</param>
        /// <param name="pma">参数</param>
        private void ProLog(double passT, string sql,DbParameter[] pma)
        {
            // Statements that mention the log table itself are skipped, so writing a log row
            // cannot trigger another log write. Non-SqlHandler databases are skipped as well.
            if (sql.IndexOf("p_sysWebProLogTab") > -1 || !(Ado is Talsanix.Data.ADO.DbHandlers.SqlHandler)) return;
            var conStr = ConnectionString;
            var lastCheckTime = DateTime.Now;
            bool has = false;
            // Whether the log table exists is cached per connection-string hash, so the existence
            // query does not run for every slow call.
            var key = conStr.GetHashCode();
            if (hasLogCache.ContainsKey(key))
            {
                lastCheckTime = hasLogCache[key].CheckTime;
                has = hasLogCache[key].Has;
            }
            // The existence check runs on the first slow call for a connection string. It runs
            // again only while the table is still missing and more than 600 seconds have passed
            // since the last check; once the table is found, it is never checked again.
            if (!hasLogCache.ContainsKey(key) || (!has && (DateTime.Now - lastCheckTime).TotalSeconds > 600))
            {
                lastCheckTime = DateTime.Now;
                has = (ExecuteScalar("select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_sysWebProLogTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1")?.ToString() ?? "") == "1";
                lock (lockObj)
                {
                    hasLogCache[key] = new CheckInfo() { Has = has, CheckTime = lastCheckTime };
                }
            }
            // Nothing is written when the table does not exist.
            if (!has) return;
            else
            {
                string addSql0 =
                    @"delete p_sysWebProLogTab where happenTime< getdate()-90;
                        if((select top 1 id from p_sysWebProLogTab order by happentime desc)>2147460000)
                        begin
	                        truncate table p_sysWebProLogTab;
                        end;";
                // Only during the ten minutes from 08:50 to 09:00 is the insert prefixed with
                // cleanup: rows older than 90 days are deleted, and the table is truncated when
                // the newest row's id is above 2147460000.
                var isG = DateTime.Now > new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 8, 50, 0) && DateTime.Now < new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 9, 0, 0);
                var _sql = string.Format(
                        @"{0}insert into p_sysWebProLogTab (level,operatorId,operatorName,dllcoid,className,method,args,passTime,msg)
                        values('warn','0','','','DbTemplate','ExecSql',@arg,@t,@msg);", isG ? addSql0 : "");
                // The insert runs on a timer thread 1 ms later, so the caller does not wait for
                // it, and the empty catch inside keeps logging errors from reaching the caller.
                SetTimeOut((obj) =>
                {
                    try
                    {
                        // A separate template on the same connection string is used, so the insert
                        // does not use this instance's connection or command.
                        DbTemplate tmpl = new DbTemplate(conStr, "");
                        tmpl.ExecuteNonQuery(_sql, new DbParameter[]{tmpl.GetParameter("@arg",PmsToString(pma),DbType.String),
                        tmpl.GetParameter("@t",passT,DbType.Double),tmpl.GetParameter("@msg",sql,DbType.String)
                    });
                    }
                    catch { }
                }, 1);
            }
        }
        /// <summary>
        /// Runs the callback once after dealy milliseconds, because a period of 0 disables repeats,
        /// and the timer disposes itself after the callback.
        /// </summary>
        static System.Threading.Timer SetTimeOut(System.Threading.TimerCallback callback, int dealy)
        {
            System.Threading.Timer t = null;
            t = new System.Threading.Timer((obj) =>
            {
                if (callback != null)
                {
                    callback(obj);
                }
                // t is captured by the lambda; the null check covers a callback that fires before
                // the assignment to t completes.
                if (t != null) t.Dispose();
            }, null, dealy, 0);
            return t;
        }
        #endregion
    }
}
