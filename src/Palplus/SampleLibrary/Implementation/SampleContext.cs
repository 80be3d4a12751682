namespace Telbezo.Palplus.SampleLibrary.Implementation
{
    using System;

    using Telbezo.Palplus.SampleLibrary.Visitors;

    /// <summary>
    /// Execution context of a sample.
    /// </summary>
    public class SampleContext : ISampleContext
    {
        private static readonly ScriptCache sharedScriptCache = new ScriptCache();
        private VisitorEnvironment environment;

        /// <summary>
        /// Creates the context of a sample, with a new error logger and environment.
        /// </summary>
        public SampleContext(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            this.Sample = sample;
            this.ErrorLogger = new ErrorLogger();
            this.environment = new VisitorEnvironment(this.ErrorLogger) { SampleId = sample.SampleId };
        }

        /// <summary>The sample.</summary>
        public ISample Sample { get; private set; }

        /// <summary>The error logger.</summary>
        public ErrorLogger ErrorLogger { get; private set; }

        /// <summary>
        /// The script environment; a pending abort request is carried over to a new one.
        /// </summary>
        public VisitorEnvironment Environment
        {
            get { return this.environment; }
            set
            {
                var old = this.environment;
                if (value != null && old != null && old != value && old.AbortRequested)
                {
                    value.AbortRequest = old.AbortRequest;
                }
                this.environment = value;
            }
        }

        /// <summary>Client id.</summary>
        public string ClientId { get; set; }

        /// <summary>Client role.</summary>
        public string ClientRoleName { get; set; }

        /// <summary>The scheduler.</summary>
        public ISchedulerController SchedulerController { get; set; }

        /// <summary>The settings.</summary>
        public ISchedulerSettings SchedulerSettings { get; set; }

        /// <summary>Machine access.</summary>
        public IMachineLayerAccess MachineLayerAccess { get; set; }

        /// <summary>The execution log.</summary>
        public SampleExecutionLoggerBase ExecutionLogger { get; set; }

        /// <summary>Decrypted scripts (shared by all samples).</summary>
        public ScriptCache ScriptCache
        {
            get { return sharedScriptCache; }
        }

        /// <summary>Injected signal.</summary>
        public SignalEvent InjectedSignal { get; set; }

        /// <summary>Ready signal.</summary>
        public SignalEvent ReadySignal { get; set; }

        /// <summary>Execution start.</summary>
        public DateTime ExecutionStartTime { get; set; }

        /// <summary>Execution end.</summary>
        public DateTime ExecutionEndTime { get; set; }

        /// <summary>True once the reset after the sample ran.</summary>
        public bool ResetAfterSampleDone { get; set; }

        /// <summary>True when the client has a data system.</summary>
        public bool HasToWaitForCdsBeforeStart
        {
            get { return this.environment != null && this.environment.ClientDataSystem != null; }
        }

        /// <summary>True when the client has a role (its chromatograph bears the role's name).</summary>
        public bool HasToWaitForChromatographBeforeStart
        {
            get { return !string.IsNullOrEmpty(this.ClientRoleName); }
        }

        /// <summary>
        /// The strategy of the settings' ErrorReactionMode (Abort when there are no settings).
        /// </summary>
        public ErrorReactionMode GetErrorReactionStrategy()
        {
            return ErrorReactionMode.Create(this.SchedulerSettings != null ? this.SchedulerSettings.ErrorReactionMode : ErrorReaction.Abort);
        }
    }
}
