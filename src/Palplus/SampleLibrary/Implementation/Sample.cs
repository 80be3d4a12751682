/*
 * Runs a sample's parsed script of blocks and activities against the machine layer and tracks its
 * lifecycle through status objects. Execute claims the executing flag under syncObject, parses and
 * validates the script, opens an activity session, moves to Running and runs each block, checking
 * for abort between steps; the outcome is mapped to a final state and Terminate then resets if
 * configured, records the final status, closes the execution log, disposes the session and raises
 * SampleTerminated last. Abort, RequestAbort, Refuse and Dispose may run on other threads; they
 * share syncObject with Execute and signal it through the environment's AbortRequest, the Aborting
 * state and the activityRunning flag. Every state change goes through ChangeStatus, which raises
 * SampleStateChanged outside the lock.
 */
namespace Telbezo.Palplus.SampleLibrary.Implementation
{
    using System;
    using System.Globalization;
    using System.Threading;

    using NLog;

    using Telbezo.Palplus.Base;
    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.SampleLibrary.SampleStatus;
    using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;
    using Telbezo.Palplus.SampleLibrary.TimingInformation;
    using Telbezo.Palplus.SampleLibrary.Visitors;

    /// <summary>
    /// A sample: its state, its script and the run of the script on the machine.
    /// </summary>
    public class Sample : ISample
    {
        /// <summary>
        /// In a job's wait block WaitAny gives up after this many milliseconds, so IsFinished is
        /// re-checked about ten times a second.
        /// </summary>
        private const int WaitPollMilliseconds = 100;
        private static readonly Logger logger = LogManager.GetLogger(typeof(Sample).FullName);

        /// <summary>
        /// Guards state, status, executing, activityRunning and disposed so that they are read and
        /// written together.
        /// </summary>
        private readonly object syncObject = new object();
        private readonly SampleContext context;
        private SampleState state = SampleState.Created;
        private ISampleStatus status;
        /// <summary>
        /// True from Execute's claim until the end of Terminate; it decides whether an abort ends
        /// the sample at once or leaves the running Execute to finish it.
        /// </summary>
        private bool executing;
        /// <summary>
        /// True only around the call that executes one activity, telling Abort whether a
        /// machine-level abort has anything to stop.
        /// </summary>
        private bool activityRunning;
        private bool disposed;
        /// <summary>
        /// Volatile so IsTerminated can be read without the lock; it is set in ChangeStatus for
        /// final states reached without a run, or at the end of Terminate.
        /// </summary>
        private volatile bool isTerminated;

        /// <summary>
        /// Creates a sample in state Created.
        /// </summary>
        public Sample(string sampleId, string displayName, SampleScript script)
        {
            // An empty id is rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(sampleId))
            {
                throw new ArgumentNullException("sampleId");
            }
            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            this.SampleId = sampleId;
            this.DisplayName = displayName;
            this.Script = script;
            // The sample starts in Created with a fresh context bound to itself.
            this.context = new SampleContext(this);
            this.status = new SampleCreated(this);
        }

        /// <summary>Raised on every state change.</summary>
        public event SampleStateChangedHandler SampleStateChanged;

        /// <summary>Raised last, once the sample has terminated.</summary>
        public event Action<ISample> SampleTerminated;

        /// <summary>Raised just before the execution log is written.</summary>
        public event Action<ISample> ExecutionLogClosing;

        /// <summary>Id.</summary>
        public string SampleId { get; private set; }

        /// <summary>Name shown to users.</summary>
        public string DisplayName { get; private set; }

