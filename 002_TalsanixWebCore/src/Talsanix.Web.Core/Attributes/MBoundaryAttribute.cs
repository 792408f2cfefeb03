/*
 * Wraps methods to time them and to log and shape their exceptions. OnEntry and OnExit record
 * start and end times in fields on the aspect, and OnExit writes a "warn" database log through
 * LoggerHandler when a call takes over one second. OnException writes an "error" database log,
 * decides whether the exception propagates, wraps other exceptions in CusException, and writes a
 * detailed log once per exception. CreateLogData builds the argument summary used by these logs
 * and pulls out a module id.
 */
using Common.Logging;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using System;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace Talsanix.Web.Core.Attributes
{
    [Serializable, HasInheritedAttribute]
    public class MBoundaryAttribute : OnMethodBoundaryAspect
    {
        private ILog _log;
        /// <summary>
        /// Lazily creates the logger. Inside this getter, GetCurrentMethod().DeclaringType is
        /// MBoundaryAttribute, so entries are logged under that type.
        /// </summary>
        protected ILog log
        {
            get
            {
                return _log ?? (_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType));
            }
        }

        public bool WriteLog = true;
        // 是否继续执行
        public bool Continue = false;

        // 自定义处理事件
        public Action<MethodExecutionArgs> CusExce = null;

        /// <summary>
        /// The timing lives in instance fields, so OnExit measures from whatever StartTime the most
        /// recent OnEntry on this aspect instance wrote.
        /// </summary>
        protected DateTime StartTime = DateTime.Now;
        protected DateTime EndTime = DateTime.Now;
        /// <summary>
        /// 进入函数，计时
        /// </summary>
        /// <param name="args"></param>
        public override void OnEntry(MethodExecutionArgs args)
        {
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// 出来时间,统计时间
        /// </summary>
        /// <param name="args"></param>
        public override void OnExit(MethodExecutionArgs args)
        {
            EndTime = DateTime.Now;

            #region  记录执行时间超过1秒的操作
            if ((EndTime - StartTime).TotalMilliseconds > 1000)
            {
                string moduleId;
                string strModuleIdLog = CreateLogData("函数：", args, out moduleId);


                string msg = string.Format("执行函数:{0},耗时{1}毫秒,模块：{2}",
                  args.Method.Name, (EndTime - StartTime).TotalMilliseconds, strModuleIdLog);
                var db = args.Instance as BaseImpl;

                // The database log needs a BaseImpl with an operator. On other instances a slow
                // call is detected but not recorded.
                if (db != null && db.dbOperator != null)
                {
                    LoggerHandler.DbLog(db, db.dbOperator, "warn", moduleId, args.Method.Name, strModuleIdLog,
                          (EndTime - StartTime).TotalMilliseconds, msg);
                }


            }
            #endregion
        }

        /// <summary>
        /// 报错时记录日志，统计时间
        /// </summary>
        /// <param name="args"></param>
        public override void OnException(MethodExecutionArgs args)
        {
            // The database error log runs first, before any wrapping, so it receives the original
            // exception.
            string moduleId;
            string strModuleIdLog = CreateLogData("函数：", args, out moduleId);
            var db = args.Instance as BaseImpl;
            if (db != null && db.dbOperator != null)
            {
                LoggerHandler.DbLog(db, db.dbOperator, "error", moduleId, args.Method.Name, strModuleIdLog,
                    0, args.Exception.GetErrMsg(), args.Exception);
            }

            // The Continue field sets the default flow. A CusException whose own Continue is true
            // forces the call to continue whatever that default is.
            args.FlowBehavior = Continue ?
                FlowBehavior.Continue : FlowBehavior.ThrowException;
            //  将错误抽象化为业务级别错误，向上传递。
            if (args.Exception is CusException)
            {
                if (((CusException)args.Exception).Continue)
                {
                    args.FlowBehavior = FlowBehavior.Continue;
                }

                // A CusException with Log false gets only a short error line and skips the
                // detailed log. Otherwise Log is cleared here, so an outer MBoundary that sees the
                // same exception again takes this short path and it is not logged in full twice.
                if (!((CusException)args.Exception).Log)
                {
                    var errorMsg = string.Format("在函数{0}", args.Method.Name);
                    log.Error(errorMsg);
                    base.OnException(args);
                    return;
                }
                else
                {
                    ((CusException)args.Exception).Log = false;
                }
            }
            else
            {
                // Any exception that is not a CusException is replaced by one with the same
                // message, and the original is passed as the second argument.
                args.Exception = new CusException(args.Exception.Message, args.Exception);
            }


            // The detailed log and the CusExce callback are skipped when the innermost exception
            // in the chain is a DbException. CusExce runs only when that log is written.
            if (this.WriteLog && !(args.Exception.GetBaseException() is DbException))
            {
                string modType;
                var msg = string.Format("{0}\n信息：{1}", CreateLogData("函数：", args, out modType), args.Exception.GetErrMsg());
                log.Error(msg, args.Exception);

                if (CusExce != null) CusExce(args);
            }

            base.OnException(args);
        }

        /// <summary>
        /// Returns something like {'函数：':'GetUser', 'Int32':'5','String':'abc',} for GetUser(5,
        /// "abc"). The keys are argument type names, not parameter names, and a trailing comma is
        /// left before the closing brace.
        /// </summary>
        private string CreateLogData(string methodStage, MethodExecutionArgs args, out string moduleId)
        {
            StringBuilder strBuild = new StringBuilder();
            moduleId = "";

            strBuild.Append("{");
            strBuild.Append(string.Format("'{0}':'{1}', ",
                methodStage, args.Method.Name));
            foreach (var item in args.Arguments)
            {


                // Null arguments are skipped, so they leave no entry in the summary.
                if (item == null)
                {

                }
                else
                {
                    var t = item.GetType();
                    strBuild.AppendFormat("'{0}':'{1}',",
                item.GetType().Name,
                (t == typeof(String) || t.IsPrimitive) ? item : (object)item.ToString());

                    // moduleId comes from an argument whose type name is "ModuleId" in any case.
                    // If there are several, the last one wins, and it stays "" if there are none.
                    if (item.GetType().Name.ToLower() == "moduleid")
                    {
                        moduleId = item.ToString();
                    }
                }

            }
            strBuild.Append("}");

            return strBuild.ToString();
        }
    }

}
