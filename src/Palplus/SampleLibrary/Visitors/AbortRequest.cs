namespace Telbezo.Palplus.SampleLibrary.Visitors
{
    /// <summary>
    /// Abort flag of a sample's environment.
    /// </summary>
    public enum AbortRequest
    {
        /// <summary>No abort asked for.</summary>
        NotAborted,
        /// <summary>Abort at the next step.</summary>
        Requested
    }
}
