/*
 * Shifts a timed schedule of jobs in whole seconds when an action block runs longer or shorter
 * than planned. Each job's start is absolute and its action block times are relative to that
 * start, so absolute times are always computed as job start plus block time. HandleJitter, or the
 * Postpone and Prepone entry points, choose a direction. Postponing adds one second per call to
 * the running block and to every block or queued job it would run into. Preponing shortens a block
 * that finished early to its measured length and pulls queued jobs forward. All changes are made
 * in place on the shared JobList given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    ///     Jitter Therapy implementation without considering buffer drive time jitter.
    /// </summary>
    public class JitterTherapyWithoutBuffer : IJitterStrategy
    {
        /// <summary>
        /// Named after the full type name so its output can be filtered per class; debug and trace
        /// messages record every stretched or shifted block and job.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger(typeof(JitterTherapyWithoutBuffer).FullName);

        /// <summary>
        /// The ordered job list this strategy mutates; its job order decides which job is "next",
        /// and its flat ActionBlocks list is searched by index for collisions.
        /// </summary>
        private readonly JobList sampleList;

        /// <summary>
        ///     Initializes a new instance of the <see cref="JitterTherapyWithoutBuffer" /> class.
        /// </summary>
        /// <param name="sampleList">List of samples.</param>
        public JitterTherapyWithoutBuffer(JobList sampleList)
        {
            // The list is kept by reference, so the jobs and blocks it holds are edited directly
            // and callers see every shift at once.
            this.sampleList = sampleList;
        }

        /// <summary>
        /// The size in seconds of each postpone step: one call stretches durations and moves start
        /// times by exactly this amount, so a block that overruns by ten seconds needs ten postpone
        /// calls.
        /// </summary>
        private const int INCREMENT = 1;

        /// <inheritdoc />
        public void HandleJitter(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            // A block reported as Running takes the postpone path. Every other state may prepone.
            if (jitteringActionBlock.State == ActionBlockState.Running)
            {
                // A running block has overrun its plan, so its schedule is pushed back by one
                // second.
                PostponeSchedule(jitteringActionBlock, elapsedTime, INCREMENT);
            }
            // FIX: CR 1026 - Do not try to prepone the schedule in case the last action block is still running regardless of job overlap interval.
            else if (jitteringActionBlock.AssociatedJob.ActionBlocks.Count(ab => ab.Type == ActionBlockType.SampleHandling) == 1)
            {
                // The check is for exactly one block: a job with none or with several
                // SampleHandling blocks still reaches PreponeSchedule.
                return;
            }
            else
            {
                // Blocks that are not running are treated as finished, and PreponeSchedule itself
                // returns early when the block never recorded a start.
                PreponeSchedule(jitteringActionBlock, elapsedTime);
            }
        }

        /// <summary>
        ///     Postpones the subsequent actions. This method is only use by system solver userexit core.
        /// </summary>
        /// <param name="jitteringActionBlock">Jittering action block.</param>
        /// <param name="elapsedTime">Elapsed time.</param>
        public void Postpone(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            // Skips the Running state check of HandleJitter and always postpones by one second.
            PostponeSchedule(jitteringActionBlock, elapsedTime, INCREMENT);
        }

        /// <summary>
        ///     Preponse the subsequent actions. This method is only use by system solver userexit core.
        /// </summary>
        /// <param name="jitteringActionBlock">Jittering action block.</param>
        /// <param name="elapsedTime">Elapsed time.</param>
        public void Prepone(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            // FIX: CR 1026 - Do not try to prepone the schedule in case the last action block is still running regardless of job overlap interval.
            if (jitteringActionBlock.AssociatedJob.ActionBlocks.Count(ab => ab.Type == ActionBlockType.SampleHandling) == 1)
            {
                // Same exactly-one SampleHandling rule as HandleJitter, applied here without
                // looking at the block state.
                return;
            }
            // Reached for any block state; PreponeSchedule ignores blocks without a recorded
            // execution start.
            PreponeSchedule(jitteringActionBlock, elapsedTime);
        }


        /// <summary>
        ///     Postpones the schedule.
        /// </summary>
        /// <param name="jitteringActionBlock">Jittering action block.</param>
        /// <param name="elapsedTime">Elapsed time.</param>
        /// <param name="increment">Value in seconds by which the schedule should be postponed.</param>
        public void PostponeSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            // A null block is ignored here, but the prepone path has no such guard.
            if (jitteringActionBlock == null)
            {
                return;
            }

            Job currentJob = jitteringActionBlock.AssociatedJob;

            // The next job in list order is compared with the current one to decide between
            // sequential and overlapping handling.
            int currentJobIndex = sampleList.IndexOf(currentJob);
            int nextJobIndex = currentJobIndex + 1;

            if (nextJobIndex >= sampleList.Count)
            {
                // With no following job there is nothing to compare against, so only the collision
                // handling for the last job runs.
                HandleJitterInLastJob(jitteringActionBlock, elapsedTime);
                return;
            }

            Job nextJob = sampleList.GetJob(nextJobIndex);

            if (nextJob == null)
            {
                return;
            }

            // Precondition: the current job must own at least one robot block, otherwise Last
            // throws.
            ActionBlock lastRobotActionBlock = currentJob.ActionBlocks.Last(actionblock => actionblock.AssignedResource.ResourceType == ResourceType.Robot);
            // Example: job start 100 and last robot EndTime 40 give 140; a next job starting at
            // 150 is sequential, one starting at 130 overlaps.
            var endTimeOfLastRobotAction = lastRobotActionBlock.AssociatedJob.StartTime + lastRobotActionBlock.EndTime;

            // Jobs are sequential if the next job starts AFTER the end of the last robot action of the current job.
            if (nextJob.StartTime >= endTimeOfLastRobotAction)
            {
                // Enter sequential schedule mode.
                HandleJitterInSequentialSchedule(jitteringActionBlock, elapsedTime);
            }
            else
            {
                // Enter overlap schedule mode if the next job starts BEFORE the current job has unloaded the sample!
                HandleJitterInOverlapSchedule(jitteringActionBlock, elapsedTime);
            }
        }


        /// <summary>
        ///     Preponse the schedule.
        /// </summary>
        /// <param name="finishedActionBlock">The <see cref="ActionBlock" /> that has finished earlier.</param>
        /// <param name="elapsedTime">The elapsed time.</param>
        public void PreponeSchedule(ActionBlock finishedActionBlock, TimeSpan elapsedTime)
        {
            // A block that never recorded an execution start has no measured length, so nothing is
            // preponed.
            if (finishedActionBlock.ExecutionStartTime == DateTime.MinValue)
            {
                return;
            }

            // The measured runtime in seconds, floored at one so a block never shrinks to zero or
            // below.
            var newDuration = Math.Max(1.0, (finishedActionBlock.ExecutionStopTime - finishedActionBlock.ExecutionStartTime).TotalSeconds);

            // Example: planned Duration 30 and measured 22.4 s give Convert.ToInt32(7.6) = 8
            // seconds to pull in; the rounding is to nearest, with halves going to the even
            // number.
            int shift = Convert.ToInt32(finishedActionBlock.Duration - newDuration);

            int finishedJobIndex = sampleList.IndexOf(finishedActionBlock.AssociatedJob);

            // Only blocks that finished early act here; MoveSampleToCarrier blocks are never
            // shortened.
            if (newDuration < finishedActionBlock.Duration && finishedActionBlock.Type != ActionBlockType.MoveSampleToCarrier)
            {
                if (finishedActionBlock is RobotActionBlock)
                {
                    var currentIndex = finishedActionBlock.AssociatedJob.ActionBlocks.IndexOf(finishedActionBlock);
                    var robotPickAB = finishedActionBlock.AssociatedJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.RobotPick);
                    var robotPickIndex = finishedActionBlock.AssociatedJob.ActionBlocks.IndexOf(robotPickAB);
                    var priorExecutedSampleExists = false;
                    // Looks for another running job whose pairing with this one, ordered by list
                    // position, is nested according to JobList.AreNested.
                    foreach (var job in sampleList.FindAll(job => job.AssociatedSample.State == SampleState.RunningTherapy))
                    {
                        if (job.Id != finishedActionBlock.AssociatedJob.Id)
                        {
                            var index = sampleList.IndexOf(job);
                            // AreNested takes the earlier and later job in list order, so the pair
                            // is swapped depending on which side of the finished job the other one
                            // sits.
                            var earlierJob = (index < finishedJobIndex) ? job : finishedActionBlock.AssociatedJob;
                            var laterJob = (index < finishedJobIndex) ? finishedActionBlock.AssociatedJob : job;
                            if (JobList.AreNested(earlierJob, laterJob))
                            {
                                priorExecutedSampleExists = true;
                                break; // Only one prior executing sample should exist if repetition is 1 for a nested sample.
                            }
                        }
                    }

                    // A block at or before the RobotPick of a job that is nested with another
                    // running job leaves the whole schedule untouched.
                    if (currentIndex <= robotPickIndex && priorExecutedSampleExists)
                    {
                        return;
                    }

                    if (finishedActionBlock.AssociatedJob.AssociatedSample.State == SampleState.WaitingForLid
                        || finishedActionBlock.AssociatedJob.AssociatedSample.State == SampleState.RunningTherapy)
                    {
                        // Called before Duration is overwritten, because
                        // PreponePendingActionBlocks reads the old StartTime, EndTime and Duration
                        // of the finished block to find overlaps.
                        PreponePendingActionBlocks(finishedActionBlock, newDuration, shift);
                        var oldDuration = finishedActionBlock.Duration;
                        finishedActionBlock.Duration = Convert.ToInt32(newDuration);
                        // JitterTime becomes negative here. Example: old Duration 30 and
                        // newDuration 22.4 give Duration 22 and JitterTime -8.
                        finishedActionBlock.JitterTime = finishedActionBlock.Duration - oldDuration;
                    }

                    var nextJob = GetSubsequentJob(finishedActionBlock);

                    if (nextJob != null && nextJob.AssociatedSample.State == SampleState.RunningTherapy)
                    {
                        // Only a block after the RobotPick can be blocked by an overlapping
                        // running next job; earlier blocks fall through and still pull queued jobs
                        // forward.
                        if (currentIndex > robotPickIndex)
                        {
                            // If the current job still ends after the next job's start, queued
                            // jobs are not moved.
                            if (finishedActionBlock.AssociatedJob.EndTime > nextJob.StartTime)
                            {
                                return;
                            }
                        }
                    }

                    // Shifts every queued job earlier by the same rounded shift computed from the
                    // measured runtime.
                    PreponePendingJobs(shift);
                }
                else
                {
                    // While an abort is requested, the planned Duration is kept, but the SetBusy
                    // handling below still runs.
                    if (!finishedActionBlock.AssociatedJob.AssociatedSample.Context.Environment.AbortRequested)
                    {
                        finishedActionBlock.Duration = Convert.ToInt32(newDuration);
                    }


                    // Among non-robot blocks, only a finished SetBusy can pull queued jobs
                    // forward.
                    if (finishedActionBlock.Type == ActionBlockType.SetBusy)
                    {
                        var nextJob = GetSubsequentJob(finishedActionBlock);

                        if (nextJob != null && nextJob.AssociatedSample.State == SampleState.RunningTherapy)
                        {
                            if (finishedActionBlock.AssociatedJob.EndTime > nextJob.StartTime)
                            {
                                return;
                            }
                        }

                        var pendingJob = GetFirstPendingJob();

                        if (pendingJob != null)
                        {
                            // The shift is recomputed so the first queued job starts at the
                            // current elapsed second. Example: queued start 500 and elapsed 460.7
                            // s give shift 40, moving it to 460.
                            shift = pendingJob.StartTime - (int)elapsedTime.TotalSeconds;

                            // A queued job already due or late gives zero or less and is never
                            // moved later here.
                            if (shift > 0)
                            {
                                PreponePendingJobs(shift);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rescales the non-robot blocks of the finished block's job that overlap it, then moves
        /// the job's pending blocks earlier by shift.
        /// </summary>
        private void PreponePendingActionBlocks(ActionBlock finishedActionBlock, double newDuration, int shift)
        {
            IEnumerable<ActionBlock> nonRobotActionBlocks = finishedActionBlock.AssociatedJob.ActionBlocks.Where(ab => !ab.Type.IsRobotActionBlock());
            IEnumerable<ActionBlock> pendingActionBlocks = finishedActionBlock.AssociatedJob.ActionBlocks.Where(ab => ab.State == ActionBlockState.Pending);

            foreach (ActionBlock nonRobotActionBlock in nonRobotActionBlocks)
            {
                // Case one: the block starts inside the finished block and ends at or after it.
                // Only the overlapping part is scaled by newDuration over the old Duration, and
                // the start is set so that part now ends with the shortened block.
                if (nonRobotActionBlock.StartTime > finishedActionBlock.StartTime && nonRobotActionBlock.StartTime < finishedActionBlock.EndTime && nonRobotActionBlock.EndTime >= finishedActionBlock.EndTime)
                {
                    var timeLeft = finishedActionBlock.EndTime - nonRobotActionBlock.StartTime;
                    // Example: finished Start 10, End 40, Duration 30, newDuration 15; block Start
                    // 30, End 50, Duration 20 give timeLeft 10 and newTimeLeft 5.
                    var newTimeLeft = Convert.ToInt32(timeLeft * (newDuration / finishedActionBlock.Duration));

                    // Continuing the example: 10 + 15 - 5 = 20 becomes the new StartTime, and the
                    // next line sets Duration 20 - 10 + 5 = 15.
                    nonRobotActionBlock.StartTime = finishedActionBlock.StartTime + Convert.ToInt32(Math.Round(newDuration)) - newTimeLeft;
                    nonRobotActionBlock.Duration = nonRobotActionBlock.Duration - timeLeft + newTimeLeft;
                }
                else if (nonRobotActionBlock.StartTime <= finishedActionBlock.StartTime
                         && nonRobotActionBlock.EndTime > finishedActionBlock.StartTime && nonRobotActionBlock.EndTime <= finishedActionBlock.EndTime)
                {
                    // Case two: the block starts at or before the finished block and ends inside
                    // it, so only its tail overlaps, and only the tail is scaled.
                    var timeLeft = nonRobotActionBlock.EndTime - finishedActionBlock.StartTime;
                    var newTimeLeft = Convert.ToInt32(timeLeft * (newDuration / finishedActionBlock.Duration));

                    nonRobotActionBlock.Duration = nonRobotActionBlock.Duration - timeLeft + newTimeLeft;
                }
                else if (nonRobotActionBlock.StartTime <= finishedActionBlock.StartTime && nonRobotActionBlock.EndTime >= finishedActionBlock.EndTime)
                {
                    // Case three: the block spans the whole finished block, so it loses exactly
                    // the shift seconds; blocks that do not overlap fall through all three cases
                    // unchanged.
                    nonRobotActionBlock.Duration = nonRobotActionBlock.Duration - shift;
                }

                logger.Debug($"Timing changed: {nonRobotActionBlock.ToLogString()}"
                    );
            }

            foreach (ActionBlock pendingActionBlock in pendingActionBlocks)
            {
                // Pending blocks move earlier by shift but are clamped at zero, so no block starts
                // before its job.
                var newStartTime = Math.Max(0, pendingActionBlock.StartTime - shift);
                pendingActionBlock.StartTime = newStartTime;
            }
        }

        /// <summary>
        /// Every job whose sample is still Queued moves earlier by the given seconds; start times
        /// are not clamped here.
        /// </summary>
        private void PreponePendingJobs(int shiftSeconds)
        {
            var pendingJobs = sampleList.FindAll(job => job.AssociatedSample.State == SampleState.Queued);
            foreach (Job pendingjob in pendingJobs)
            {
                pendingjob.StartTime -= shiftSeconds;
            }
        }

        /// <summary>
        ///     A jitter occurred in the last job. No nessessary adjustments have to be made with the exception if the jitter causes
        ///     any collisions with earlier samples in overlap mode. In this case the earlier samples will also not be adjusted since
        ///     the last sample blocked its way.
        /// </summary>
        /// <param name="jitteringActionBlock">The jittering action block.</param>
        /// <param name="elapsedTime">The elapsed time.</param>
        private void HandleJitterInLastJob(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            // Per the summary, the last job has no follower to push, so only the running blocks
            // are stretched when a collision is found.
            logger.Debug("HandleJitterInLastJob(jitteringActionBlock={0}, elapsedTime={1}s.)", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            StretchJitteringActionBlock(jitteringActionBlock);

            ActionBlock collidingActionBlock;
            // CheckCollision sets collidingActionBlock whenever it returns true.
            bool collision = CheckCollision(jitteringActionBlock, out collidingActionBlock);

            if (collision && collidingActionBlock != null)
            {
                StretchRunningActionBlocks(jitteringActionBlock);
            }
        }

        /// <summary>
        /// Sequential jobs only need adjusting when the jittering block now reaches past the next
        /// job's start.
        /// </summary>
        private void HandleJitterInSequentialSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            logger.Debug("HandleJitterInSequentialSchedule(jitteringActionBlock={0}, elapsedTime={1}s.)", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            // The jittering block is always stretched first, so the comparisons below already see
            // its extra second.
            StretchJitteringActionBlock(jitteringActionBlock);

            if (jitteringActionBlock.Type == ActionBlockType.SetBusy)
            {
                HandleJitterOfSetBusyActionBlock(jitteringActionBlock, elapsedTime);
            }
            else
            {
                int currentJobIndex = sampleList.IndexOf(jitteringActionBlock.AssociatedJob);

                // Verify whether jitter was caused by first AB of the nextjob even being simulated ahead of job, 
                // by accident due to how the list is iterated.
                if (currentJobIndex > 0 && currentJobIndex + 1 < sampleList.Count)
                {
                    Job nextJob = sampleList.ElementAt(currentJobIndex + 1);

                    // Absolute end of the jittering block against the absolute start of the next
                    // job.
                    if (jitteringActionBlock.AssociatedJob.StartTime + jitteringActionBlock.EndTime > nextJob.StartTime)
                    {
                        // Pending jobs move one second later; a job at list index 0 is never
                        // moved.
                        PostponePendingJobs(elapsedTime);
                    }
                }
            }
        }

        /// <summary>
        /// In overlap mode, SetBusy and robot blocks get their own collision handling; blocks of
        /// any other type are only stretched.
        /// </summary>
        private void HandleJitterInOverlapSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            logger.Debug("HandleJitterInOverlapSchedule(jitteringActionBlock={0}, elapsedTime={1}s.)", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            StretchJitteringActionBlock(jitteringActionBlock);

            if (jitteringActionBlock.Type == ActionBlockType.SetBusy)
            {
                HandleJitterOfSetBusyActionBlock(jitteringActionBlock, elapsedTime);
            }
            else if (jitteringActionBlock.AssignedResource.ResourceType == ResourceType.Robot)
            {
                // Robot blocks use CheckCollision because the next job's robot steps may already
                // be scheduled close behind.
                HandleJitterOfRobotActionBlock(jitteringActionBlock, elapsedTime);
            }
        }

        private void HandleJitterOfRobotActionBlock(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            ActionBlock collidingActionBlock;

            // Only on a collision do pending jobs and running blocks get the extra second.
            var collision = CheckCollision(jitteringActionBlock, out collidingActionBlock);

            if (collision)
            {
                PostponePendingJobs(elapsedTime);
                StretchRunningActionBlocks(jitteringActionBlock);
            }
        }

        private void HandleJitterOfSetBusyActionBlock(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            if (jitteringActionBlock.Type != ActionBlockType.SetBusy)
            {
                // Precondition enforced with an exception instead of the silent returns used
                // elsewhere.
                throw new ArgumentException("Jittering ActionBlock must be of Type ActionBlockType.SetBusy.", "jitteringActionBlock");
            }

            Job subsequentJob = GetSubsequentJob(jitteringActionBlock);

            if (subsequentJob == null)
                return;

            logger.Debug($"* Succeeding Job {subsequentJob.ToLogString(true)}");

            // The first InjectSample of the next job is the block the SetBusy must not run into.
            ActionBlock injectSampleAB = subsequentJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.InjectSample);
            if (injectSampleAB == null)
                return;

            logger.Debug($"* Next InjectSample {injectSampleAB.ToLogString()}");

            // A five second margin counts as a collision. Example: job start 100 and SetBusy
            // EndTime 50 give 155; a next job starting at 140 with InjectSample StartTime 15 also
            // gives 155, so it collides.
            if (jitteringActionBlock.AssociatedJob.StartTime + jitteringActionBlock.EndTime + 5 >= injectSampleAB.AssociatedJob.StartTime + injectSampleAB.StartTime)
            {
                logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", jitteringActionBlock.ToLogString(), injectSampleAB.ToLogString()));

                // Stretching comes before postponing, both by one second.
                StretchRunningActionBlocks(jitteringActionBlock);
                PostponePendingJobs(elapsedTime);
            }
        }

        private void StretchRunningActionBlocks(ActionBlock jitteringActionBlock)
        {
            // Searches every job's blocks, not only the jittering block's job.
            IEnumerable<ActionBlock> runningActionBlocks = sampleList.ActionBlocks.FindAll(
                actionBlock => actionBlock.IsRunning);

            foreach (ActionBlock runningActionBlock in runningActionBlocks)
            {
                // The RobotPick of the jittering block's own job is not stretched.
                if (runningActionBlock.AssociatedJob.Id == jitteringActionBlock.AssociatedJob.Id && runningActionBlock.Type == ActionBlockType.RobotPick)
                {
                    continue;
                }

                // Blocks of the same type as the jittering block are skipped, so the jittering
                // block itself, already stretched, is never stretched twice.
                if (runningActionBlock.Type == jitteringActionBlock.Type)
                    continue;

                // An InjectSample jitter already stretched its own job's SetBusy in
                // StretchJitteringActionBlock, and running SetBusy blocks are skipped here.
                if (jitteringActionBlock.Type == ActionBlockType.InjectSample && runningActionBlock.Type == ActionBlockType.SetBusy)
                    continue;

                StretchActionBlock(runningActionBlock);

                // Don't postpone the next set busy ABs. Hence they are still running or have been simulated earlier so
                // collisions are detected.
                if (runningActionBlock.Type is ActionBlockType.SetBusy or ActionBlockType.MoveSampleFromCarrierViaRobot)
                    continue;

                // Blocks later in the same job move one second along with the stretched block.
                PostponeSubsequentActionBlocks(runningActionBlock);
            }
        }


        private void StretchJitteringActionBlock(ActionBlock jitteringActionBlock)
        {
            // JitterTime counts the seconds added by postponing, in step with the Duration
            // increase.
            jitteringActionBlock.JitterTime += INCREMENT;
            StretchActionBlock(jitteringActionBlock);

            // For RobotPick, MoveSampleFromCarrierViaRobot and SetBusy the block grows but the
            // later blocks of its job stay in place.
            if (jitteringActionBlock.Type is not (ActionBlockType.RobotPick or ActionBlockType.MoveSampleFromCarrierViaRobot or ActionBlockType.SetBusy))
            {
                PostponeSubsequentActionBlocks(jitteringActionBlock);
            }

            if (jitteringActionBlock.Type == ActionBlockType.InjectSample)
            {
                // The job's first SetBusy is stretched too, but its later blocks are not moved for
                // it.
                ActionBlock setBusyAB = jitteringActionBlock.AssociatedJob.ActionBlocks.FirstOrDefault(
                    ab => ab.Type == ActionBlockType.SetBusy);

                if (setBusyAB != null)
                {
                    StretchActionBlock(setBusyAB);
                }
            }
        }

        /// <summary>
        /// Lengthens the block by one second without touching its start, so its EndTime moves later
        /// by the same second.
        /// </summary>
        private void StretchActionBlock(ActionBlock actionBlock)
        {
            actionBlock.Duration += INCREMENT;
            // Formatted with the current culture, while several other messages here use the
            // invariant culture.
            logger.Debug(string.Format("Stretched {0}", actionBlock.ToLogString()));
        }

        private void PostponePendingJobs(TimeSpan elapsedTime)
        {
            // See GetPendingJobs for which jobs count as pending.
            foreach (Job pendingJob in GetPendingJobs(elapsedTime))
            {
                // The job at list index 0 keeps its start time.
                if (sampleList.IndexOf(pendingJob) != 0)
                {
                    pendingJob.StartTime += INCREMENT;
                    logger.Debug(string.Format("Postponed Job.{0}", pendingJob.ToLogString(true)));
                }
            }
        }

        private void PostponeSubsequentActionBlocks(ActionBlock actionBlock)
        {
            // Only blocks of the same job that start strictly later are moved; blocks starting in
            // the same second stay put.
            IEnumerable<ActionBlock> postponedActionBlocks = GetSubsequentActionBlocks(actionBlock);

            foreach (ActionBlock postponedActionBlock in postponedActionBlocks)
            {
                postponedActionBlock.StartTime += INCREMENT;
                logger.Debug(string.Format("Postponed {0}", postponedActionBlock.ToLogString()));
            }
        }


        /// <summary>
        ///     Checks for collision with the robot.
        /// </summary>
        /// <remarks>
        ///     This method is checking only collisions related to the END of the jittering action block (direction to start). This
        ///     happens in case of Roboter, LoadStation and ND_Bath, since the subsequent action blocks do not take jitter into
        ///     account.
        /// </remarks>
        /// <param name="jitteringActionBlock">The jittering action block.</param>
        /// <param name="collidingActionBlock">Out. The colliding action block.</param>
        private bool CheckCollision(ActionBlock jitteringActionBlock, out ActionBlock collidingActionBlock)
        {
            // Stays null whenever false is returned.
            collidingActionBlock = null;

            // Indexes into the flat ActionBlocks list of all jobs, so the searches below can cross
            // into other jobs.
            int jitteringIndex = sampleList.ActionBlocks.IndexOf(jitteringActionBlock);

            // Despite its name, this variable holds the InjectSample block found by Find1stAfter
            // from the jittering block's index.
            ActionBlock nextRobotActionBlock = sampleList.ActionBlocks.Find1stAfter(jitteringIndex, ab => ab.Type == ActionBlockType.InjectSample);

            if (nextRobotActionBlock == null)
            {
                return false;
            }
            logger.Debug(
                                  string.Format(CultureInfo.InvariantCulture, "* Next InjectSample-ActionBlock: {0}", nextRobotActionBlock.ToLogString()));

            int nextRobotActionIndex = sampleList.ActionBlocks.IndexOf(nextRobotActionBlock);

            // An InjectSample at index 0 has nothing before it to collide with.
            if (nextRobotActionIndex < 1)
            {
                return false;
            }

            // The robot block found before the InjectSample, ignoring MoveSampleToCarrier blocks.
            ActionBlock priorActionBlock = sampleList.ActionBlocks.FindLastBefore(nextRobotActionIndex, ab => ab.AssignedResource.ResourceType == ResourceType.Robot && !(ab.Type == ActionBlockType.MoveSampleToCarrier));

            if (priorActionBlock == null)
            {
                return false;
            }
            logger.Debug(
                                  string.Format(CultureInfo.InvariantCulture, "* Prior ActionBlock: {0}", priorActionBlock.ToLogString()));

            var startTime = nextRobotActionBlock.AssociatedJob.StartTime + nextRobotActionBlock.StartTime;

            // Touching counts as a collision: an end time equal to the InjectSample start returns
            // true.
            if (priorActionBlock.AssociatedJob.StartTime + priorActionBlock.EndTime >= startTime)
            {
                logger.Debug(
                                  string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", priorActionBlock.ToLogString(), nextRobotActionBlock.ToLogString()));

                collidingActionBlock = priorActionBlock;
                return true;
            }

            // Check overlap jobs if applicable.
            Job associatedJob = jitteringActionBlock.AssociatedJob;

            // Second check: the last robotic block of the jittering block's job against the robot
            // block found after it in the flat list.
            ActionBlock lastRobotActionBlock = associatedJob.GetLastRoboticActionBlock();

            if (lastRobotActionBlock == null)
            {
                return false;
            }

            int lastRoboticIndex = sampleList.ActionBlocks.IndexOf(lastRobotActionBlock);

            if (lastRoboticIndex < 1)
            {
                return false;
            }
            logger.Trace(string.Format(CultureInfo.InvariantCulture, "* Last Robot-ActionBlock: {0}", lastRobotActionBlock.ToLogString()));

            ActionBlock robotActionBlock = sampleList.ActionBlocks.Find1stAfter(lastRoboticIndex, ab => ab.AssignedResourceType == ResourceType.Robot);

            if (robotActionBlock == null)
            {
                return false;
            }
            logger.Trace(
                                  string.Format(CultureInfo.InvariantCulture, "* Succeeding ActionBlock: {0}", robotActionBlock.ToLogString()));

            var endTime = lastRobotActionBlock.AssociatedJob.StartTime + lastRobotActionBlock.EndTime;
            var robotStartTime = robotActionBlock.AssociatedJob.StartTime + robotActionBlock.StartTime;
            // Same inclusive comparison as above. Example: job start 200 and EndTime 60 give 260;
            // a later robot block at absolute 260 collides.
            if (endTime >= robotStartTime)
            {
                logger.Trace(
                                      string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", lastRobotActionBlock.ToLogString(), robotActionBlock.ToLogString()));

                collidingActionBlock = lastRobotActionBlock;
                return true;
            }

            return false;
        }

        private IEnumerable<Job> GetPendingJobs(TimeSpan elapsedTime)
        {
            // A job counts as pending if its start is not yet past the elapsed seconds or none of
            // its blocks has left Pending. Example: at 300.7 s a job starting at 301 counts, one
            // at 300 does not unless all its blocks are pending; a job with no blocks always
            // counts.
            return sampleList.FindAll(job => job.StartTime >= elapsedTime.TotalSeconds
                                             || job.ActionBlocks.Count(ab => ab.State == ActionBlockState.Pending) == job.ActionBlocks.Count);
        }

        private Job GetSubsequentJob(ActionBlock actionBlock)
        {
            return GetSubsequentJob(actionBlock.AssociatedJob);
        }

        private Job GetSubsequentJob(Job job)
        {
            Job nextJob = null;

            int currentJobIndex = sampleList.IndexOf(job);
            int nextJobIndex = currentJobIndex + 1;

            // Returns null when the job is last in the list.
            if (nextJobIndex >= 0 && nextJobIndex < sampleList.Count)
            {
                nextJob = sampleList.GetJob(nextJobIndex);
            }
            return nextJob;
        }

        private Job GetFirstPendingJob()
        {
            // The first Queued job in list order, not the one with the earliest start time.
            return sampleList.FirstOrDefault(job => job.AssociatedSample.State == SampleState.Queued);
        }

        private static IEnumerable<ActionBlock> GetSubsequentActionBlocks(ActionBlock actionBlock)
        {
            // Compares relative start times within one job only.
            return actionBlock.AssociatedJob.ActionBlocks.Where(
                ab => ab.StartTime > actionBlock.StartTime);
        }
    }
}
