namespace Telbezo.Palplus.Resources
{
    /// <summary>
    /// Keys of the status and error messages.
    /// </summary>
    public static class MessagesKeys
    {
        /// <summary>The robot arm is reset after a sample.</summary>
        public const string Cleanup_ResetRobotArm = "Cleanup_ResetRobotArm";

        /// <summary>The robot is reset.</summary>
        public const string Cleanup_Reset = "Cleanup_Reset";

        /// <summary>Clone mode waits for an analyzer's ready signal.</summary>
        public const string CloneMode_WaitForReadySignal = "CloneMode_WaitForReadySignal";

        /// <summary>A fake injection failed.</summary>
        public const string Scheduler_FakeInjectionFailed = "Scheduler_FakeInjectionFailed";
    }
}
