/*
 * Runs a schedule of action blocks against a one-second timer. Each tick derives the tick count
 * from the wall-clock time since startTime and starts every block that is due, not yet started and
 * able to run. It also watches blocks that overrun their scheduled end, and removes finished or
 * cancelled blocks while raising the matching events. Start, Stop, Pause and Restart drive the
 * timer under syncObject, while the tick callback uses an interlocked level counter so that only
 * one tick body runs at a time. After enough ticks with no robot block due, it queues a runtime
 * optimization on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public class ExecutionEngine
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(ExecutionEngine).FullName);

        /// <summary>
        /// Null before Start and after Stop; Pause and Restart act only while it exists.
        /// </summary>
        private Timer oneSecondTimer;
        private DateTime startTime;
        /// <summary>
        /// Whole seconds since startTime, recomputed on each tick rather than accumulated.
        /// </summary>
        private int tickCount;
        private bool isRunning;
        /// <summary>
        /// Blocks still to run or finish; the tick callback removes finished and cancelled ones.
        /// </summary>
        private readonly ActionBlockCollection scheduledActionBlocks;
        /// <summary>
        /// Count of tick callbacks in progress, changed only through Interlocked.
        /// </summary>
        private int reentrancyLevel;       

        private readonly object syncObject = new object();
        
        public event ActionBlockStatusEventHandler ActionBlockStarted;
        public event ActionBlockStatusEventHandler ActionBlockFinished;
        public event ActionBlockStatusEventHandler ActionBlockTimingJittered;
        public event EventHandler<ScheduleExecutionEventArgs> ExecutionStarted;
        public event EventHandler<ScheduleExecutionEventArgs> ExecutionStopped;
        public event EventHandler ErrorOccured;


        /// <summary>
        ///  コードピッチングを実行するまでの tick 数
        /// </summary>
        public const int CodePitchingThreshold = 120;

        // 猶予時間(64bit演算にして、キャストするのも嫌なのでintで)
        public const int GracePeriod = 20;

        // 期限切れと判定するまでの時間(64bit演算にして、キャストするのも嫌なのでintで)
        public const int Overdue = 15;

        // コードピッチングカウンタ
        private int codePitchingCounter;

        // InProgressになっているロボットを使うABかどうかをチェックする変数
        private int runningRobotActionBlocksCount;
       

        public ExecutionEngine(ActionBlockCollection scheduledActionBlocks)
        {
            // A null or empty schedule is rejected, so the engine starts with at least one block.
            if (scheduledActionBlocks == null || scheduledActionBlocks.Count == 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,"Invalid schedule null or empty."),"scheduledActionBlocks");
            }
            this.scheduledActionBlocks = scheduledActionBlocks;
        }


        /// <summary>
        /// Set to false when the block at index 0 first starts, and reset by neither Start nor
        /// Stop, so startTime is re-pinned at most once per engine instance.
        /// </summary>
        bool isFirstActionBlock = true; 
        
        public void Start()
        {
            lock (syncObject)
            {
                // Only a Start after construction or after Stop creates the timer and resets the
                // clock. A Start while the timer exists just sets isRunning and raises
                // ExecutionStarted again, leaving the timer's schedule as it is.
                if (oneSecondTimer == null)
                {
                    startTime = DateTime.Now; 
                    tickCount = 0;
                    ElapsedTime = TimeSpan.Zero;
                    oneSecondTimer = new Timer(OnOneSecondElapsed, null, 0, 1000);
                    logger.Info(string.Format("Execution Engine started at {0}.",startTime.ToLongTimeString()));
                }
                this.isRunning = true;
            }
            this.NotifyExecutionEngineStarted(this.tickCount, this.startTime);
        }
        
        public void Stop()
        {
            DateTime timestamp;
            // Captured before the lock and the reset, so ExecutionStopped reports the tick count
            // reached rather than zero.
            int tick = this.tickCount;
            lock (syncObject)
            {
                timestamp = DateTime.Now;
                this.isRunning = false;
                if (oneSecondTimer != null)
                {
                    oneSecondTimer.Dispose();
                    oneSecondTimer = null;
                    tickCount = 0;
                    ElapsedTime = TimeSpan.Zero;
                    logger.Info(string.Format("Execution Engine stopped at {0}.",timestamp.ToLongTimeString()));
                }
            }
            this.NotifyExecutionEngineStopped(tick,timestamp);
        }

        public void Pause()
        {
            lock (syncObject)
            {
                if (oneSecondTimer != null)
                {
                    DateTime timestamp = DateTime.Now;
                    this.isRunning = false;
                    // startTime is not shifted, so the paused time counts
                    // toward ElapsedTime. On Restart, every block that fell due during the pause
                    // starts on the same tick.
                    oneSecondTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    logger.Info(string.Format("Execution Engine paused at {0}.", timestamp.ToLongTimeString()));
                }
            }
        }

        public void Restart()
        {
            lock (syncObject)
            {
                if (oneSecondTimer != null)
                {
                    DateTime timestamp = DateTime.Now;
                    //起動はInitial Delay の 1 sec を省略できる。
                    oneSecondTimer.Change(0, 1000);
                    this.isRunning = true;
                    logger.Info(string.Format("Execution engine restarted at {0}.", timestamp.ToLongTimeString()));
                }
            }
        }

        private void OnOneSecondElapsed(object sender)
        {
            // This callback does not take syncObject, so it can run alongside Start, Stop or
            // Pause. The level is counted atomically, so only one callback at a time sees 1.
            int level = Interlocked.Increment(ref reentrancyLevel);

            try
            {
                // immediate実験中にスケジュールをユーザ修正したとき
                // 再入ガード
                if (level == 1)
                {
                    // elapsed time を計測開始してからの経過時間にする。
                    // また経過秒に対応した tickCount を追加 (tickCountの累積計算をなくす)
                    var timestamp = DateTime.Now;
                    DateTime timestampUtc = timestamp.ToUniversalTime();
                    DateTime startTimeUtc = startTime.ToUniversalTime();
                    ElapsedTime = timestampUtc.Subtract(startTimeUtc);


                    // Example: startTime 10:00:00.000 and a tick at 10:00:03.700 give an
                    // ElapsedTime of 3.7 s and a tickCount of 3. Both times are converted to UTC
                    // first, so a daylight-saving change between them does not shift the count.
                    this.tickCount = (int)ElapsedTime.TotalSeconds; // truncate seconds
                    // Every block whose scheduled start has been reached, including ones already
                    // running or finished; the checks below pick the work that matches each
                    // block's state.
                    IList<ActionBlock> activeAbList = 
                        this.scheduledActionBlocks.FindAll(ab => ab.ScheduledStartTime() <= this.tickCount);

                    // 有効なアクションブロックの処理を行う
                    foreach (var actionBlock in activeAbList)
                    {                        
                        // 実行時刻の超過したアクションブロックのExecuteメソッドを呼び出す。
                        if (
                            (actionBlock.ScheduledStartTime() <= this.tickCount) &&
                            (actionBlock.State == ActionBlockState.NotYetStarted) && 
                            actionBlock.CanExecute()) 
                        {
                            //最初のアクションブロックが開始したときの時刻で開始時間を固定する
                            //計測開始時に初期化されているので、ここを処理することでStartTimeが固定される。                            
                            if (this.scheduledActionBlocks.IndexOf(actionBlock) == 0 && isFirstActionBlock)
                            {
                                // Pinning startTime moves time zero to the first real start.
                                // Example: Start at 10:00:00, with block 0 scheduled at 0 but
                                // CanExecute false until 10:00:07; startTime becomes 10:00:07, so
                                // the next tick computes tickCount 1 instead of 8.
                                startTime = timestamp;
                                isFirstActionBlock = false;
                                logger.Trace(string.Format("First ActionBlock started at {0}", startTime.ToLongTimeString()));
                            }

                            actionBlock.Execute(this.tickCount);
                            logger.Trace(string.Format("Started {0}. TickCount = {1}, TimeStamp={2}", actionBlock.ToLogString(), tickCount, timestamp.ToLongTimeString()));
                            
                            this.NotifyActionBlockStarted(actionBlock, timestamp);
                        }

                        // アクションが予定の終了時刻を超えているうち、アクションがしかんりょうしていないここの判定は、
                        // アクションブロックの名前に固有の判定
                        int expectedEndTime = actionBlock.ScheduledEndTime();
                        // A block counts as overdue once tickCount passes its scheduled end while
                        // it is not finished.
                        if (expectedEndTime < this.tickCount && !actionBlock.IsFinished)
                        {
                            if (actionBlock.Type == ActionBlockType.Barcode || // Barcode as AB
                                actionBlock.Type == ActionBlockType.MasterABResource) // MasterAB_With_StationName
                            {
                                // デフォルトのアクションブロックの事故だと判断して、このABを未完了でも完了にする
                                logger.Trace(string.Format("Jitters: {0} TickCount={1}, TimeStamp={2}", actionBlock.ToLogString(), tickCount, timestamp.ToLongTimeString()));
                                // Barcode and MasterABResource blocks are forced to finish after
                                // the grace period. Example: an end of 100 and a GracePeriod of 20
                                // force Finish from tickCount 121 on; from 101 to 120 only the
                                // jitter trace is written.
                                if (expectedEndTime + GracePeriod < this.tickCount)
                                {
                                    actionBlock.Finish();
                                    logger.Warn(string.Format("Jitters: {0} forcibly finished after {1} s. overdue.", actionBlock.ToLogString(), GracePeriod));
                                }
                            }
                            else
                            {
                                if (actionBlock.State != ActionBlockState.Running)
                                {
                                    logger.Warn(string.Format("Jitters: {0} should be Running.", actionBlock.ToLogString()));
                                    // An overdue block that is not Running only gets a warning; no
                                    // jitter event is raised for it on this tick.
                                    continue;
                                }
                                logger.Trace(string.Format("Jitters: {0} TickCount={1}, TimeStamp={2}", actionBlock.ToLogString(), tickCount, timestamp.ToLongTimeString()));

                                // Raised again on every tick while a running block stays overdue.
                                NotifyActionBlockTimingJittered(actionBlock, timestamp);
                            }
                        }
                        else if (actionBlock.State == ActionBlockState.Finished)
                        {
                            logger.Trace(string.Format("Finished {0} TickCount={1}  ActionBlocks.Count={2}, TimeStamp={3}",
                                actionBlock.ToLogString(), tickCount, scheduledActionBlocks.Count, timestamp.ToLongTimeString()));
                            // Removing the block here means the sweep below cannot find it again,
                            // so ActionBlockFinished fires once for it.
                            this.scheduledActionBlocks.Remove(actionBlock);
                            this.NotifyActionBlockFinished(actionBlock, timestamp);
                        }
                    }

                    // Catches finished or cancelled blocks the loop above did not remove, such as
                    // blocks whose scheduled start is still ahead and so were not in activeAbList.
                    foreach (var actionBlock in this.scheduledActionBlocks.FindAll(
                        ab => ab.State == ActionBlockState.Finished || ab.State == ActionBlockState.Cancelled))
                    {
                        logger.Trace(string.Format("Finished {0} | TickCount={1} | ActionBlocks.Count={2}", actionBlock.ToLogString(), tickCount, this.scheduledActionBlocks.Count));
                        this.scheduledActionBlocks.Remove(actionBlock);
                        this.NotifyActionBlockFinished(actionBlock, timestamp);
                    }
                    
                    // コードピッチング
                    if (codePitchingCounter > CodePitchingThreshold)
                    {
                        // Example: the counter starts at 0 and is checked before it is
                        // incremented, so the first optimization is queued on the 122nd tick that
                        // runs this body. While any due block is a RobotActionBlock, the counter
                        // keeps growing and the run waits.
                        if (activeAbList.All(ab => !(ab is RobotActionBlock)))
                        { 
                            // Queued on the thread pool so the tick callback does not wait for it;
                            // the counter then restarts at 0 and is raised to 1 at once below.
                            ThreadPool.QueueUserWorkItem(state => AppEnvironment.RunOptimization(false));
                            codePitchingCounter = 0;
                        }
                    }
                    codePitchingCounter++;
                }
                else
                {
                    // 再入中なら何もせず復帰する
                    logger.Debug(string.Format("OnOneSecondElapsed(): Re-entrancy level is {0}.", reentrancyLevel));
                }
                   
            }
            catch (Exception exception)
            {
                // Any exception ends this tick's work early and is logged and raised as
                // ErrorOccured; the next tick recomputes everything from startTime.
                logger.ErrorException("Unexpected exception caught in 'OnOneSecondElapsed(...)'", exception);
                this.NotifyErrorOccured();
            }
            finally
            {
                // Runs even after an exception, so a failed tick does not block later ticks.
                Interlocked.Decrement(ref reentrancyLevel);
            }
        }

        public DateTime StartTime
        {
            get
            {
                return this.startTime;
            }
        }

        public bool IsRunning
        {
            get
            {
                return this.isRunning;
            }
        }

        public TimeSpan ElapsedTime
        {
            get;
            private set;
        }
     

        /// <summary>
        /// Logs an error naming the sample ids when more than one robot block is Running. It does
        /// so only when that count differs from the one seen last time, so the same overlap is not
        /// logged on every call. Example: running blocks of samples A and B produce "A and B". The
        /// result is always true.
        /// </summary>
        private bool AssertRunningRobotActionBlocks()
        {
            IList<ActionBlock> runningRobotActionBlocks =
                this.scheduledActionBlocks.FindAll(ab => (ab is RobotActionBlock) && (ab.State == ActionBlockState.Running));
            int runningRobotActionBlocksCount = runningRobotActionBlocks.Count();
            if (runningRobotActionBlocksCount > 1 && this.runningRobotActionBlocksCount != runningRobotActionBlocksCount)
            {
                var sb = new StringBuilder();
                foreach (var c in runningRobotActionBlocks.ToArray())
                {
                    sb.Append(c.AssociatedJob.SampleId);
                    if (runningRobotActionBlocks.LastOrDefault() != c)
                    {
                        sb.Append(" and ");
                    }
                }
                logger.Error(string.Format(" {0} are trying to execute robotic actions simultaneously! ", sb.ToString()));
            }

            this.runningRobotActionBlocksCount = runningRobotActionBlocksCount;

            return true;
        }

        /// <summary>
        /// Each Notify method raises its event only when handlers are attached.
        /// </summary>
        private void NotifyActionBlockStarted(ActionBlock actionblock, DateTime timestamp)
        {
            if (this.ActionBlockStarted != null)
            {
                this.ActionBlockStarted(this, new ActionBlockStatusEventArgs(actionblock, timestamp));
            }
        }

        private void NotifyActionBlockFinished(ActionBlock actionblock, DateTime timestamp)
        {
            if (this.ActionBlockFinished != null)
            {
                this.ActionBlockFinished(this, new ActionBlockStatusEventArgs(actionblock, timestamp));
            }
        }

        private void NotifyActionBlockTimingJittered(ActionBlock actionblock, DateTime timestamp)
        {
            if (ActionBlockTimingJittered != null)
            {
                ActionBlockTimingJittered(this, new ActionBlockStatusEventArgs(actionblock, timestamp));
            }
        }

        private void NotifyExecutionEngineStopped(int tick, DateTime timestamp)
        {
            if (this.ExecutionStopped != null)
            {
                this.ExecutionStopped(this, new ScheduleExecutionEventArgs(tick, timestamp));
            }
        }
       
        private void NotifyExecutionEngineStarted(int tick, DateTime timestamp)
        {
            if (this.ExecutionStarted != null)
            {
                this.ExecutionStarted(this, new ScheduleExecutionEventArgs(tick, timestamp));
            }
        }
        private void NotifyErrorOccured()
        {
            if (this.ErrorOccured != null)
            {
                this.ErrorOccured(this, EventArgs.Empty);
            }
        }
    }
}
