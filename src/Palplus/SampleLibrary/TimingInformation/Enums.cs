namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// Lifecycle of an action block. Created, Ordered, NotYetStarted and Pending name the one not-started state.
    /// </summary>
    public enum ActionBlockState
    {
        Created = 0,
        Ordered = Created,
        NotYetStarted = Created,
        Pending = Created,
        Running,
        Finished,
        Cancelled
    }

    /// <summary>
    /// Kind of resource an action block occupies.
    /// </summary>
    public enum ResourceType
    {
        Main,
        Analyzer,
        Robot
    }

    /// <summary>
    /// Where stored timing information came from.
    /// </summary>
    public enum TimingInfoSource
    {
        Estimate,
        Run
    }
}
