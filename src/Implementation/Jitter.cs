/*
 * Coordinates how the scheduler responds when action blocks jitter. When a block starts jittering,
 * it clears resource allocations, moves every batch job past the first eight into a side list, and
 * forwards the jitter to a pluggable strategy. The strategy can also postpone or prepone the
 * schedule, after which the batch jobs reallocate resources. The ids of jittering blocks are
 * tracked so that the first begin for a block detaches jobs, and the end of the last tracked block
 * puts them back. On return, the detached jobs' start times are shifted so they keep their
 * original gap to the last job that stayed. Abort also restores the detached jobs, and Clear
 * discards them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.Execution;
using NLog;
using Telbezo.Palplus.Base;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public class JitterTherapist
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(JitterTherapist).FullName);

        /// <summary>
        /// Number of leading jobs left in the batch during jitter; jobs at this index and beyond
        /// are detached.
        /// </summary>
        private const int PreserveJobsCount = 8;

        #region Fields
        private readonly PreservedJobs preservedJobs = new PreservedJobs();

        /// <summary>
        /// This job and lastUnpreservedJob are captured at preserve time, and their start-time gap
        /// anchors the restore.
        /// </summary>
        private Job firstPreservedJob;

        private Job lastUnpreservedJob;

        /// <summary>
        /// Incremented on every HandleJitterBegin call and reset on every HandleJitterEnd call; it
        /// is used only in the restore log.
        /// </summary>
        private int totalJitterTime;

        /// <summary>
        /// Start-time gap from lastUnpreservedJob to firstPreservedJob, recorded when jobs are
        /// detached and recreated when they are restored.
        /// </summary>
        private int timeDiffAtPreserveTime;

        private readonly List<int> jitteringActionBlockIds = new List<int>();

        private readonly IEnumerable<Resource> availableResources;
        #endregion Fields

        public JitterTherapist(IEnumerable<Resource> availableResources)
        {
            // Copied into a list so later allocation clears always act on the same resource set.
            this.availableResources = availableResources.ToList();
        }

        public IJitterStrategy JitterStrategy
        {
            get;
            set;
        }

        public PreservedJobs PreservedJobs
        {
            get
            {
                return preservedJobs;
            }
        }

        public IEnumerable<int> JitteringActionBlockIds
        {
            get
            {
                return jitteringActionBlockIds;
            }
        }

        public void HandleJitterBegin(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, Batch currentBatch)
        {
            // Without a strategy, jitter is ignored entirely, including id tracking, so no jobs
            // are ever detached.
            if (JitterStrategy == null) return;

            // Only the first begin for a block id logs, clears allocations and detaches jobs;
            // repeated begins just increment the counter and forward to the strategy.
            if (!jitteringActionBlockIds.Contains(jitteringActionBlock.Id))
            {
                logger.Info(string.Format("Jitter Begin: {0}. ElapsedTime={1} s.", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds));
                jitteringActionBlockIds.Add(jitteringActionBlock.Id);

                availableResources.ClearAllocations();

                PreserveJobs(currentBatch);
            }
            totalJitterTime++;
            JitterStrategy.HandleJitter(jitteringActionBlock, elapsedTime);
        }

        public void HandleJitterEnd(ActionBlock finishedActionBlock, TimeSpan elapsedTime, Batch currentBatch)
        {
            if (JitterStrategy == null) return;

            // Jobs are restored and resources reallocated only after every tracked block has
            // ended.
            if (jitteringActionBlockIds.Contains(finishedActionBlock.Id))
            {
                jitteringActionBlockIds.RemoveAll(id => id == finishedActionBlock.Id);
                if (jitteringActionBlockIds.Count == 0)
                {
                    ReestablishPreservedJobs(currentBatch);
                    currentBatch.Jobs.ToList().ReallocateResources();
                }
                logger.Info(string.Format("Jitter End: {0}. ElapsedTime={1} s.", finishedActionBlock.ToLogString(), elapsedTime.TotalSeconds));
            }

            // Reset even when the block was not being tracked.
            totalJitterTime = 0;
        }

        public void Postpone(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, Batch currentBatch)
        {
            var stopwatch = Stopwatch.StartNew();
            availableResources.ClearAllocations();
            JitterStrategy.PostponeSchedule(jitteringActionBlock, elapsedTime, 1);
            currentBatch.Jobs.ToList().ReallocateResources();
            stopwatch.Stop();
            logger.Debug(string.Format("PostponeSchedule took {0} ms.", stopwatch.ElapsedMilliseconds));
            PerformanceLogger.LogTimeSpan("Jitter.PostponeSchedule", "Sample.Id=" + jitteringActionBlock.AssociatedJob.AssociatedSample.SampleId, stopwatch.Elapsed);
        }

        public void Prepone(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, Batch currentBatch)
        {
            var stopwatch = Stopwatch.StartNew();
            // A job holding exactly one LoadPlate block is left untouched: allocations are not
            // cleared and no timing is logged.
            if (jitteringActionBlock.AssociatedJob.ActionBlocks.Count(ab => ab.Type == ActionBlockType.LoadPlate) == 1)
            {
                return;
            }

            availableResources.ClearAllocations();
            JitterStrategy.PreponeSchedule(jitteringActionBlock, elapsedTime);
            currentBatch.Jobs.ToList().ReallocateResources();
            stopwatch.Stop();
            logger.Trace(string.Format("PreponeSchedule took {0} ms.", stopwatch.ElapsedMilliseconds));
            PerformanceLogger.LogTimeSpan("Jitter.PreponeSchedule", "Sample.Id=" + jitteringActionBlock.AssociatedJob.AssociatedSample.SampleId, stopwatch.Elapsed);
        }

        public void HandleAbort(Batch currentBatch)
        {
            if (jitteringActionBlockIds.Any())
            {
                ReestablishPreservedJobs(currentBatch);
            }
        }

        public bool Contains(int jitteringActionBlockId)
        {
            return jitteringActionBlockIds.Contains(jitteringActionBlockId);
        }

        public void Clear()
        {
            availableResources.ClearAllocations();
            jitteringActionBlockIds.Clear();
            preservedJobs.Clear();
        }

        private void PreserveJobs(Batch currentBatch)
        {
            lock (preservedJobs)
            {
                // For example, with 12 jobs, indexes 8 to 11 (four jobs) are moved out and the
                // batch keeps eight; with eight or fewer jobs, nothing is detached.
                if (currentBatch.Jobs.Count > PreserveJobsCount)
                {
                    var count = currentBatch.Jobs.Count - PreserveJobsCount;
                    preservedJobs.AddRange(currentBatch.Jobs.GetRange(PreserveJobsCount, count));
                    currentBatch.Jobs.RemoveRange(PreserveJobsCount, count);

                    lastUnpreservedJob = currentBatch.Jobs.GetLast();
                    firstPreservedJob = preservedJobs.FirstOrDefault();
                    // The gap is measured before the strategy changes any start times, so it
                    // reflects the original plan.
                    timeDiffAtPreserveTime = firstPreservedJob.StartTime - lastUnpreservedJob.StartTime;

                    logger.Info(string.Format("{0} jobs preserved, First preserved job: {1}, Last unpreserved job: {2}, Time diff at preserve time: {3}",
                        count,
                        firstPreservedJob.ToLogString(false),
                        lastUnpreservedJob.ToLogString(false),
                        timeDiffAtPreserveTime));
                }
            }
        }

        private void ReestablishPreservedJobs(Batch currentBatch)
        {
            if (preservedJobs.Count > 0)
            {
                // For example, suppose the last kept job started at 100 and the first detached job
                // at 130, giving a gap of 30. If the strategy moves the last kept job to 150,
                // jitterDiff is 150 + 30 - 130 = 50, and every detached job moves later by 50.
                var jitterDiff = lastUnpreservedJob.StartTime + timeDiffAtPreserveTime - firstPreservedJob.StartTime; // first preserved job start time will be moved to after last not preserved job
                foreach (var job in preservedJobs)
                {
                    job.StartTime += jitterDiff; // all preserved jobs should have same jitter diff
                }
                // The detached jobs are appended after the kept jobs, so their relative order is
                // unchanged.
                currentBatch.Jobs.AddRange(preservedJobs);

                logger.Info(string.Format("{0} jobs re-established. JitterDiff={1}, TotalJitterTime={2}, First preserved job: {3}, Last unpreserved job: {4}",
                    preservedJobs.Count,
                    jitterDiff,
                    totalJitterTime,
                    firstPreservedJob.ToLogString(false),
                    lastUnpreservedJob.ToLogString(false)));

                // Emptying the list makes any later restore a no-op until jobs are detached again.
                preservedJobs.Clear();
                lastUnpreservedJob = null;
                timeDiffAtPreserveTime = 0;
            }
        }
    }

    /// <summary>
    /// Holds the detached jobs; PreserveJobs also locks on this instance while it fills the list.
    /// </summary>
    public class PreservedJobs : SafeList<Job>
    {
    }

}
