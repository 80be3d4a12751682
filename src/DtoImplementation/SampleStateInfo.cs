using System;

using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// State and planned times of one sample.
    /// </summary>
    public class SampleStateInfo
    {
        /// <summary>
        /// Creates empty information.
        /// </summary>
        public SampleStateInfo()
        {
            ClientId = string.Empty;
            SampleId = string.Empty;
        }

        /// <summary>
        /// Creates the information of a sample.
        /// </summary>
        public SampleStateInfo(string clientId, string sampleId, SampleState state)
        {
            ClientId = clientId;
            SampleId = sampleId;
            State = state;
        }

        /// <summary>New empty information on every access.</summary>
        public static SampleStateInfo Empty
        {
            get { return new SampleStateInfo(); }
        }

        /// <summary>Client id.</summary>
        public string ClientId { get; set; }

        /// <summary>Sample id.</summary>
        public string SampleId { get; set; }

        /// <summary>Sample state.</summary>
        public SampleState State { get; set; }

        /// <summary>Planned start.</summary>
        public DateTime StartTime { get; set; }

        /// <summary>Planned end.</summary>
        public DateTime EndTime { get; set; }
    }
}
