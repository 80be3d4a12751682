namespace Telbezo.Palplus.Scheduler.Implementation
{
    #region using

    using System;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using Telbezo.Palplus.SampleLibrary.Implementation;

    using NLog;

    using Base.Exceptions;

    using Telbezo.Palplus.Scheduler.DtoImplementation;
    using Telbezo.Palplus.Scheduler.Execution;
    using Telbezo.Palplus.SampleLibrary;

    #endregion using

    /// <summary>
    /// Processes the samples in the sample list.
    /// </summary>
    /// <remarks>
    /// Single-threaded in the background.
    /// </remarks>
    internal class SampleListExecutor : IDisposable
    {
        #region Events

        /// <summary>
        /// Occurs when SampleListExecutor finished executing all samples.
        /// </summary>
        public event EventHandler SampleQueueFinished;

        /// <summary>
        /// Occurs when SampleExecutor finished executing a Sample.
        /// </summary>
        public event EventHandler<SampleEventArgs> SampleFinished;

        #endregion Events

        #region Attributes

        /// <summary>
        /// Sample execution thread.
        /// </summary>
        private readonly Thread worker;
        /// <summary>
        /// Written only by the worker, in ProcessOneSample and HandleCannotAcquireLock. Other
        /// threads read it through CurrentSample.
        /// </summary>
        private Sample currentSample;
        private bool disabled;
        private bool isProcessingSample;
        private bool stepwiseExecutionModeActive;
        private readonly OnSampleWaitsForActivityConfirmation activityConfirmationDelegate;
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker waits wake it only once.
        /// ProcessSamples then drains the list until no sample comes back.
        /// </summary>
        private readonly AutoResetEvent moreSamplesAvailable = new AutoResetEvent(false);
        private volatile bool disposed;
        private readonly SchedulerSettings schedulerSettings = SchedulerSettings.Instance();
        private readonly LocalSampleList localSampleList;
        private readonly IResourceAccess resourceAccess;
        private readonly MachineObjectDataCache machineObjectDataCache;
        /// <summary>
        /// Set by ShutDown and Dispose on caller threads and read by the worker. It is volatile so
        /// the worker sees the change without a lock.
        /// </summary>
        private volatile bool isShutDownRequested;
        private readonly ICleanupControl cleanupController;
        private readonly IResourceLocking lockController;
        private SignalEventCollector signalEventCollector;

        /// <summary>
        /// Logger instance for the current class type.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger(typeof(SampleListExecutor).FullName);

        #endregion Attributes

        #region Constructors

        /// <summary>
        /// Constructs a SampleListExecutor.
        /// </summary>
        /// <param name="sampleList"></param>
        /// <param name="machineObjectDataCache"></param>
        /// <param name="resourceAccess"></param>
        /// <param name="cleanupController"></param>
        /// <param name="robotResoureLockController"></param>
        public SampleListExecutor(LocalSampleList sampleList, MachineObjectDataCache machineObjectDataCache, IResourceAccess resourceAccess, ICleanupControl cleanupController, IResourceLocking robotResoureLockController, OnSampleWaitsForActivityConfirmation activityConfirmationDelegate)
        {
            if (sampleList == null)
            {
                throw new ArgumentNullException("sampleList");
            }

            if (machineObjectDataCache == null)
            {
                throw new ArgumentNullException("machineObjectDataCache");
            }

            if (activityConfirmationDelegate == null)
            {
                throw new ArgumentNullException("activityConfirmationDelegate");
            }

            this.localSampleList = sampleList;
            // Both events wake the worker through the same handler, which also starts the signal
            // collector.
            this.localSampleList.SampleListNotEmpty += this.OnSamplesAvailable;
            this.localSampleList.TriggeredSampleAvailable += this.OnSamplesAvailable;

            this.machineObjectDataCache = machineObjectDataCache;
            this.activityConfirmationDelegate = activityConfirmationDelegate;
            this.cleanupController = cleanupController;
            this.lockController = robotResoureLockController;

            this.resourceAccess = resourceAccess;

            // The worker is started from the constructor, so it may run before the caller has
            // stored this instance. IsBackground lets the process exit while the worker still
            // waits.
            this.worker = new Thread(this.DoWork) { Name = "Executor" };
            this.worker.IsBackground = true;
            this.worker.Start();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Returns true, if this SampleListExecutor is currently processing a sample.
        /// </summary>
        public bool IsProcessingSample
        {
            get
            {
                return isProcessingSample;
            }
        }

        /// <summary>
        /// Returns true, if this SampleListExecutor is not processing any samples.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return !this.IsProcessingSample;
            }
        }

        /// <summary>
        /// Returns the sample that is currently being processed or null, if no sample is being processed.
        /// </summary>
        public ISample CurrentSample
        {
            get 
            {
                CheckDisposed();
                return this.currentSample; 
            }
            // The cast with as stores null for any ISample that is not a Sample.
            private set { this.currentSample = value as Sample; }
        }

        public SignalEventCollector SignalEventCollector
        {
            get { return signalEventCollector; }
            // The previous collector is unsubscribed first so its events stop reaching this
            // executor. The value must not be null, since the subscription below dereferences it.
            set
            {
                if (signalEventCollector != null)
                {
                    signalEventCollector.SignalEventOccured -= OnSignalEventOccured;
                }
                signalEventCollector = value; 
                signalEventCollector.SignalEventOccured += OnSignalEventOccured;
            }
        }


        #endregion Properties

        #region Methods

        /// <summary>
        /// Disables execution of samples.
        /// </summary>
        /// <remarks>
        /// The SampleExecutor processes all samples in the sample list and then remains idle. New samples are not processed until Enable() is called.
        ///
        /// If this SampleExecutor is idle, Disable() returns immediately. Otherwise, this call returns, once the execution of the current sample is complete and no further samples are executed.
        /// </remarks>
        public void Disable()
        {
            CheckDisposed();
            // Only sets the flag. The worker checks it before taking each sample, so a running
            // sample completes and queued samples stay in the list.
            this.disabled = true;
        }

        /// <summary>
        /// Enables execution of samples.
        /// </summary>
        /// <remarks>
        /// A SampleExecutor can be in enabled or disabled state. (See Disable() for further informations).
        /// This method puts a SampleExecutor into enabled state.
        /// This call returns immediately.
        /// Execution of samples restarts immediately.
        /// </remarks>
        public void Enable()
        {
            CheckDisposed();
            this.disabled = false;
            // Wakes the worker so samples queued while disabled are picked up without waiting for
            // another enqueue.
            this.moreSamplesAvailable.Set();
        }

        /// <summary>
        /// Shuts down this SampleExecutor.
        /// </summary>
        /// <remarks>
        /// If this SampleExecutor is currently idle, ShutDown() returns immediately. If this SampleExecutor is processing a sample, ShutDown() returns once the currently executing samples has finished executing. No further samples are executed.
        ///
        /// This method may be called multiple times without restrictions.
        /// </remarks>
        public void ShutDown()
        {
            // The collector is stopped before the worker is told to stop. Repeated calls only
            // repeat Stop and Set.
            if (signalEventCollector != null)
            {
                signalEventCollector.Stop();
            }

            this.isShutDownRequested = true;
            // Set after raising the flag, so the woken worker finds the flag at its next check and
            // leaves the loop.
            this.moreSamplesAvailable.Set();
        }

        /// <summary>
        /// Aborts the specified sample, if the specified sample is currently executing.
        /// </summary>
        /// <param name="currentSample"></param>
        public void AbortCurrentlyRunningSample(ISample currentSample)
        {
            if (currentSample == null)
            {
                throw new ArgumentNullException("currentSample");
            }

            CheckDisposed();

            // Only the sample the worker currently holds is aborted; any other sample passed in is
            // ignored.
            if (!currentSample.Equals(this.CurrentSample))
            {
                return;
            }

            // DANGER!! May actually be null, isProcessingSample and CurrentSample are maintained
            // in another thread and CurrentSample might become null while checked...
            ISample sampleToAbort = this.CurrentSample;

            if (sampleToAbort != null)
            {
                sampleToAbort.Abort();
            }
        }

        /// <summary>
        /// Returns information about the sample currently executed by this SampleListExecutor for the specified client.
        /// </summary>
        /// <param name="clientId">The CDSs client id.</param>
        /// <returns>A SampleExecutionInformation instance for the specified client or one with empty strings, if there currently is no sample for the specified client being processed.</returns>
        /// <exception cref="ArgumentException">The specified clientId is null or empty.</exception>
        public SampleExecutionInformation CreateSampleExecutionInformation(string clientId)
        {
            if (String.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("is null or empty", "clientId");
            }

            CheckDisposed();

            // DANGER!! May actually be null, isProcessingSample and CurrentSample are maintained
            // in another thread and CurrentSample might become null while checked...
            ISample currentlyProcessedSample = this.CurrentSample;

            // A client only sees its own sample. When idle, or while another client's sample runs,
            // the answer carries the client id and empty strings.
            if (!this.IsProcessingSample || currentlyProcessedSample == null || clientId != currentlyProcessedSample.Context.ClientId)
            {
                return new SampleExecutionInformation(clientId, String.Empty, String.Empty);
            }

            string deltaScriptExecutionLog =
                currentlyProcessedSample.Context.ExecutionLogger.GetDeltaLog();

            return new SampleExecutionInformation(
                    currentlyProcessedSample.Context.ClientId,
                    currentlyProcessedSample.SampleId,
                    deltaScriptExecutionLog);
        }

        /// <summary>
        /// Controls, whether or not execution of scripts is performed in stepwise mode.
        /// </summary>
        public bool StepwiseExecutionMode
        {
            get
            {
                CheckDisposed();
                return this.stepwiseExecutionModeActive;
            }
            set
            {
                CheckDisposed();

                // The flag is stored first so samples started later pick it up in
                // ProcessOneSample. The running sample, if any, is switched at once.
                this.stepwiseExecutionModeActive = value;

                // DANGER!! May actually be null, isProcessingSample and CurrentSample are maintained
                // in another thread and CurrentSample might become null while checked...
                ISample sampleToExecute = this.CurrentSample;

                if (sampleToExecute != null)
                {
                    if (value)
                    {
                        sampleToExecute.Context.Environment.EnableStepwiseExecutionMode(this.OnSampleWaitingForActivityConfirmation);
                    }
                    else
                    {
                        sampleToExecute.Context.Environment.DisableStepwiseExecution();
                    }
                }
            }
        }

        /// <summary>
        /// Confirms the current activity for the currently executed sample, if the sample currently processed is operating in stepwise execution mode.
        /// </summary>
        public void ConfirmNextStep()
        {
            CheckDisposed();

            // DANGER!! May actually be null, isProcessingSample and CurrentSample are maintained
            // in another thread and CurrentSample might become null while checked...
            ISample sampleToExecute = this.CurrentSample;

            if (sampleToExecute != null)
            {
                sampleToExecute.Context.Environment.ConfirmNextStep();
            }
        }

        /// <summary>
        /// Handed to the sample environment as its confirmation callback. It forwards to the
        /// delegate given in the constructor and throws once this executor is disposed.
        /// </summary>
        public void OnSampleWaitingForActivityConfirmation()
        {
            CheckDisposed();

            if (activityConfirmationDelegate != null)
            {
                activityConfirmationDelegate();
            }
        }

        private void OnSignalEventOccured(object sender, SignalEventArgs e)
        {
            try
            {
                // Signal events apply only to the list's running sample, and only when the
                // chromatograph for its client role knows the signal's object id.
                ISample sample = localSampleList.RunningSample;
                if (sample != null)
                {
                    string clientRoleName = sample.Context.ClientRoleName;
                    
                    var injectedSignal = resourceAccess.GetChromatograph(clientRoleName).GetInjectedSignal(e.SignalEvent.ObjectId);
                    if (injectedSignal != null)
                    {
                        sample.Context.InjectedSignal = e.SignalEvent;
                    }
                }
            }
            catch (PalException exception)
            {
                // PalException is logged and swallowed so a failed lookup does not propagate to
                // whoever raised the event. Other exceptions propagate.
                logger.WarnException("An exception occured while processing a signal event.", exception);
            }
        }

        public StoppedAtNextActivityEventArgs CreateStoppedAtNextActivityEventArgs()
        {
            CheckDisposed();

            ISample currentSample = CurrentSample;
            
            // Throws when idle. The args constructor also throws if the sample has no current
            // activity or bounds.
            if (!IsProcessingSample || currentSample == null)
            {
                throw new InvalidOperationException("Cannot stop in stepwise execution mode while executor is not processing a sample");
            }

            return new StoppedAtNextActivityEventArgs(
                currentSample.Context.ClientId, 
                currentSample.SampleId,
                currentSample.Context.Environment.CurrentActivity, 
                currentSample.Context.Environment.CurrentActivityBounds);
        }

        #endregion Methods

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this SampleListExecutor instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected void Dispose(bool disposing)
        {
            // Calls after the first do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.isShutDownRequested = true;
                    // Wakes an idle worker, so it finds the flag and leaves DoWork at once.
                    this.moreSamplesAvailable.Set();
                    // The worker gets 5000 ms to leave DoWork. After that it is left to end by
                    // itself: it is a background thread and leaves DoWork once its current sample ends.
                    if (!this.worker.Join(5000))
                    {
                        logger.Warn("SampleList Executor thread did not end within 5000 ms; it is left to end by itself.");
                    }

                    // Handlers are removed before the wait handle is closed, so list events no
                    // longer call Set on it.
                    this.localSampleList.SampleListNotEmpty -= this.OnSamplesAvailable;
                    this.localSampleList.TriggeredSampleAvailable -= this.OnSamplesAvailable;
                    this.moreSamplesAvailable.Close();
                }

                this.disposed = true;
            }
        }

        #endregion IDisposable Members

        #region Workload

        /// <summary>
        /// Do continously processes samples until thread is shutdown.
        /// </summary>
        private void DoWork()
        {
            // Loops until a pass ends with shutdown requested. A PalException is logged and a new
            // pass starts; ThreadAbortException and any other exception are rethrown and end the
            // thread.
            while (true)
            {
                try
                {
                    this.ProcessSamples();

                    if (this.isShutDownRequested)
                    {
                        break;
                    }
                }
                catch (PalException exception)
                {
                    logger.ErrorException("Unexpected PalException while executing samples.", exception);
                }
                catch (ThreadAbortException threadAbortException)
                {
                    logger.InfoException("Shutting down SampleList Executor thread due to ThreadAbortException.", threadAbortException);
                    throw;
                }
                catch (Exception exception)
                {
                    logger.FatalException("Unhandled exception occurred.", exception);
                    throw;
                }
            }
        }

        private void ProcessSamples()
        {
            // Idle cleanup runs only while this scheduler still holds the robot lock. Once the
            // lock is returned, further empty passes skip it until a sample takes the lock again.
            // Order: reset the robot, persist settings, return the lock, clear the cache, raise
            // SampleQueueFinished.
            if (!this.localSampleList.Any() && this.lockController.HasRobotLock(SchedulerKind.NormalScheduler))
            {
                logger.Info("LocalSampleList is empty, resetting robot, closing session and going to sleep");
                ISchedulerSettings settings = this.schedulerSettings.ReadSettings();

                if (settings.ResetRobotWhenGoingIdle && !settings.TemporarySuppressResetRobot)
                {
                    this.cleanupController.ResetRobot(Batch.EmptyBatch);
                }
                // The suppression is one-shot: it is cleared and written back every time this path
                // runs, whether or not a reset was skipped.
                settings.TemporarySuppressResetRobot = false;
                this.schedulerSettings.WriteSettings(settings);
                // The lock is returned after the reset, so the reset still runs under the lock.
                this.lockController.ReturnLock(SchedulerKind.NormalScheduler);
                this.machineObjectDataCache.Clear();
                this.OnQueueEmpty();
            }

            // Blocks until samples arrive or Enable or ShutDown is called; the loop below then
            // drains the list.
            this.moreSamplesAvailable.WaitOne();

            ISample sampleFinished = null;
            // The pass goes on while samples come back, refused ones included; null (disabled or
            // empty list) ends it. After a PalException, sampleFinished keeps the value it last
            // received in this pass, so the loop continues only if a sample had already come back.
            do
            {
                try
                {
                    if (this.isShutDownRequested)
                    {
                        break;
                    }

                    sampleFinished = ProcessOneSample();

                    if (sampleFinished != null)
                    {
                        // Removed from the list, then reported, then disposed, so SampleFinished
                        // handlers still get an undisposed sample.
                        this.localSampleList.RemoveRunningSample();
                        this.NotifySampleFinished(sampleFinished);
                        sampleFinished.Dispose();
                    }
                }
                catch (PalException exception)
                {
                    logger.ErrorException("Unexpected exception caught while processing one sample.", exception);
                }
            }
            while (sampleFinished != null);
        }

        private ISample ProcessOneSample()
        {
            // Cleared before every attempt, so between samples and while idle IsProcessingSample
            // is false and CurrentSample is null.
            this.isProcessingSample = false;
            this.CurrentSample = null;

            // Returns without dequeuing, so queued samples wait for Enable.
            if (disabled)
            {
                return null;
            }

            ISample sampleToProcess = this.localSampleList.GetNextSample();

            if (sampleToProcess == null)
            {
                return null;
            }

            logger.Info("Processing Sample ClientId={0}, SampleId={1}", sampleToProcess.Context.ClientId, sampleToProcess.SampleId);

            this.CurrentSample = sampleToProcess;
            this.isProcessingSample = true;

            // Overlappable scripts are refused without taking the robot lock. The refused sample
            // is still returned so it is removed and reported like a finished one.
            if (sampleToProcess.Context.Environment.IsOverlappable)
            {
                sampleToProcess.Refuse("Cannot execute overlappable scripts");
                return sampleToProcess;
            }

            bool weHaveLock = true;

            // The lock is kept across samples and taken only when missing. It is returned only on
            // the idle path in ProcessSamples.
            if (!this.lockController.HasRobotLock(SchedulerKind.NormalScheduler))
            {
                weHaveLock = this.lockController.AcquireLock(SchedulerKind.NormalScheduler);
            }

            if (!weHaveLock)
            {
                // Returning the refused sample instead of null keeps the drain loop running for
                // the next sample.
                return HandleCannotAcquireLock(sampleToProcess);
            }

            if (StepwiseExecutionMode)
            {
                // Applied before Execute so the first activity already waits for confirmation.
                sampleToProcess.Context.Environment.EnableStepwiseExecutionMode(this.OnSampleWaitingForActivityConfirmation);
            }

            sampleToProcess.Execute();
            return sampleToProcess;
        }

        private ISample HandleCannotAcquireLock(ISample sampleToProcess)
        {
            string reason = String.Format(CultureInfo.InvariantCulture, "Cannot acquire lock, refuse sample {0}", sampleToProcess.SampleId);
            sampleToProcess.Refuse(reason);
            // The refused sample never ran, so the state is cleared here.
            this.isProcessingSample = false;
            this.CurrentSample = null;
            return sampleToProcess;
        }

        #endregion Workload

        #region Event invocation

        private void OnSamplesAvailable()
        {
            if (signalEventCollector != null)
            {
                // The collector is started whenever samples arrive and cleared in OnQueueEmpty.
                signalEventCollector.Start();
            }

            this.moreSamplesAvailable.Set();
        }

        private void OnQueueEmpty()
        {
            // Raised on the worker thread after the robot lock is returned and the cache cleared.
            if (SampleQueueFinished != null)
            {
                SampleQueueFinished(this, EventArgs.Empty);
            }

            if (signalEventCollector != null)
            {
                signalEventCollector.Clear();
            }
        }

        private void NotifySampleFinished(ISample sample)
        {
            if (SampleFinished != null)
            {
                // Raised on the worker thread after the sample is removed from the list and before
                // it is disposed.
                SampleFinished(this, new SampleEventArgs(sample));
            }
        }

        #endregion Event invocation

        #region Private methods

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new InvalidOperationException("This instance of SampleListExecutor is already disposed!");
            }
        }

        #endregion
    }
}
