using System;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// Progress of a client's sequence.
    /// </summary>
    public class SequenceStatus
    {
        /// <summary>Start of the sequence.</summary>
        public DateTime StartTime { get; set; }

        /// <summary>Estimated end of the sequence.</summary>
        public DateTime EndTime { get; set; }

        /// <summary>The running sample.</summary>
        public SampleStateInfo CurrentSample { get; set; }

        /// <summary>The next sample.</summary>
        public SampleStateInfo NextSample { get; set; }
    }
}
