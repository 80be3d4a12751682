namespace Telbezo.Palplus.SampleLibrary
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Life-cycle state of a sample.
    /// </summary>
    [DataContract]
    public enum SampleState
    {
        /// <summary>Created, not yet queued.</summary>
        [EnumMember] Created,
        /// <summary>Queued for execution.</summary>
        [EnumMember] Queued,
        /// <summary>Same as Queued.</summary>
        Pending = Queued,
        /// <summary>Accepted by the batch processor.</summary>
        [EnumMember] Accepted,
        /// <summary>Selected for preparation.</summary>
        [EnumMember] Selected,
        /// <summary>Checked.</summary>
        [EnumMember] Examined,
        /// <summary>Script parsed.</summary>
        [EnumMember] Parsed,
        /// <summary>Waiting for a resource.</summary>
        [EnumMember] WaitingForResource,
        /// <summary>Running on the machine.</summary>
        [EnumMember] Running,
        /// <summary>Running while jitter therapy moves it.</summary>
        [EnumMember] RunningTherapy,
        /// <summary>Waiting for a lid.</summary>
        [EnumMember] WaitingForLid,
        /// <summary>Being skipped.</summary>
        [EnumMember] Skipping,
        /// <summary>Abort in progress.</summary>
        [EnumMember] Aborting,
        /// <summary>Aborted.</summary>
        [EnumMember] Aborted,
        /// <summary>Ended with an error.</summary>
        [EnumMember] Error,
        /// <summary>Ended with an unexpected failure.</summary>
        [EnumMember] Crashed,
        /// <summary>Ended successfully.</summary>
        [EnumMember] Finished,
        /// <summary>Same as Finished.</summary>
        Done = Finished,
        /// <summary>Refused before running.</summary>
        [EnumMember] Refused,
        /// <summary>Deleted from the queue.</summary>
        [EnumMember] Deleted,
        /// <summary>Script did not parse or validate.</summary>
        [EnumMember] Invalid,
        /// <summary>Faulted.</summary>
        [EnumMember] Fault
    }

    /// <summary>
    /// Who asked for an abort.
    /// </summary>
    public enum AbortOrigin
    {
        /// <summary>A client.</summary>
        User,
        /// <summary>The error reaction.</summary>
        Error,
        /// <summary>The terminal stop of the machine.</summary>
        Terminal
    }

    /// <summary>
    /// Holder of the robot lock.
    /// </summary>
    public enum SchedulerKind
    {
        /// <summary>The overlapping (scheduled) executor.</summary>
        OnlineScheduler,
        /// <summary>Same as OnlineScheduler.</summary>
        Scheduler = OnlineScheduler,
        /// <summary>Same as OnlineScheduler.</summary>
        OverlappingScheduler = OnlineScheduler,
        /// <summary>The sample-after-sample executor.</summary>
        OfflineScheduler,
        /// <summary>Same as OfflineScheduler.</summary>
        NormalScheduler = OfflineScheduler,
        /// <summary>Same as OfflineScheduler.</summary>
        StandardScheduler = OfflineScheduler
    }

    /// <summary>
    /// Setting: what happens to other samples when a sample ends in error.
    /// </summary>
    public enum ErrorReaction
    {
        /// <summary>Abort all samples.</summary>
        Abort,
        /// <summary>Stop the samples of the failed sample's client.</summary>
        StopMySamples,
        /// <summary>Go on with the other samples.</summary>
        Continue
    }

    /// <summary>
    /// Return type of a script's entry point.
    /// </summary>
    public enum ScriptReturnValueType
    {
        /// <summary>No value.</summary>
        Void,
        /// <summary>A boolean.</summary>
        Bool,
        /// <summary>A number.</summary>
        Number,
        /// <summary>A text.</summary>
        Text
    }
}
