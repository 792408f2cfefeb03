/*
 * Runs a polling loop that reschedules itself. Start asks a subclass for a DataTable of pending
 * rows through GetSyncData. It then either hands each row to DoSend on its own short timer, or
 * passes the whole table to DoAllSend, and schedules the next Start once the batch is done. The
 * counter current numbers the batches, and each queued row carries that number in
 * SendInfo.curIndex, so callbacks from an abandoned batch are dropped. The counters success,
 * failed and tot are shared by all send callbacks of a batch, and lockObj serializes the sends. A
 * 120-second watchdog, re-armed after every send, abandons a batch that stops progressing.
 */
using System;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using System.Linq;
using System.Data;
using System.Threading;
using System.Collections;

namespace Talsanix.WebErp.Core.BLL.Abstract
{
    /// <summary>
    /// Carries one pending row to DoSend, stamped in curIndex with the batch number it was queued
    /// under.
    /// </summary>
    public class SendInfo
    {
        public DataRow row;
        private Hashtable _info;
        public int curIndex;
        public SendInfo(DataRow row)
        {
            this.row = row;
        }

        /// <summary>
        /// Converts the row with ToHashTable on first read and reuses that result afterwards.
        /// </summary>
        public Hashtable rec
        {
            get
            {
                _info = _info ?? row.ToHashTable();
                return _info;
            }
        }
    }
    public abstract class AutoSyncBase
    {
        protected string name;
        private string _uuid;

        /// <summary>
        /// Returns the rows to send this cycle, or null to skip it. failDelay is in seconds; on
        /// null the wait before the next cycle is the larger of delay and failDelay*1000 ms.
        /// </summary>
        public abstract DataTable GetSyncData(out int failDelay);

        /// <summary>
        /// Sends one row and returns whether it succeeded; Send counts a thrown exception as a
        /// failure.
        /// </summary>
        public abstract Boolean DoSend(SendInfo info);
        private object lockObj = new object();
        /// <summary>
        /// Holds 1 while a cycle owns the loop under StrictSingleCycle. Start sets it with a
        /// compare-exchange, and only the callback queued by ScheduleNextCycle clears it.
        /// </summary>
        private int cycleRunning = 0;

        protected int success = 0;
        protected int failed = 0;
        protected int tot = 0;
        protected int delay = 3000; //缺省为3秒
        protected int _delay = 3000;
        /// <summary>
        /// When a batch holds exactly this many rows, the next cycle follows after 3000 ms instead
        /// of delay.
        /// </summary>
        protected int maxSendNum = 200;
        //===确保存在进程2轮循环混淆的问题
        protected int current = 0;
        /// <summary>
        /// True sends row by row through DoSend; false gives the whole table to DoAllSend.
        /// </summary>
        protected bool PartSend = true;//分部发送或者整体发送
        protected bool WriteLog = true;
        /// <summary>
        /// When true, only one cycle may be in flight: overlapping Start calls are refused,
        /// whole-table mode queues its own next cycle, and the watchdog takes lockObj before
        /// abandoning a batch.
        /// </summary>
        protected bool StrictSingleCycle = false;
        private readonly object watchTimerLock = new object();
        private Timer watchTimer = null;

        public AutoSyncBase(string name, int delay, int maxSendNum)
        {
            this.name = name;
            LoggerHandler.Info(this, "===========" + name + "启动===========");
            // Seconds with a floor of 3, stored in milliseconds: 1 gives 3000, 10 gives 10000.
            this.delay = _delay = Math.Max(delay, 3) * 1000;
            this.maxSendNum = maxSendNum;
        }
        protected string uuid
        {
            get
            {
                // One GUID per instance, created on first use, tagging the progress log lines.
                return _uuid ?? (_uuid = System.Guid.NewGuid().ToString());
            }
        }

        protected virtual bool CanStartCycle()
        {
            return true;
        }

