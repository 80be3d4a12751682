// Stand-in for the robot's controller (a device): activity sessions that run the activities for real time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// Runs activities in sessions, aborts them per client and keeps the log of executed activities.
    /// </summary>
    public sealed class MachineExecutionService : IMachineExecutionServiceInternal
    {
        /// <summary>Duration of an activity without a Duration parameter, in seconds.</summary>
        public const double DefaultDuration = 0.2;

        /// <summary>Error code (ErrorCodeId) of the stand-in's device failures.</summary>
        internal const PalError DeviceError = (PalError)9000;

        private readonly object syncObject = new object();
        private readonly List<ActivityRun> runningActivities = new List<ActivityRun>();
        private readonly List<ExecutedActivity> executedActivities = new List<ExecutedActivity>();
        private readonly MachineDataService dataService;
        private readonly Chromatographs chromatographs;

        internal MachineExecutionService(MachineDataService dataService)
        {
            this.dataService = dataService;
            this.chromatographs = new Chromatographs(dataService);
        }

        /// <summary>The known activities started so far, in order.</summary>
        public IList<ExecutedActivity> ExecutedActivities
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.executedActivities.ToList();
                }
            }
        }

        /// <summary>Opens a session in which the client runs activities.</summary>
        public IActivitySession BeginActivitySession(Guid clientId, RobotResources resource, string scopeName)
        {
            return new ActivitySession(this, clientId, scopeName);
        }

        /// <summary>User abort of the client's running activities.</summary>
        public void AbortActivity(Guid clientId)
        {
            this.Abort(clientId, true);
        }

        /// <summary>Error abort of the client's running activities.</summary>
        public void AbortActivityOnError(Guid clientId)
        {
            this.Abort(clientId, false);
        }

        internal ActivityRun Start(ActivitySession session, IActivityData activity, AsyncCallback callback)
        {
            var parameters = activity.ParameterNames.ToDictionary(
                name => name,
                name => Convert.ToString(activity.GetValue(name), CultureInfo.InvariantCulture));
            var run = new ActivityRun(session, activity.ActivityName, parameters, callback);
            lock (this.syncObject)
            {
                if (this.dataService.HasActivity(activity.ActivityName))
                {
                    this.executedActivities.Add(new ExecutedActivity(session.ScopeName, activity.ActivityName, parameters));
                }

                this.runningActivities.Add(run);
            }

            var thread = new Thread(() => this.Run(run));
            thread.IsBackground = true;
            thread.Name = "Activity " + activity.ActivityName;
            thread.Start();
            return run;
        }

        private void Run(ActivityRun run)
        {
            run.Session.AddEvent(run.ActivityName);
            try
            {
                if (!this.dataService.HasActivity(run.ActivityName))
                {
                    throw new PalInvalidResourceException(string.Format(CultureInfo.InvariantCulture, "Activity '{0}' is not available.", run.ActivityName));
                }

                run.Wait(TimeSpan.FromSeconds(ReadDuration(run)));
                this.Perform(run);
                run.Session.AddEvent(run.ActivityName);
                run.Complete(new ActivityResult(run.ActivityName), null);
            }
            catch (PalException exception)
            {
                run.Session.AddEvent(run.ActivityName);
                run.Complete(null, exception);
            }
            catch (Exception exception)
            {
                run.Session.AddEvent(run.ActivityName);
                run.Complete(null, new PalActivityRuntimeError(
                    string.Format(CultureInfo.InvariantCulture, "Activity '{0}' failed on the device: {1}", run.ActivityName, exception.Message),
                    DeviceError, exception, run.ActivityName));
            }
            finally
            {
                lock (this.syncObject)
                {
                    this.runningActivities.Remove(run);
                }

                run.InvokeCallback();
            }
        }

        private void Perform(ActivityRun run)
        {
            switch (run.ActivityName)
            {
                case "Inject":
                case "FakeInjection":
                    this.chromatographs.Inject(ReadTarget(run));
                    break;
                case "WaitForChromatographReady":
                    this.chromatographs.WaitUntilReady(ReadTarget(run), run);
                    break;
                case "Fail":
                    throw new PalActivityRuntimeError(
                        string.Format(CultureInfo.InvariantCulture, "Activity '{0}' failed on the device.", run.ActivityName),
                        DeviceError, null, "Fail");
            }
        }

        private void Abort(Guid clientId, bool byUser)
        {
            List<ActivityRun> runs;
            lock (this.syncObject)
            {
                runs = this.runningActivities.Where(r => r.Session.ClientId == clientId).ToList();
            }

            foreach (var run in runs)
            {
                run.Abort(byUser);
            }
        }

        private static double ReadDuration(ActivityRun run)
        {
            string text;
            if (!run.Parameters.TryGetValue("Duration", out text) || string.IsNullOrEmpty(text))
            {
                return DefaultDuration;
            }

            double seconds;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0)
            {
                throw new PalActivityRuntimeError(
                    string.Format(CultureInfo.InvariantCulture, "Activity '{0}': invalid Duration '{1}'.", run.ActivityName, text),
                    DeviceError, null, "Duration");
            }

            return seconds;
        }

        private static string ReadTarget(ActivityRun run)
        {
            string target;
            if (!run.Parameters.TryGetValue("Target", out target) || string.IsNullOrEmpty(target))
            {
                throw new PalActivityRuntimeError(
                    string.Format(CultureInfo.InvariantCulture, "Activity '{0}' has no Target.", run.ActivityName),
                    DeviceError, null, "Target");
            }

            return target;
        }
    }

    /// <summary>
    /// One entry of the log of executed activities.
    /// </summary>
    public sealed class ExecutedActivity
    {
        internal ExecutedActivity(string scopeName, string name, IDictionary<string, string> parameters)
        {
            this.ScopeName = scopeName;
            this.Name = name;
            this.Parameters = parameters;
        }

        /// <summary>The scope name of the session.</summary>
        public string ScopeName { get; private set; }

        /// <summary>The activity name.</summary>
        public string Name { get; private set; }

        /// <summary>The parameters as invariant text.</summary>
        public IDictionary<string, string> Parameters { get; private set; }

        /// <summary>Name and parameters, e.g. "Move Target=Tray1".</summary>
        public override string ToString()
        {
            return string.Join(" ", new[] { this.Name }.Concat(this.Parameters.Select(p => p.Key + "=" + p.Value)));
        }
    }

    /// <summary>
    /// A session in which a client runs activities; it records their events.
    /// </summary>
    internal sealed class ActivitySession : IActivitySession
    {
        private readonly MachineExecutionService executionService;
        private readonly List<ActivityEventData> events = new List<ActivityEventData>();
        private readonly object syncObject = new object();
        private bool disposed;

        internal ActivitySession(MachineExecutionService executionService, Guid clientId, string scopeName)
        {
            this.executionService = executionService;
            this.ClientId = clientId;
            this.ScopeName = scopeName;
        }

        internal Guid ClientId { get; private set; }

        internal string ScopeName { get; private set; }

        public IAsyncResult BeginExecuteActivity(IActivityData activity, AsyncCallback callback)
        {
            if (activity == null)
            {
                throw new ArgumentNullException("activity");
            }

            if (this.disposed)
            {
                throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Activity session '{0}' is closed.", this.ScopeName));
            }

            return this.executionService.Start(this, activity, callback);
        }

        public IActivityResultData EndExecuteActivity(IAsyncResult asyncResult)
        {
            var run = asyncResult as ActivityRun;
            if (run == null)
            {
                throw new ArgumentException("Not started by this session.", "asyncResult");
            }

            return run.End();
        }

        public IEnumerable<ActivityEventData> GetActivityEvents()
        {
            lock (this.syncObject)
            {
                return this.events.ToList();
            }
        }

        public void Dispose()
        {
            this.disposed = true;
        }

        internal void AddEvent(string activityName)
        {
            lock (this.syncObject)
            {
                this.events.Add(new ActivityEventData(activityName, DateTime.Now));
            }
        }
    }

    /// <summary>
    /// A running activity: completes after its duration, or when aborted.
    /// </summary>
    internal sealed class ActivityRun : IAsyncResult
    {
        private readonly ManualResetEvent abortEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent doneEvent = new ManualResetEvent(false);
        private readonly AsyncCallback callback;
        private volatile bool abortedByUser;
        private IActivityResultData result;
        private PalException exception;

        internal ActivityRun(ActivitySession session, string activityName, IDictionary<string, string> parameters, AsyncCallback callback)
        {
            this.Session = session;
            this.ActivityName = activityName;
            this.Parameters = parameters;
            this.callback = callback;
        }

        internal ActivitySession Session { get; private set; }

        internal string ActivityName { get; private set; }

        internal IDictionary<string, string> Parameters { get; private set; }

        public object AsyncState
        {
            get { return null; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return this.doneEvent; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return this.doneEvent.WaitOne(0); }
        }

        internal void Abort(bool byUser)
        {
            this.abortedByUser = byUser;
            this.abortEvent.Set();
        }

        internal void Wait(TimeSpan time)
        {
            if (this.abortEvent.WaitOne(time))
            {
                this.ThrowAborted();
            }
        }

        internal void ThrowAborted()
        {
            var message = string.Format(CultureInfo.InvariantCulture, "Activity '{0}' aborted.", this.ActivityName);
            if (this.abortedByUser)
            {
                throw new PalUserAbortActivityException(message);
            }

            throw new PalAbortActivityException(message);
        }

        internal void Complete(IActivityResultData activityResult, PalException failure)
        {
            this.result = activityResult;
            this.exception = failure;
            this.doneEvent.Set();
        }

        internal void InvokeCallback()
        {
            if (this.callback != null)
            {
                this.callback(this);
            }
        }

        internal IActivityResultData End()
        {
            this.doneEvent.WaitOne();
            if (this.exception != null)
            {
                throw this.exception;
            }

            return this.result;
        }
    }
}
