namespace Telbezo.Palplus.SampleLibrary.Visitors
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using NLog;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.Base.ParameterFramework;
    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.SampleLibrary.Implementation;
    using Telbezo.Palplus.SampleLibrary.Resources;
    using Telbezo.Palplus.SampleLibrary.TimingInformation;

    /// <summary>
    /// What a running script sees: its parameters, machine access, session, abort flag and the stepwise hook.
    /// </summary>
    public class VisitorEnvironment
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(VisitorEnvironment).FullName);

        private readonly ManualResetEvent abortEvent = new ManualResetEvent(false);
        private readonly AutoResetEvent stepConfirmed = new AutoResetEvent(false);
        private readonly ManualResetEvent waitInWaitOverlap = new ManualResetEvent(false);
        private readonly SchedulerDeclarations schedulerDeclarations = new SchedulerDeclarations();
        private readonly List<IParameterDescription> moduleEntryProcedure = new List<IParameterDescription>();
        private readonly object syncObject = new object();
        private AbortRequest abortRequest = AbortRequest.NotAborted;
        private OnSampleWaitsForActivityConfirmation stepCallback;

        /// <summary>
        /// Creates an environment that reports into the given logger.
        /// </summary>
        public VisitorEnvironment(ErrorLogger errorLogger)
        {
            if (errorLogger == null)
            {
                throw new ArgumentNullException("errorLogger");
            }
            this.ErrorLogger = errorLogger;
        }

        /// <summary>The error logger.</summary>
        public ErrorLogger ErrorLogger { get; private set; }

        /// <summary>Id of the sample.</summary>
        public string SampleId { get; set; }

        /// <summary>Id of the client.</summary>
        public string ClientId { get; set; }

        /// <summary>The sample-list parameters.</summary>
        public IEnumerable<IScriptParameter> ScriptParameters { get; set; }

        /// <summary>The execution log.</summary>
        public SampleExecutionLoggerBase ExecutionLogger { get; set; }

        /// <summary>The error reaction.</summary>
        public ErrorReactionMode ErrorReactionStrategy { get; set; }

        /// <summary>Overlapping targets of the machine.</summary>
        public IEnumerable<IOverlappingResource> AvailableOverlappingResources { get; set; }

        /// <summary>The client's data system.</summary>
        public DataSystem ClientDataSystem { get; set; }

        /// <summary>Machine access.</summary>
        public IMachineLayerAccess MachineAccess { get; set; }

        /// <summary>Runs the activities.</summary>
        public ActivityScheduler ActivityScheduler { get; set; }

        /// <summary>The sample's job in a scheduled batch; null otherwise.</summary>
        public Job Job { get; set; }

        /// <summary>The open activity session while the sample runs.</summary>
        public IActivitySession ActivitySession { get; set; }

        /// <summary>True when the script says <c>@overlappable</c>.</summary>
        public bool IsOverlappable { get; set; }

        /// <summary>The <c>@declare</c> values.</summary>
        public SchedulerDeclarations SchedulerDeclarations
        {
            get { return this.schedulerDeclarations; }
        }

        /// <summary>Parameters of the entry procedure, filled by Parse.</summary>
        public List<IParameterDescription> ModuleEntryProcedure
        {
            get { return this.moduleEntryProcedure; }
        }

        /// <summary>The abort flag.</summary>
        public AbortRequest AbortRequest
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.abortRequest;
                }
            }
            set
            {
                lock (this.syncObject)
                {
                    this.abortRequest = value;
                    if (value == AbortRequest.NotAborted)
                    {
                        this.abortEvent.Reset();
                    }
                    else
                    {
                        this.abortEvent.Set();
                    }
                }
            }
        }

        /// <summary>True when an abort was asked for.</summary>
        public bool AbortRequested
        {
            get { return this.AbortRequest != AbortRequest.NotAborted; }
        }

        /// <summary>Set when an abort is asked for.</summary>
        public WaitHandle AbortHandle
        {
            get { return this.abortEvent; }
        }

        /// <summary>True while the script must not be aborted from outside.</summary>
        public bool CriticalSection { get; set; }

        /// <summary>True when the script ended with an exception.</summary>
        public bool ExceptionRaisedFromScript { get; set; }

        /// <summary>The exception the script ended with.</summary>
        public PalException OccurredException { get; set; }

        /// <summary>Set at job end to release a script waiting in a wait block.</summary>
        public EventWaitHandle WaitInWaitOverlap
        {
            get { return this.waitInWaitOverlap; }
        }

        /// <summary>The activity about to run.</summary>
        public IActivityData CurrentActivity { get; set; }

        /// <summary>Where that activity stands in the script.</summary>
        public ISourceBounds CurrentActivityBounds { get; set; }

        /// <summary>True while stepwise mode is armed.</summary>
        public bool IsStepwiseExecutionEnabled
        {
            get { return this.stepCallback != null; }
        }

        /// <summary>
        /// Arms stepwise mode: before each activity the callback is called and the script waits for ConfirmNextStep.
        /// </summary>
        public void EnableStepwiseExecutionMode(OnSampleWaitsForActivityConfirmation callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            this.stepCallback = callback;
        }

        /// <summary>
        /// Disarms stepwise mode and releases a waiting step.
        /// </summary>
        public void DisableStepwiseExecution()
        {
            this.stepCallback = null;
            this.stepConfirmed.Set();
        }

        /// <summary>
        /// Lets the waiting activity run.
        /// </summary>
        public void ConfirmNextStep()
        {
            this.stepConfirmed.Set();
        }

        /// <summary>
        /// In stepwise mode: calls the callback and blocks until the step is confirmed, stepwise mode ends or an abort is asked for.
        /// </summary>
        public void WaitForStepConfirmation()
        {
            var callback = this.stepCallback;
            if (callback == null)
            {
                return;
            }

            this.stepConfirmed.Reset();
            try
            {
                callback();
            }
            catch (Exception exception)
            {
                logger.WarnException("Stepwise callback failed; the step is not held.", exception);
                return;
            }

            if (this.stepCallback == null)
            {
                return;
            }
            WaitHandle.WaitAny(new WaitHandle[] { this.stepConfirmed, this.abortEvent });
        }
    }
}
