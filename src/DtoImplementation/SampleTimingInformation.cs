using System.Collections.Generic;

using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// Timing of one sample.
    /// </summary>
    public class SampleTimingInformation : ISampleTimingInformation
    {
        /// <summary>
        /// Creates the timing of a sample.
        /// </summary>
        public SampleTimingInformation(string jobId, int jobStartTime, IList<IActionBlockTimingInformation> actionBlocks)
        {
            JobId = jobId;
            StartTime = jobStartTime;
            ActionBlocks = actionBlocks ?? new List<IActionBlockTimingInformation>();
        }

        /// <summary>Id of the job: the sample id.</summary>
        public string JobId { get; private set; }

        /// <summary>Start of the sample, seconds from the schedule start.</summary>
        public int StartTime { get; private set; }

        /// <summary>The blocks; start times are offsets from StartTime.</summary>
        public IEnumerable<IActionBlockTimingInformation> ActionBlocks { get; private set; }
    }
}