        /// <summary>Current state.</summary>
        public SampleState State
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.state;
                }
            }
        }

        /// <summary>Status object of the current state.</summary>
        public ISampleStatus Status
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.status;
                }
            }
        }

        /// <summary>The script.</summary>
        public SampleScript Script { get; private set; }

        /// <summary>The context.</summary>
        public ISampleContext Context
        {
            get { return this.context; }
        }

        /// <summary>The batch.</summary>
        public ISampleBatch Batch { get; set; }

        /// <summary>True once Execute has ended, or once the sample has ended without running.</summary>
        public bool IsTerminated
        {
            get { return this.isTerminated; }
        }

        /// <summary>Suppresses the cleanup and reset after the sample.</summary>
        public bool SuppressAnyCleanupAndReset { get; set; }

        /// <summary>Reason of a refusal; null when not refused.</summary>
        public string RefuseReason { get; private set; }

        /// <summary>
        /// Moves the sample to the state of the status and raises SampleStateChanged when the state changed.
        /// </summary>
        public void ChangeStatus(ISampleStatus newStatus)
        {
            if (newStatus == null)
            {
                throw new ArgumentNullException("newStatus");
            }

            SampleState oldState;
            SampleState newState;
            // Status and state are swapped under one lock so State and Status never show a
            // mismatched pair.
            lock (this.syncObject)
            {
                oldState = this.state;
                this.status = newStatus;
                this.state = newStatus.State;
                newState = this.state;
                // A final state reached without a run, for example through Refuse or an abort
                // before Execute, marks the sample terminated at once; during a run only Terminate
                // does this, after its cleanup.
                if (newState.IsFinal() && !this.executing)
                {
                    this.isTerminated = true;
                }
            }

            // A status with the same state replaces the status object but raises nothing; the
            // event is raised outside the lock so handlers can read State or call back into the
            // sample.
            if (oldState != newState)
            {
                logger.Debug(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: {1} -> {2}", this.SampleId, oldState, newState));
                this.RaiseStateChanged(oldState, newState);
            }
        }

        /// <summary>
        /// Refuses a sample that has not ended yet; the reason goes to the error logger.
        /// </summary>
        public void Refuse(string reason)
        {
            // Refusing a sample already in a final state does nothing and leaves RefuseReason
            // unchanged.
            if (this.State.IsFinal())
            {
                return;
            }

            this.RefuseReason = reason;
            // The reason is recorded in the error logger, NLog and the execution log before the
            // status change, so those entries exist when SampleStateChanged handlers run.
            this.context.ErrorLogger.AddError(reason);
            logger.Info(string.Format(CultureInfo.InvariantCulture, "Sample.{0} refused: {1}", this.SampleId, reason));
            this.LogWarn(string.Format(CultureInfo.InvariantCulture, "Sample refused: {0}", reason));
            this.ChangeStatus(new SampleRefused(this));
        }

        /// <summary>
        /// Sets the abort flag; the sample stops at its next step. A sample that has not started ends Aborted at once.
        /// </summary>
        public void RequestAbort()
        {
            if (this.State.IsFinal())
            {
                return;
            }
            // The flag is set before the executing check, so a run already under way picks it up
            // at its next ThrowIfAbortRequested and ends Aborted through Terminate.
            this.context.Environment.AbortRequest = AbortRequest.Requested;
            lock (this.syncObject)
            {
                // A running sample is left to end itself; only a sample that has not started moves
                // to Aborted here.
                if (this.executing)
                {
                    return;
                }
            }
            this.ChangeStatus(new SampleAborted(this));
        }

        /// <summary>
        /// Aborts the sample: before the run it ends Aborted at once; while running it moves to Aborting and
        /// the running activity is aborted. Nothing happens in a final state.
        /// </summary>
        public void Abort()
        {
            SampleState current;
            bool running;
            bool inActivity;
            var environment = this.context.Environment;
            // One lock gives a consistent snapshot of state, executing and activityRunning for the
            // decisions below.
            lock (this.syncObject)
            {
                current = this.state;
                running = this.executing;
                if (!current.IsFinal())
                {
                    environment.AbortRequest = AbortRequest.Requested;
                }
                inActivity = this.activityRunning;
            }

            if (current.IsFinal())
            {
                return;
            }

            // Without a run there is no session or activity to stop, so the sample ends Aborted
            // directly and ChangeStatus marks it terminated.
            if (!running)
            {
                this.ChangeStatus(new SampleAborted(this));
                return;
            }

            // A second Abort keeps the existing Aborting status; the Aborting state alone makes
            // IsAbortPending true for the running Execute.
            if (current != SampleState.Aborting)
            {
                this.ChangeStatus(SampleStatusBase.For(this, SampleState.Aborting));
            }

            var machineAccess = this.context.MachineLayerAccess ?? environment.MachineAccess;
            // The machine-level abort is sent only while an activity is executing and no job is
            // attached; otherwise the run stops at its next abort check.
            if (inActivity && environment.Job == null && machineAccess != null)
            {
                try
                {
                    // A PalException here is only logged; the flag and the Aborting state stay
                    // set, so the run still ends Aborted at its next check.
                    machineAccess.AbortActivity(MachineAccessHelper.SchedulerClientId);
                }
                catch (PalException exception)
                {
                    logger.WarnException(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: aborting the activity failed.", this.SampleId), exception);
                }
            }
        }

        /// <summary>
        /// True when the client's data system is ready (or the client has none).
        /// </summary>
        public bool IsTriggered()
        {
            // The environment's data system is the default; the controller's lookup replaces it
            // only when it returns one, and a failed lookup keeps the default.
            var dataSystem = this.context.Environment != null ? this.context.Environment.ClientDataSystem : null;
            try
            {
                if (this.context.SchedulerController != null && !string.IsNullOrEmpty(this.context.ClientId))
                {
                    dataSystem = this.context.SchedulerController.ResourceAccess.GetDataSystem(this.context.ClientId) ?? dataSystem;
                }
            }
            catch (PalException exception)
            {
                logger.WarnException("Looking up the data system failed.", exception);
            }
            // A client without any data system counts as triggered.
            return dataSystem == null || dataSystem.IsReady;
        }

        /// <summary>
        /// Runs the sample on the machine and returns when it has ended (Finished, Error, Crashed, Aborted or Invalid).
        /// </summary>
        public void Execute()
        {
            lock (this.syncObject)
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException("Sample." + this.SampleId);
                }
                // A final state or a run already in progress makes a second call return at once,
                // without raising events or calling Terminate.
                if (this.state.IsFinal() || this.executing)
                {
                    return;
                }
                this.executing = true;
            }

            var environment = this.context.Environment;
            var machineAccess = this.context.MachineLayerAccess ?? environment.MachineAccess;
            // Stays Finished unless validation or one of the catch blocks overwrites it.
            var finalState = SampleState.Finished;
            IActivitySession session = null;
            try
            {
                // An already parsed script is neither parsed nor validated again; Validate is
                // skipped when Parse fails.
                if (!this.Script.IsParsed)
                {
                    if (environment.MachineAccess == null)
                    {
                        // Fills in the environment's machine access before parsing so the
                        // environment carries it while Parse and Validate run.
                        environment.MachineAccess = machineAccess;
                    }
                    if (!this.Script.Parse(this.context) || !this.Script.Validate(this.context))
                    {
                        // An invalid script skips the run entirely, yet Terminate still runs with
                        // a null session.
                        finalState = SampleState.Invalid;
                        this.LogWarn(string.Format(CultureInfo.InvariantCulture, "Script invalid: {0}", this.Script.InvalidReason));
                    }
                }

                if (finalState != SampleState.Invalid)
                {
                    if (machineAccess == null)
                    {
                        throw new PalInvalidOperationException("The sample has no machine access.");
                    }

                    // The session is kept both locally and in the environment so Terminate can
                    // dispose it and clear the environment's reference.
                    session = machineAccess.BeginActivitySession(MachineAccessHelper.SchedulerClientId, RobotResources.Robot, "Sample." + this.SampleId);
                    environment.ActivitySession = session;
                    if (environment.Job == null)
                    {
                        // Start and end times are recorded here only when no job is attached.
                        this.context.ExecutionStartTime = DateTime.Now;
                    }

                    // Checked before Running, so an abort that arrives after the claim ends the
                    // sample Aborted without ever entering Running.
                    ThrowIfAbortRequested(environment);
                    this.ChangeStatus(new SampleRunning(this));
                    this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Sample {0} started (method {1}).", this.SampleId, this.Script.MethodName));
                    this.RunBlocks(environment, machineAccess, session);
                    this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Sample {0} finished.", this.SampleId));
                }
            }
            catch (SampleAbortedException)
            {
                finalState = SampleState.Aborted;
                this.LogWarn("Sample aborted.");
            }
            catch (PalAbortActivityException exception)
            {
                finalState = SampleState.Aborted;
                this.LogError("Activity aborted.", exception);
            }
            catch (PalException exception)
            {
                // A PalException while an abort is pending is treated as part of the abort, so the
                // sample ends Aborted rather than Error.
                if (this.IsAbortPending(environment))
                {
                    finalState = SampleState.Aborted;
                    this.LogError("Sample aborted.", exception);
                }
                else
                {
                    finalState = SampleState.Error;
                    // The exception is kept in the environment and marked as raised from the
                    // script for later inspection.
                    environment.OccurredException = exception;
                    environment.ExceptionRaisedFromScript = true;
                    this.context.ErrorLogger.AddErrorFromException(exception, "executing the script");
                    this.LogError("Script failed.", exception);
                }
            }
            catch (Exception exception)
            {
                // Any other exception, including one from a logger, ends the sample Crashed.
                finalState = SampleState.Crashed;
                logger.ErrorException(string.Format(CultureInfo.InvariantCulture, "Sample.{0} crashed.", this.SampleId), exception);
                this.context.ErrorLogger.AddErrorFromException(exception, "executing the script");
                this.LogError("Sample crashed.", exception);
            }

            // Terminate runs on every path after the claim, including Invalid; an exception from
            // Terminate itself reaches the caller.
            this.Terminate(environment, session, finalState);
        }

        /// <summary>
        /// Marks the sample disposed; a running sample is aborted. Further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            bool running;
            lock (this.syncObject)
            {
                if (this.disposed)
                {
                    return;
                }
                // Setting disposed first makes any later Execute throw ObjectDisposedException;
                // Abort takes the lock on its own, so it is called after the lock is released.
                this.disposed = true;
                running = this.executing;
            }

            if (running)
            {
                this.Abort();
            }
        }

        private void RunBlocks(VisitorEnvironment environment, IMachineLayerAccess machineAccess, IActivitySession session)
        {
            // Without a job every block runs stand-alone; with one, each block may have an
            // ActionBlock that the job uses to order it.
            var job = environment.Job;
            foreach (var block in this.Script.Blocks)
            {
                ThrowIfAbortRequested(environment);
                ActionBlock actionBlock = job != null ? job.GetScriptBlock(block.Index) : null;
                // A false result from WaitUntilStarted is treated as an abort.
                if (actionBlock != null && !actionBlock.WaitUntilStarted(environment.AbortHandle))
                {
                    throw new SampleAbortedException();
                }

                // Wait blocks run no activities and never call Finish on their ActionBlock.
                if (block.Type == ActionBlockType.Wait)
                {
                    this.RunWait(environment, block, actionBlock, job);
                    continue;
                }

                foreach (var activity in block.Activities)
                {
                    this.RunActivity(environment, machineAccess, session, activity);
                }

                // Analyze blocks are left unfinished here; every other block with an ActionBlock
                // is finished after all its activities.
                if (actionBlock != null && block.Type != ActionBlockType.Analyze)
                {
                    actionBlock.Finish();
                }
            }
        }

        private void RunWait(VisitorEnvironment environment, ScriptBlock block, ActionBlock actionBlock, Job job)
        {
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Waiting {0} s.", block.WaitSeconds));
            if (job == null)
            {
                // Stand-alone waits wait on the abort handle for the whole time; with WaitSeconds
                // 30 and the handle set after 5 s, WaitOne returns true and the sample aborts
                // after 5 s.
                if (environment.AbortHandle.WaitOne(TimeSpan.FromSeconds(block.WaitSeconds)))
                {
                    throw new SampleAbortedException();
                }
                return;
            }

            // With a job but no ActionBlock for this block, there is nothing to wait for.
            if (actionBlock == null)
            {
                return;
            }

            var handles = new WaitHandle[] { environment.WaitInWaitOverlap, environment.AbortHandle };
            while (!actionBlock.IsFinished)
            {
                // WaitAny returns the index of a signalled handle or WaitTimeout after 100 ms;
                // either handle ends the loop early, while a timeout re-checks IsFinished.
                if (WaitHandle.WaitAny(handles, WaitPollMilliseconds) != WaitHandle.WaitTimeout)
                {
                    break;
                }
            }
            // Leaving the loop aborts only if the AbortRequested flag or the Aborting state is
            // set.
            ThrowIfAbortRequested(environment);
        }

        private void RunActivity(VisitorEnvironment environment, IMachineLayerAccess machineAccess, IActivitySession session, ScriptActivity activity)
        {
            ThrowIfAbortRequested(environment);

            var description = machineAccess.GetActivityDescription(activity.Name);
            if (description == null)
            {
                // An unknown activity name becomes an exception carrying the script line, which
                // Execute's catch blocks map to a final state.
                throw new PalInvalidResourceException(string.Format(CultureInfo.InvariantCulture, "Line {0}: unknown activity '{1}'.", activity.Line, activity.Name));
            }
            // Each run gets a new data object, with the script's parameters copied in by key.
            var data = description.Create();
            foreach (var parameter in activity.Parameters)
            {
                data.SetValue(parameter.Key, parameter.Value);
            }

            environment.CurrentActivity = data;
            environment.CurrentActivityBounds = new SourceBounds(activity.Line);
            // Waiting for step confirmation can take long, so abort is checked again right after
            // it.
            environment.WaitForStepConfirmation();
            ThrowIfAbortRequested(environment);

            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Line {0}: {1} started.", activity.Line, activity.Name));
            lock (this.syncObject)
            {
                // From here until the finally block, Abort may send a machine-level abort for this
                // activity.
                this.activityRunning = true;
            }
            try
            {
                ThrowIfAbortRequested(environment);
                // An ActivityScheduler, when present, runs the activity instead of the direct
                // session call.
                if (environment.ActivityScheduler != null)
                {
                    environment.ActivityScheduler.Execute(environment, data);
                }
                else
                {
                    machineAccess.ExecuteActivity(session, data);
                }
            }
            finally
            {
                lock (this.syncObject)
                {
                    // Cleared even when the activity throws, so Abort never targets an activity
                    // that has already ended.
                    this.activityRunning = false;
                }
            }
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Line {0}: {1} finished.", activity.Line, activity.Name));
        }

        private void Terminate(VisitorEnvironment environment, IActivitySession session, SampleState finalState)
        {
            // Only Aborted, Error and Crashed can trigger a reset, and only after a session was
            // opened; Aborted follows AutomaticResetOnAbort, the others AutomaticResetOnError, so
            // Crashed with AutomaticResetOnError false skips the reset.
            bool failed = finalState == SampleState.Aborted || finalState == SampleState.Error || finalState == SampleState.Crashed;
            var settings = this.context.SchedulerSettings;
            if (failed && session != null && !this.SuppressAnyCleanupAndReset && settings != null
                && this.context.SchedulerController != null && this.Batch != null
                && ((finalState == SampleState.Aborted && settings.AutomaticResetOnAbort)
                    || (finalState != SampleState.Aborted && settings.AutomaticResetOnError)))
            {
                try
                {
                    this.context.SchedulerController.Cleanup.ResetAfterSample(this.context);
                }
                catch (Exception exception)
                {
                    // A failed reset is logged and swallowed so the sample still reaches its final
                    // state.
                    logger.ErrorException(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: reset after sample failed.", this.SampleId), exception);
                }
            }

            if (environment.Job == null)
            {
                this.context.ExecutionEndTime = DateTime.Now;
            }
            // ChangeStatus still sees executing as true here, so IsTerminated stays false until
            // the end of this method.
            this.ChangeStatus(SampleStatusBase.For(this, finalState));

            // Handlers run before Close so they can still add lines to the execution log.
            this.Raise(this.ExecutionLogClosing, "ExecutionLogClosing");
            var executionLogger = this.context.ExecutionLogger;
            if (executionLogger != null)
            {
                executionLogger.Close(finalState);
            }

            if (session != null)
            {
                try
                {
                    session.Dispose();
                }
                catch (Exception exception)
                {
                    // A failing session disposal is logged, and the environment's reference is
                    // cleared anyway.
                    logger.WarnException(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: closing the activity session failed.", this.SampleId), exception);
                }
                environment.ActivitySession = null;
            }

            lock (this.syncObject)
            {
                this.executing = false;
            }
            // Order matters: executing is cleared and IsTerminated set before SampleTerminated, so
            // its handlers see a terminated sample and a new Execute returns at once.
            this.isTerminated = true;
            this.Raise(this.SampleTerminated, "SampleTerminated");
        }

        private bool IsAbortPending(VisitorEnvironment environment)
        {
            // An abort counts as pending when either the environment's flag is set or the sample
            // is in Aborting.
            return environment.AbortRequested || this.state == SampleState.Aborting;
        }

        private void ThrowIfAbortRequested(VisitorEnvironment environment)
        {
            if (this.IsAbortPending(environment))
            {
                // The exception type is private, so only aborts raised by this class reach
                // Execute's first catch.
                throw new SampleAbortedException();
            }
        }

        private void RaiseStateChanged(SampleState oldState, SampleState newState)
        {
            var handler = this.SampleStateChanged;
            if (handler == null)
            {
                return;
            }
            var timestamp = DateTime.Now;
            // Each handler is called on its own and gets the same timestamp; one that throws is
            // logged and does not stop the rest.
            foreach (SampleStateChangedHandler single in handler.GetInvocationList())
            {
                try
                {
                    single(this, oldState, newState, timestamp);
                }
                catch (Exception exception)
                {
                    logger.ErrorException(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: a SampleStateChanged handler failed.", this.SampleId), exception);
                }
            }
        }

        private void Raise(Action<ISample> handler, string name)
        {
            if (handler == null)
            {
                return;
            }
            // Same per-handler isolation as RaiseStateChanged, with the event name in the log
            // message.
            foreach (Action<ISample> single in handler.GetInvocationList())
            {
                try
                {
                    single(this);
                }
                catch (Exception exception)
                {
                    logger.ErrorException(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: a {1} handler failed.", this.SampleId, name), exception);
                }
            }
        }

        private void LogInfo(string message)
        {
            // Writing to the execution log is optional; without a logger these helpers do nothing.
            var executionLogger = this.context.ExecutionLogger;
            if (executionLogger != null)
            {
                executionLogger.Info(message);
            }
        }

        private void LogWarn(string message)
        {
            var executionLogger = this.context.ExecutionLogger;
            if (executionLogger != null)
            {
                executionLogger.Warn(message);
            }
        }

        private void LogError(string message, Exception exception)
        {
            var executionLogger = this.context.ExecutionLogger;
            if (executionLogger != null)
            {
                executionLogger.Error(message, exception);
            }
        }

        private sealed class SampleAbortedException : Exception
        {
        }
    }
}
