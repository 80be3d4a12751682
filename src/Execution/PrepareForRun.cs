using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Scheduler.Exceptions;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// P¨reCalculations that need to be performed before running samples on the Mascine Layer.
    /// Removes the Landing ActionBlocks and coalesces overlapping waits.
    /// </summary>
    class PrepareForRun : SampleProcessor
    {
        /// <summary>
        /// Shared JobList. Blocks removed from a job are not removed from it automatically, so
        /// every removal here is repeated on it.
        /// </summary>
        private readonly JobList jobs;

        /// <summary>
        /// Create a PrepareForRun pre-processor
        /// </summary>
        /// <param name="jobList">JobList from which removed ActionBlocks are removed as well.</param>
        public PrepareForRun(JobList jobList)
        {
            this.jobs = jobList;
        }

        /// <summary>
        /// Prepare/Post-process the sample.
        /// </summary>
        /// <param name="sample">sample to prepare</param>
        /// <returns></returns>
        protected override bool DoProcess(ISample sample)
        {
            PrepareJob(sample.Context.Environment.Job);
            return true;
        }
        
        /// <summary>
        /// Landing removal runs first. Waits are coalesced only when more than one exists. With one
        /// wait or none, HasOverlappingWaits is not touched.
        /// </summary>
        private void PrepareJob(Job job)
        {
            // remove Landing-Blocks (no one controls the robot while a module is open).
            if (job.ActionBlocks.Count(ab => ab.Type == ActionBlockType.LandingActionBlock) == 1)
            {
                // Runs only when exactly one landing block exists, and takes out that block.
                List<ActionBlock> landingBlocks = job.ActionBlocks.Where(ab => ab.Type == ActionBlockType.LandingActionBlock).ToList();

                // Resources are released while the blocks are still part of the job, before they
                // are dropped from the job and the JobList.
                landingBlocks.ForEach(ab => ab.DeallocateResource());
                landingBlocks.ForEach(ab => job.ActionBlocks.Remove(ab));
                // This is a hack because the JobList is not up-to-date (the landing blocks need to be removed while they're still in the main JobList - and removing them from the Job does not remove them from the JobList)
                landingBlocks.ForEach(ab => jobs.ActionBlocks.Remove(ab));
            }

            // the following is a tricky part:
            // if overlapping waits are coalesced, sometimes there are wrongly removed wait between
            // robot actions. (BackwardIfNeeded does not "force" the actions back against the waits.)
            // so if overlapping waits are present...
            if (job.ActionBlocks.OfType<WaitOverlapActionBlock>().Count() > 1)
            {
                // ...coalesce them to enable proper robot action ordering...
                var coalescedWaits = job.CoalesceOverlappingWaits().ToList();
                // Waits merged away by coalescing must also leave the shared JobList, for the same
                // reason as the landing blocks.
                coalescedWaits.ForEach(ab => jobs.ActionBlocks.Remove(ab));

                // ...and remember for later un-coalesce of the waits if needed!
                job.AssociatedSample.Script.HasOverlappingWaits = coalescedWaits.Any();
            }
        }
    }
}