        public void Start()
        {
            if (!CanStartCycle())
            {
                if (WriteLog)
                    LoggerHandler.Debug(this, "======" + name + "当前实例未取得执行权，本次启动已忽略======");
                return;
            }

            // The flag stays 1 until the callback queued by ScheduleNextCycle resets it, so any
            // Start between those points returns here.
            if (StrictSingleCycle && Interlocked.CompareExchange(ref cycleRunning, 1, 0) != 0)
            {
                if (WriteLog)
                    LoggerHandler.Debug(this, "======" + name + "已有执行中的轮询周期，本次启动已忽略======");
                return;
            }

            success = 0;
            failed = 0;
            tot = 0;
            try
            {
                int failDelay = 0;
                DataTable dtSync = GetSyncData(out failDelay);
                if (dtSync == null)
                {
                    // Example: failDelay 60 with delay 3000 waits 60000 ms.
                    ScheduleNextCycle(Math.Max(delay, (failDelay * 1000)), "======" + name + " start from null datas======");
                    return;
                }
                tot = dtSync.Rows.Count;
                String tSend = tot == 0 ? "无推送" : string.Format("将推送{0}条", tot);
                //===检测会循环打印
                if (WriteLog)
                    LoggerHandler.Info(this, "======检测" + name + "消息,本次" + tSend + "======");

                if (tot > 0)
                {
                    // A new number makes callbacks still queued from an older batch fail Send's
                    // curIndex check.
                    current++;
                    int i = 0;
                    if (PartSend)
                    {
                        // Armed before any row is queued, so a batch whose callbacks never run is
                        // still caught.
                        this.watch(current);
                        //===遍历每一条记录
                        foreach (DataRow row in dtSync.Rows)
                        {
                            i++;
                            SendInfo info = new SendInfo(row) { curIndex = current };
                            // Rows are staggered 10 ms apart (row 1 at 10 ms, row 2 at 20 ms). The
                            // lock keeps their DoSend calls from overlapping and lets the watchdog
                            // test whether a send is running.
                            DateTimeUtil.SetTimeOut(delegate (object o)
                            {
                                lock (lockObj)
                                {
                                    Send(info, info.curIndex);
                                }
                            }, i * 10);
                        }
                    }
                    else
                    {
                        Hashtable[] dts = dtSync.ToHashTable().ToArray();
                        // Under StrictSingleCycle the next cycle is queued after DoAllSend returns
                        // or throws.
                        DateTimeUtil.SetTimeOut(delegate (object o)
                        {
                            try
                            {
                                DoAllSend(dts, current);
                            }
                            finally
                            {
                                if (StrictSingleCycle)
                                    ScheduleNextCycle(delay, "======" + name + " start from all send======");
                            }
                        }, 10);
                    }
                }
                //===直接进行下一轮
                else
                {
                    // No rows: wait the full delay.
                    ScheduleNextCycle(delay, "======" + name + " start from tot=0======");
                }
            }
            catch (Exception e)
            {
                LoggerHandler.Error(this, "======" + name + "推送消息错误1：" + e.Message + "======", e);
                // Any exception while fetching or queueing retries after delay, with no debug
                // message.
                ScheduleNextCycle(delay, null);
            }
        }

        /// <summary>
        /// Cycles end through here. The watchdog is cancelled first so it cannot restart a finished
        /// batch, and the callback clears cycleRunning before Start so the new cycle can claim it.
        /// </summary>
        private void ScheduleNextCycle(int nextDelay, string debugMessage)
        {
            CancelWatchTimer();
            DateTimeUtil.SetTimeOut(delegate (Object o)
            {
                if (StrictSingleCycle)
                {
                    Interlocked.Exchange(ref cycleRunning, 0);
                }

                if (WriteLog && !String.IsNullOrEmpty(debugMessage))
                    LoggerHandler.Debug(this, debugMessage);
                Start();
            }, nextDelay);
        }

