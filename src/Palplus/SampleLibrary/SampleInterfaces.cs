namespace Telbezo.Palplus.SampleLibrary
{
    using System;
    using System.Collections.Generic;

    using Telbezo.Palplus.SampleLibrary.Implementation;
    using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;
    using Telbezo.Palplus.SampleLibrary.TimingInformation;
    using Telbezo.Palplus.SampleLibrary.Visitors;

    /// <summary>
    /// A sample: one run of a method script on the machine.
    /// </summary>
    public interface ISample : IDisposable
    {
        /// <summary>Id given by the client.</summary>
        string SampleId { get; }

        /// <summary>Current state.</summary>
        SampleState State { get; }

        /// <summary>The sample's script.</summary>
        SampleScript Script { get; }

        /// <summary>Execution context.</summary>
        ISampleContext Context { get; }

        /// <summary>The batch the sample runs in.</summary>
        ISampleBatch Batch { get; set; }

        /// <summary>Status object of the current state.</summary>
        ISampleStatus Status { get; }

        /// <summary>True once Execute has ended, or once the sample has ended without running.</summary>
        bool IsTerminated { get; }

        /// <summary>Suppresses the cleanup and reset after the sample.</summary>
        bool SuppressAnyCleanupAndReset { get; set; }

        /// <summary>Raised on every state change.</summary>
        event SampleStateChangedHandler SampleStateChanged;

        /// <summary>Raised last, once the sample has terminated.</summary>
        event Action<ISample> SampleTerminated;

        /// <summary>Raised just before the execution log is written.</summary>
        event Action<ISample> ExecutionLogClosing;

        /// <summary>Moves the sample to the state of the given status.</summary>
        void ChangeStatus(ISampleStatus status);

        /// <summary>Refuses the sample with a reason.</summary>
        void Refuse(string reason);

        /// <summary>Aborts the sample at once, also the running activity.</summary>
        void Abort();

        /// <summary>Asks the sample to abort at its next step.</summary>
        void RequestAbort();

        /// <summary>Runs the sample; returns when it has ended.</summary>
        void Execute();

        /// <summary>True when the sample may start (its analyzer is ready).</summary>
        bool IsTriggered();
    }

    /// <summary>
    /// The status object of a sample's state.
    /// </summary>
    public interface ISampleStatus
    {
        /// <summary>The state this status stands for.</summary>
        SampleState State { get; }

        /// <summary>Queues a created sample.</summary>
        void Enqueue();

        /// <summary>Aborts the sample.</summary>
        void Abort();
    }

    /// <summary>
    /// What a script needs to parse and validate.
    /// </summary>
    public interface IScriptContext
    {
        /// <summary>The script environment.</summary>
        VisitorEnvironment Environment { get; set; }

        /// <summary>The logger of parse and validation errors.</summary>
        ErrorLogger ErrorLogger { get; }
    }

    /// <summary>
    /// Execution context of a sample.
    /// </summary>
    public interface ISampleContext : IScriptContext
    {
        /// <summary>Client (CDS) id.</summary>
        string ClientId { get; set; }

        /// <summary>Role of the client.</summary>
        string ClientRoleName { get; set; }

        /// <summary>The scheduler.</summary>
        ISchedulerController SchedulerController { get; set; }

        /// <summary>Settings at the time the sample was queued.</summary>
        ISchedulerSettings SchedulerSettings { get; set; }

        /// <summary>Machine access.</summary>
        IMachineLayerAccess MachineLayerAccess { get; set; }

        /// <summary>Execution log of the sample.</summary>
        SampleExecutionLoggerBase ExecutionLogger { get; set; }

        /// <summary>Decrypted scripts by method hash.</summary>
        ScriptCache ScriptCache { get; }

        /// <summary>Injected signal of the sample's analyzer.</summary>
        SignalEvent InjectedSignal { get; set; }

        /// <summary>Ready signal of the sample's analyzer.</summary>
        SignalEvent ReadySignal { get; set; }

        /// <summary>Start of the execution.</summary>
        DateTime ExecutionStartTime { get; set; }

        /// <summary>End of the execution.</summary>
        DateTime ExecutionEndTime { get; set; }

        /// <summary>True once the reset after the sample ran.</summary>
        bool ResetAfterSampleDone { get; set; }

        /// <summary>The sample of this context.</summary>
        ISample Sample { get; }

        /// <summary>True when the client's CDS must be ready before the start.</summary>
        bool HasToWaitForCdsBeforeStart { get; }

        /// <summary>True when the client's chromatograph must be ready before the start.</summary>
        bool HasToWaitForChromatographBeforeStart { get; }

        /// <summary>The error reaction built from the settings.</summary>
        ErrorReactionMode GetErrorReactionStrategy();
    }

    /// <summary>
    /// A group of samples run together.
    /// </summary>
    public interface ISampleBatch
    {
        /// <summary>The samples in order.</summary>
        IList<ISample> Samples { get; }

        /// <summary>The jobs of the samples.</summary>
        JobList Jobs { get; }

        /// <summary>True when the tool changes of the batch need a precise timing.</summary>
        bool ComplexToolChangeScenario { get; set; }

        /// <summary>True while a cleanup runs.</summary>
        bool CleaningUp { get; set; }
    }

    /// <summary>
    /// Creates samples.
    /// </summary>
    public interface IJobBuilder
    {
        /// <summary>Creates a sample with that id.</summary>
        ISample Create(string jobId, string displayName);
    }
}
