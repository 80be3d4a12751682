/*
 * Raises a Tick event from a System.Threading.Timer at a fixed interval, 1000 ms by default. The
 * timer is created stopped; Start sets it going and Stop halts it, both through Timer.Change. In
 * the default mode each timer callback tries this clock's lock without waiting. A tick that
 * arrives while the previous Tick handlers still run is therefore dropped and logged. With
 * allowReentrance the callback raises Tick directly, and handlers may overlap on thread-pool
 * threads.
 */
using System;
using System.Threading;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public class Clock : IDisposable
    {
        private string name;
        private Timer oneSecondTimer;

        /// <summary>
        /// Number of timer callbacks currently inside OnOneSecondElapsed, used only in the
        /// reentrancy log. For example, a handler that runs 2.5 s at a 1000 ms interval makes the
        /// next callback log 2x.
        /// </summary>
        private int reentrancyCount; 
        private bool isDisposed;
        private int tickInterval;
        /// <summary>
        /// Keeps a second Start from resetting the timer's phase; Stop clears it.
        /// </summary>
        private bool isRunning;
        private bool allowReentrance;
        private readonly Logger logger = LogManager.GetLogger(typeof(Clock).FullName);

        /// <summary>
        /// One lock per clock: a tick is skipped while this clock's Tick handler is still running.
        /// </summary>
        private readonly object lockObject = new object();


        /// <summary>
        /// 重複実行しない 1s間隔のClock
        /// </summary>
        /// <param name="name">for TurnaroundTimeTrace</param>
        public Clock(string name)
            : this(name, false, 1000)
        {
        }

        /// <summary>
        /// 各タイマー間隔のClock
        /// </summary>
        /// <param name="name">for TurnaroundTimeTrace</param>
        /// <param name="allowReentrance">重複実行を許可するかどうか</param>
        public Clock(string name, bool allowReentrance, int tickInterval)
        {
            this.name = name;
            this.tickInterval = tickInterval;
            this.allowReentrance = allowReentrance;
            if (allowReentrance)
            {
                // Both timers start with Timeout.Infinite as due time and period, so no callback
                // fires until Start.
                this.oneSecondTimer = new Timer(this.OnOneSecondElapsedWithoutMonitor, null, Timeout.Infinite, Timeout.Infinite);
            }
            else
            {
                this.oneSecondTimer = new Timer(this.OnOneSecondElapsed, null, Timeout.Infinite, Timeout.Infinite);
            }
        }

        public event EventHandler Tick;

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return early at this check; only the disposing path releases the
            // timer.
            if (this.isDisposed)
            {
                return;
            }

            if (disposing)
            {
                if (this.oneSecondTimer != null)
                {
                    this.oneSecondTimer.Dispose();
                    this.oneSecondTimer = null;
                }
            }

            this.isDisposed = true;
        }

        public void Start()
        {
            if (!this.isRunning)
            {
                // A due time of 0 fires the first tick at once, then one tick every tickInterval
                // milliseconds.
                this.oneSecondTimer.Change(0, this.tickInterval);
                logger.Debug(string.Format("Clock(name={0}, interval={1}) started", this.name, this.tickInterval));
            }
            this.isRunning = true;
        }

        public void Stop()
        {
            this.oneSecondTimer.Change(Timeout.Infinite, Timeout.Infinite);
            logger.Debug(string.Format("Clock(name={0}, interval={1}) stopped", this.name, this.tickInterval));
            this.isRunning = false;
        }

        private void OnOneSecondElapsed(object sender)
        {
            var lockTaken = false;
            try
            {
                this.reentrancyCount++;

                // TryEnter does not wait: if another callback of this clock still holds the lock,
                // this tick is skipped rather than queued.
                lockTaken = Monitor.TryEnter(lockObject);

                if (lockTaken)
                {
                    // 再入ない場合はイベントを発生させる。
                    this.NotifyTick();
                }
                else
                {
                    logger.Debug(string.Format("{0}.Clock reentrancy detected: {1}x", this.name, this.reentrancyCount));
                }
            }
            catch (Exception exception)
            {
                logger.ErrorException("{0}.Clock: unexpected exception caught in worker thread.", exception);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }

                this.reentrancyCount--;
            }
        }

        /// <summary>
        /// Used only when allowReentrance is true: there is no lock, so overlapping callbacks each
        /// raise Tick.
        /// </summary>
        private void OnOneSecondElapsedWithoutMonitor(object sender)
        {
            this.NotifyTick();
        }

        /// <summary>
        /// Public, so callers can raise Tick synchronously on their own thread; this path takes no
        /// lock, even in the non-reentrant mode.
        /// </summary>
        public void NotifyTick()
        {
            // コメント> Previously, the code explicity cached a reference to theHandler delegate before calling Invoke.
            // That removed the need for locking objects, and facilitated its use with other threading techniques.
            // https://msdn.microsoft.com/en-us/library/w369ty8x(v=vs.71).aspx
            EventHandler handler = this.Tick;
            if (handler != null)
            {
                handler.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Releases the timer the same way as Dispose(true), but leaves isDisposed unchanged.
        /// </summary>
        private void DisposeTimer()
        {
            if (this.oneSecondTimer != null)
            {
                this.oneSecondTimer.Dispose();
                this.oneSecondTimer = null;
            }
        }
    }
}
