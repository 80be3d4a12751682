namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// Error codes of activity runtime errors.
    /// </summary>
    public enum PalError
    {
        /// <summary>The scheduler could not do a fake injection.</summary>
        Scheduler_FakeInjectionFailed = 8001
    }
}
