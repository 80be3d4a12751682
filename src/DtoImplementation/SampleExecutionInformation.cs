namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// The sample a client has running, with the new part of its execution log.
    /// </summary>
    public class SampleExecutionInformation
    {
        /// <summary>
        /// Creates the information.
        /// </summary>
        public SampleExecutionInformation(string clientId, string sampleId, string deltaLog)
        {
            ClientId = clientId;
            SampleId = sampleId;
            DeltaLog = deltaLog;
        }

        /// <summary>Client id.</summary>
        public string ClientId { get; private set; }

        /// <summary>Sample id, empty when none runs.</summary>
        public string SampleId { get; private set; }

        /// <summary>Execution log written since the last call.</summary>
        public string DeltaLog { get; private set; }
    }
}
