namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// Who may run samples on the scheduler.
    /// </summary>
    public enum SchedulerAccessMode
    {
        /// <summary>Clients holding a lock run samples.</summary>
        Free,

        /// <summary>A lock is granted only while nobody else holds one.</summary>
        Exclusive,

        /// <summary>Any client runs samples while no lock is reserved.</summary>
        ServiceMode,

        /// <summary>Any client runs samples.</summary>
        AnyMode
    }

    /// <summary>
    /// The scheduler settings.
    /// </summary>
    public interface ISchedulerSettings
    {
        /// <summary>Buffer time of the schedule in seconds (0 to 3600).</summary>
        int BufferTime { get; set; }

        /// <summary>Who may run samples.</summary>
        SchedulerAccessMode AccessMode { get; set; }

        /// <summary>Reset the robot when the scheduler goes idle.</summary>
        bool ResetRobotWhenGoingIdle { get; set; }

        /// <summary>Skip the next idle reset once.</summary>
        bool TemporarySuppressResetRobot { get; set; }

        /// <summary>Reset after a sample was aborted.</summary>
        bool AutomaticResetOnAbort { get; set; }

        /// <summary>Reset after a sample failed.</summary>
        bool AutomaticResetOnError { get; set; }

        /// <summary>How a sample error is handled.</summary>
        ErrorReaction ErrorReactionMode { get; set; }

        /// <summary>Version of the script syntax.</summary>
        string ScriptSyntaxVersion { get; set; }

        /// <summary>Largest script size in bytes.</summary>
        long MaximumScriptSize { get; set; }

        /// <summary>Write debug entries into the execution log.</summary>
        bool EnableDebugInExecutionLog { get; set; }

        /// <summary>Lock the terminal's stop key while a run holds the robot.</summary>
        bool DisableTerminalStopDuringRun { get; set; }
    }
}