        public void Send(SendInfo info, int curIndex)
        {
            if (info == null)
                return;
            // Stale callback: returns before the try, so nothing is counted or logged.
            if (info.curIndex != current)
            {
                return;
            }
            try
            {
                Boolean rst = DoSend(info);
                // current may have moved on while DoSend ran; the result is then not counted,
                // though the finally block still runs.
                if (info.curIndex != current)
                {
                    //===说明旧的send还没有发生完毕
                    return;
                }
                if (rst)
                {
                    success++;
                }
                else
                {
                    failed++;
                }

            }
            catch (Exception e)
            {
                LoggerHandler.Error(this, "======发送" + name + "消息错误2：" + e.Message + "======", e);
                failed++;
            }
            finally
            {
                if (WriteLog)
                    LoggerHandler.Debug(this, String.Format("======{0}_{1}_{2}推送共{3},第{4},成功{5},失败{6}=====", name, curIndex, uuid, tot, success + failed, success, failed));
                // Last outstanding row. With maxSendNum 200, a batch of 200 waits 3000 ms, a batch
                // of 150 waits delay.
                if (tot > 0 && success + failed == tot)
                {

                    if (tot > 0 && WriteLog)
                        LoggerHandler.Info(this, (String.Format("======{0}共推送{1}条消息，成功{2}条，失败{3}条======", name, tot, success, failed)));
                    //=====完成了===
                    //=====判断是否达到数量上限？达到则直接开始下一轮，没达到则等待一轮===
                    int _delay = tot == maxSendNum ? 3000 : delay;
                    // With tot zeroed, the watch call below and any late watchdog see no open
                    // batch.
                    tot = 0;
                    ScheduleNextCycle(_delay, "======" + name + " start from finish======");
                }
                //++20201109 由于接口调用阻塞了现场
                watch(curIndex);
            }
        }

        private void CancelWatchTimer()
        {
            lock (watchTimerLock)
            {
                if (watchTimer != null)
                {
                    watchTimer.Dispose();
                    watchTimer = null;
                }
            }
        }

        /// <summary>
        /// Replaces any armed watchdog with one for this batch; the lock keeps concurrent senders
        /// from leaving an extra timer running.
        /// </summary>
        private void ScheduleWatchTimer(int curIndex, int watchDelay)
        {
            lock (watchTimerLock)
            {
                if (watchTimer != null)
                {
                    watchTimer.Dispose();
                }

                watchTimer = DateTimeUtil.SetTimeOut(delegate (Object o) { OnWatchTimeout(curIndex); }, watchDelay);
            }
        }

        private void OnWatchTimeout(int curIndex)
        {
            // Ignored once a newer batch exists or this one has completed.
            if (curIndex != current)
            {
                return;
            }

            if (tot <= 0 || success + failed >= tot)
            {
                return;
            }

            // Start is called directly here; the next batch that finds rows increments current and
            // so discards the old callbacks.
            if (!StrictSingleCycle)
            {
                //===代表这个通道挂了，那么就把批次更新为第二批
                tot = 0;
                if (WriteLog)
                    LoggerHandler.Debug(this, "======" + name + "已等待120s未完成，开始新一轮======");
                Start();
                return;
            }

            Boolean sendLockEntered = false;
            try
            {
                // Non-blocking: if a DoSend holds lockObj, it is left to finish and the check
                // repeats in 30 s.
                Monitor.TryEnter(lockObj, ref sendLockEntered);
                if (!sendLockEntered)
                {
                    if (WriteLog)
                        LoggerHandler.Error(this, "======" + name + "仍有发送正在执行，为避免重叠查询，30s后继续检查======");
                    ScheduleWatchTimer(curIndex, 30000);
                    return;
                }

                // Re-checked under the lock, because a send may have completed the batch, or a new
                // batch begun, after the first check.
                if (curIndex != current)
                {
                    return;
                }

                if (tot <= 0 || success + failed >= tot)
                {
                    return;
                }

                // Bumping current drops every still-queued row of this batch. Start is not called
                // directly because cycleRunning is still 1 and it would refuse.
                current++;
                tot = 0;
                if (WriteLog)
                    LoggerHandler.Error(this, "======" + name + "已等待120s且当前无发送执行，丢弃本轮剩余回调并安排下一轮======");
            }
            finally
            {
                if (sendLockEntered)
                {
                    Monitor.Exit(lockObj);
                }
            }

            ScheduleNextCycle(delay, "======" + name + " start from watchdog recovery======");
        }

        /// <summary>
        /// Called at batch start and after each send, so the 120 s counts from the last finished
        /// send. It re-arms only while the batch is current and unfinished.
        /// </summary>
        protected void watch(int curIndex)
        {
            CancelWatchTimer();
            if (curIndex == current && tot > 0 && success + failed < tot)
            {
                ScheduleWatchTimer(curIndex, 120000);
            }
        }
        protected void watch()
        {
            watch(current);
        }

        /// <summary>
        /// Whole-table send used when PartSend is false; the base version does nothing.
        /// </summary>
        public virtual void DoAllSend(Hashtable[] infos, int curIndex)
        {
        }
    }
}
