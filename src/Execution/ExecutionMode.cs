namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// How a batch is executed. UseOverlappedScheduler = Scheduled, UseNormalScheduler = NonScheduled.
    /// </summary>
    public enum ExecutionMode
    {
        Undefinded = 0,
        Scheduled,
        UseOverlappedScheduler = Scheduled,
        NonScheduled,
        UseNormalScheduler = NonScheduled,
        CalculateSchedule
    }
}
