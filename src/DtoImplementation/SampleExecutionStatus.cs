using System;
using System.Collections.Generic;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// Execution status of the scheduler for a client.
    /// </summary>
    public class SampleExecutionStatus
    {
        /// <summary>
        /// Creates a status with nothing running.
        /// </summary>
        public SampleExecutionStatus()
        {
            JitteringActionBlocks = new List<int>();
            SampleStates = new List<SampleStateInfo>();
        }

        /// <summary>A new status with nothing running, on every access.</summary>
        public static SampleExecutionStatus Empty
        {
            get { return new SampleExecutionStatus(); }
        }

        /// <summary>True while samples run.</summary>
        public bool IsRunning { get; set; }

        /// <summary>Ids of the blocks currently late.</summary>
        public List<int> JitteringActionBlocks { get; set; }

        /// <summary>Start of the execution engine.</summary>
        public DateTime ExecutionStartTime { get; set; }

        /// <summary>State of each sample.</summary>
        public List<SampleStateInfo> SampleStates { get; set; }
    }
}
