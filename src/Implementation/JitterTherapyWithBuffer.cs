/*
 * Adjusts a scheduler's timetable of jobs and their action blocks when actual execution drifts
 * from the plan, rewriting times in the shared job list in place. HandleJitter is the entry point.
 * For a block still running, it stretches the block and, through PostponeSchedule, chooses a
 * last-job, overlapping or sequential strategy that detects robot or SetBusy collisions with the
 * next job and pushes later jobs back. For a block that has stopped, PreponeSchedule shrinks the
 * block to its measured duration and pulls pending blocks and jobs forward. Times are whole
 * seconds: job start times are absolute, and block start times are offsets within their job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public sealed class JitterTherapyWithBuffer : IJitterStrategy
    {
        #region Private Fields

        private static readonly Logger logger = LogManager.GetLogger(typeof(JitterTherapyWithBuffer).FullName);

        /// <summary>
        /// Job list whose jobs and action blocks every method reads and rewrites in place; the
        /// strategy keeps no schedule of its own.
        /// </summary>
        private readonly JobList sampleList;

        /// <summary>
        /// Block passed to the previous HandleJitter call. Together with elapsed, it lets a
        /// repeated report for the same block be stretched by the whole time passed since that
        /// report.
        /// </summary>
        private ActionBlock previousJitteringActionBlock;

        private TimeSpan elapsed = TimeSpan.Zero;

        #endregion

        #region Constructors

        /// <summary>
        /// Only a reference is kept, so every change made here is seen by any other holder of the
        /// same list.
        /// </summary>
        public JitterTherapyWithBuffer(JobList sampleList)
        {
            this.sampleList = sampleList;
        }

        #endregion

        #region Public Methods

        public void HandleJitter(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
        {
            // The stretch defaults to one second. On a repeat call for the same block, it becomes
            // the whole seconds elapsed since the previous call: reports at 10 s and then 13.7 s
            // give (int)3.7 = 3. A first report for a block, or a gap under one second or
            // negative, still yields 1.
            int increment = 1;
            if (jitteringActionBlock == previousJitteringActionBlock)
            {
                increment = Math.Max(increment, (int)(elapsedTime - elapsed).TotalSeconds);
            }

            // Recorded before branching, so the next call measures from this report whichever
            // branch runs.
            this.elapsed = elapsedTime;
            this.previousJitteringActionBlock = jitteringActionBlock;

            logger.Debug(string.Format("Jitter increment={0}", increment));

            // If ActionBlock to be stretched is currently running, the scheduling strategy
            // looks completely different, so we check it in PostponeSchedule.
            if (jitteringActionBlock.State == ActionBlockState.Running)
            {
                Stopwatch sw = Stopwatch.StartNew();
                PostponeSchedule(jitteringActionBlock, elapsedTime, increment);
                sw.Stop();
                logger.Debug(string.Format("PostponeSchedule took {0} ms.", sw.ElapsedMilliseconds));
                Base.PerformanceLogger.LogTimeSpan("Jitter.PostponeSchedule", "Sample.Id=" + jitteringActionBlock.AssociatedJob.AssociatedSample.SampleId, sw.Elapsed);
            }
            else
            {
                Stopwatch sw = Stopwatch.StartNew();
                // A job with exactly one GrabLid block is left untouched when a block stops, and
                // nothing is preponed. Zero, two or more GrabLid blocks go on to PreponeSchedule.
                if (jitteringActionBlock.AssociatedJob.ActionBlocks.Count(ab => ab.Type == ActionBlockType.GrabLid) == 1)
                {
                    return;
                }

                PreponeSchedule(jitteringActionBlock, elapsedTime);
                sw.Stop();
                logger.Debug(string.Format("PreponeSchedule took {0} ms.", sw.ElapsedMilliseconds));
                Base.PerformanceLogger.LogTimeSpan("Jitter.PreponeSchedule", "Sample.Id=" + jitteringActionBlock.AssociatedJob.AssociatedSample.SampleId, sw.Elapsed);
            }
        }

        public void PostponeSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            if (jitteringActionBlock == null)
            {
                return;
            }

            var jitteringJob = jitteringActionBlock.AssociatedJob;
            // IndexOf plus one points at the next job. When the job is last, or the list is empty,
            // there is no successor, and only this job's blocks and the running blocks are
            // adjusted. A job missing from the list gives 0, so the first job is treated as its
            // successor.
            var index = this.sampleList.IndexOf(jitteringJob) + 1;
            if (index >= this.sampleList.Count)
            {
                HandleJitterInLastJob(jitteringActionBlock, elapsedTime, increment);
                return;
            }

            var succeedingJob = this.sampleList.GetJob(index);

            if (succeedingJob == null)
            {
                return;
            }

            // Last with a predicate throws when no block matches, so the jittering job must
            // contain a robot block. The absolute start of its last robot block is the reference
            // point. Example: job at 100 with the block at offset 40 gives 140; a next job
            // starting at 130 interleaves and takes the overlap path, while one at 150 takes the
            // sequential path.
            var lastLockableActionBlock = jitteringJob.ActionBlocks.Last(actionblock => actionblock.AssignedResource.ResourceType == ResourceType.Robot);
            var statTimeEndOfLastLockableActionBlock = lastLockableActionBlock.AssociatedJob.StartTime + lastLockableActionBlock.StartTime;

            if (succeedingJob.StartTime < statTimeEndOfLastLockableActionBlock)
            {
                Stopwatch sw = Stopwatch.StartNew();
                HandleJitterInOverlapSchedule(jitteringActionBlock, elapsedTime, increment);
                sw.Stop();
                logger.Debug(string.Format("HandleJitterInOverlapSchedule took {0} ms.", sw.ElapsedMilliseconds));
            }
            else
            {
                Stopwatch sw = Stopwatch.StartNew();
                HandleJitterInSequentialSchedule(jitteringActionBlock, elapsedTime, increment);
                sw.Stop();
                logger.Debug(string.Format("HandleJitterInSequentialSchedule took {0} ms.", sw.ElapsedMilliseconds));
            }
        }

        public void PreponeSchedule(ActionBlock finishedActionBlock, TimeSpan elapsedTime)
        {
            logger.Trace("PreponeSchedule(finishedActionBlock={0}, elapsedTime={1}s)", finishedActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            // A block with no recorded execution start in a job that is already done means the job
            // finished without this block running. Pending jobs are then pulled so the next job
            // starts at the current time.
            if (finishedActionBlock.ExecutionStartTime == DateTime.MinValue && finishedActionBlock.AssociatedJob.IsDone)
            {
                var jobListWithSkippingJobs = this.sampleList.FindAll(job => job.AssociatedSample.State == SampleState.Skipping);
                if (jobListWithSkippingJobs.Count > 0)
                {
                    //do not change the robot schedule, when the current job has no execution start time (cognex), but another job is still in skipping state
                    return;
                }

                int shiftSeconds = 0;
                var indexOfJobOfFinishedAb = this.sampleList.IndexOf(finishedActionBlock.AssociatedJob);
                // A job no longer in the list measures the shift against the first job, and one in
                // the list measures it against its successor. The last job leaves the shift at 0,
                // so nothing moves. Example: successor at 120 s and elapsed 100.6 s give 120 - 100
                // = 20, moving every pending job 20 s earlier. A successor whose start has already
                // passed gives a negative shift, which moves pending jobs later.
                if (indexOfJobOfFinishedAb == -1)
                {
                    if (this.sampleList.Count > 0)
                    {
                        shiftSeconds = this.sampleList.ElementAt(0).StartTime - (int)elapsedTime.TotalSeconds;
                    }
                }
                else if (indexOfJobOfFinishedAb + 1 < this.sampleList.Count)
                {
                    shiftSeconds = this.sampleList.ElementAt(indexOfJobOfFinishedAb + 1).StartTime - (int)elapsedTime.TotalSeconds;
                }

                PreponePendingJobs(shiftSeconds);

                return;
            }

            // A block that never started, in a job still in progress, has no measured duration, so
            // the schedule stays as planned.
            if (finishedActionBlock.ExecutionStartTime == DateTime.MinValue)
            {
                return;
            }

            // Measured duration in seconds, at least 1. shift is the planned duration minus the
            // measured one, rounded by Convert.ToInt32, which rounds halves to even. Planned 30
            // and measured 22.4 give shift 8 (7.6 rounded). shift is positive whenever the block
            // finished early.
            var newDuration = Math.Max(1d, (finishedActionBlock.ExecutionStopTime - finishedActionBlock.ExecutionStartTime).TotalSeconds);
            int shift = Convert.ToInt32(finishedActionBlock.Duration - newDuration);
            var index = this.sampleList.IndexOf(finishedActionBlock.AssociatedJob);

            // Only early finishes are handled here. A block that ran as long as planned or longer,
            // and any Init block, changes nothing.
            if (newDuration < finishedActionBlock.Duration && finishedActionBlock.Type != ActionBlockType.Init)
            {
                var robotAB = finishedActionBlock as RobotActionBlock;
                if (robotAB != null)
                {
                    var indexOfAb = finishedActionBlock.AssociatedJob.ActionBlocks.IndexOf(finishedActionBlock);

                    var releaseLidAb = finishedActionBlock.AssociatedJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.ReleaseLid);
                    var indexOfLidreleased = finishedActionBlock.AssociatedJob.ActionBlocks.IndexOf(releaseLidAb);

                    // Looks for another skipping job nested with this one. AreNested receives the
                    // job that is earlier in the list first and the later one second.
                    bool isNestedWithSkippingJob = false;
                    foreach (var job in this.sampleList.FindAll(job => job.AssociatedSample.State == SampleState.Skipping))
                    {
                        if (job.Id == finishedActionBlock.AssociatedJob.Id)
                        {
                            continue;
                        }

                        var indexofNearJob = this.sampleList.IndexOf(job);
                        var nearJob = indexofNearJob < index ? job : finishedActionBlock.AssociatedJob;
                        var orginJob = indexofNearJob < index ? finishedActionBlock.AssociatedJob : job;

                        if (JobList.AreNested(nearJob, orginJob))
                        {
                            isNestedWithSkippingJob = true;
                            break;
                        }
                    }

                    // A robot block at or before ReleaseLid, in a job nested with a skipping job,
                    // leaves the whole schedule unchanged.
                    if ((indexOfAb <= indexOfLidreleased) && isNestedWithSkippingJob)
                    {
                        return;
                    }

                    // Only running or skipping samples get their own blocks reshaped.
                    // PreponePendingActionBlocks runs before Duration is overwritten, because it
                    // reads the planned Duration and EndTime of the finished block. JitterTime
                    // then records the negative change: 30 shortened to 22 gives -8.
                    if (
                        finishedActionBlock.AssociatedJob.AssociatedSample.State == SampleState.Running ||
                        finishedActionBlock.AssociatedJob.AssociatedSample.State == SampleState.Skipping)
                    {
                        PreponePendingActionBlocks(finishedActionBlock, newDuration, shift);
                        var durationSoFar = finishedActionBlock.Duration;
                        finishedActionBlock.Duration = Convert.ToInt32(newDuration);
                        finishedActionBlock.JitterTime = finishedActionBlock.Duration - durationSoFar;
                    }

                    // After ReleaseLid, if this job still ends after a skipping successor starts,
                    // the jobs stay overlapped and later jobs are not pulled forward.
                    var nextJob = this.GetSubsequentJob(finishedActionBlock);
                    if (nextJob != null &&
                        nextJob.AssociatedSample.State == SampleState.Skipping &&
                        indexOfAb > indexOfLidreleased &&
                        finishedActionBlock.AssociatedJob.EndTime > nextJob.StartTime)
                    {
                        return;
                    }

                    // Every Pending-state job moves earlier by the same whole seconds the block
                    // saved.
                    this.PreponePendingJobs(shift);

                    return;
                }

                // Non-robot blocks keep their planned duration when the environment requests an
                // abort.
                if (!finishedActionBlock.AssociatedJob.AssociatedSample.Context.Environment.AbortRequested)
                {
                    finishedActionBlock.Duration = Convert.ToInt32(newDuration);
                }

                // For an early SetBusy, the first pending job is moved to start now, unless a
                // skipping successor still overlaps this job. Example: first pending job at 150 s
                // and elapsed 140 s give shift 10, and all pending jobs move 10 s earlier. A shift
                // of zero or less, meaning the job is already due, moves nothing.
                if (finishedActionBlock.Type == ActionBlockType.SetBusy)
                {
                    var nextJob = this.GetSubsequentJob(finishedActionBlock);

                    if (nextJob != null &&
                        nextJob.AssociatedSample.State == SampleState.Skipping &&
                        finishedActionBlock.AssociatedJob.EndTime > nextJob.StartTime)
                    {
                        return;
                    }

                    var firstPendingJob = GetFirstPendingJob();
                    if (firstPendingJob != null)
                    {
                        shift = firstPendingJob.StartTime - (int)elapsedTime.TotalSeconds;
                        if (shift > 0)
                        {
                            PreponePendingJobs(shift);
                        }
                    }    
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Used when the next job starts after this job's last robot block, so the stretch matters
        /// only once it pushes this job into the next one.
        /// </summary>
        private void HandleJitterInSequentialSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            logger.Trace("HandleJitterInSequentialSchedule(jitteringActionBlock={0}, elapsedTime={1}s.)", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            StretchJitteringActionBlock(jitteringActionBlock, increment);

            if (jitteringActionBlock.Type == ActionBlockType.SetBusy)
            {
                HandleJitterOfSetBusyActionBlock(jitteringActionBlock, elapsedTime, increment);
                return;
            }

            var lastRoboticActionBlockInJitteredJob = jitteringActionBlock.AssociatedJob.GetLastRoboticActionBlock();
            var lastActionBlockInJitteredJob = jitteringActionBlock.AssociatedJob.GetLastActionBlock();
            var succeedingJob = this.GetSubsequentJob(jitteringActionBlock);
            if (succeedingJob != null)
            {
                // A collision occurs when the last robot block's absolute end is strictly past the
                // next job's start: job 100 with end offset 35 gives 135, which collides with a
                // start at 134. Failing that, if this job ends in a SetBusy block, it also
                // collides when that block's end reaches the next job's SetBusy start, with
                // equality counting.
                var collisionByStartTime = lastRoboticActionBlockInJitteredJob.AssociatedJob.StartTime + lastRoboticActionBlockInJitteredJob.EndTime > succeedingJob.StartTime;
                var collisionByBypressStartSetBusy = false;
                if (!collisionByStartTime && lastActionBlockInJitteredJob.Type == ActionBlockType.SetBusy)
                {
                    var abSetBusyOfSucceedingJob = succeedingJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.SetBusy);
                    if (abSetBusyOfSucceedingJob != null)
                    {
                        collisionByBypressStartSetBusy =
                            lastActionBlockInJitteredJob.AssociatedJob.StartTime + lastActionBlockInJitteredJob.EndTime >=
                            abSetBusyOfSucceedingJob.AssociatedJob.StartTime + abSetBusyOfSucceedingJob.StartTime;
                    }
                }

                // collision detected, postpone succeeding job
                if (collisionByStartTime || collisionByBypressStartSetBusy)
                {
                    // Pending jobs, except the first in the list, move later by the same increment
                    // the block was stretched.
                    PostponePendingJobs(elapsedTime, increment);
                }
            }
        }

        /// <summary>
        /// Used when the next job starts before this job's last robot block, so robot and SetBusy
        /// work of the two jobs interleaves.
        /// </summary>
        private void HandleJitterInOverlapSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            logger.Trace("HandleJitterInOverlapSchedule(jitteringActionBlock={0}, elapsedTime={1}s.)", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            this.StretchJitteringActionBlock(jitteringActionBlock, increment);

            // In case of TLS/Cognex-SetBusy-ab stretch the associated ab of next sample
            if (jitteringActionBlock.Type == ActionBlockType.SetBusy)
            {
                this.HandleJitterOfSetBusyActionBlock(jitteringActionBlock, elapsedTime, increment);
                return;
            }

            // Blocks that are neither robot nor SetBusy get no collision check. Only their own
            // job's later blocks were moved by the stretch.
            if (jitteringActionBlock.AssignedResource.ResourceType == ResourceType.Robot)
            {
                HandleJitterOfRobotActionBlock(jitteringActionBlock, elapsedTime, increment);
            }
        }

        /// <summary>
        /// When a collision with another job's robot work is found, later jobs are pushed back and
        /// all running blocks in the list are stretched by the same increment.
        /// </summary>
        private void HandleJitterOfRobotActionBlock(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            ActionBlock collidingActionBlock = null;
            if (this.CheckCollision(jitteringActionBlock, out collidingActionBlock))
            {
                this.PostponePendingJobs(elapsedTime, increment);
                this.StretchRunningActionBlocks(jitteringActionBlock, increment);
            }
        }

        /// <summary>
        /// Compares the jittering SetBusy's absolute end with the next job's GripWithLid start or,
        /// if that job has none, with its SetBusy start, using a 5 second margin. End 100 against a
        /// grip at 104 collides (105 &gt;= 104); against a grip at 106 it does not. On a collision,
        /// running blocks are stretched and pending jobs are postponed by the increment.
        /// </summary>
        private void HandleJitterOfSetBusyActionBlock(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            if (jitteringActionBlock.Type != ActionBlockType.SetBusy)
            {
                throw new ArgumentException("Jittering ActionBlock must be of Type ActionBlockType.SetBusy.", "jitteringActionBlock");
            }

            var succeedingJob = GetSubsequentJob(jitteringActionBlock);
            if (succeedingJob == null)
            {
                return;
            }

            logger.Debug(string.Format("* Succeeding Job {0}", succeedingJob.ToLogString(true)));

            var movingAbOfSucceedingJob = succeedingJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.GripWithLid);
            var setBusyOfSucceedingJob = succeedingJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.SetBusy);
            if (movingAbOfSucceedingJob != null)
            {
                int jitteringActionBlockEndTime = jitteringActionBlock.AssociatedJob.StartTime + jitteringActionBlock.EndTime;
                int movingActionBlockTargetTime = movingAbOfSucceedingJob.AssociatedJob.StartTime + movingAbOfSucceedingJob.StartTime;
                if (jitteringActionBlockEndTime + 5 >= movingActionBlockTargetTime)
                {
                    logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", jitteringActionBlock.ToLogString(), movingAbOfSucceedingJob.ToLogString()));
                    this.StretchRunningActionBlocks(jitteringActionBlock, increment);
                    this.PostponePendingJobs(elapsedTime, increment);
                }
            }
            else if (setBusyOfSucceedingJob != null)
            {
                int jitteringActionBlockEndTime = jitteringActionBlock.AssociatedJob.StartTime + jitteringActionBlock.EndTime;
                int setBusyOfSucceedingJobTargetTime = setBusyOfSucceedingJob.AssociatedJob.StartTime + setBusyOfSucceedingJob.StartTime;
                if (jitteringActionBlockEndTime + 5 >= setBusyOfSucceedingJobTargetTime)
                {
                    this.StretchRunningActionBlocks(jitteringActionBlock, increment);
                    this.PostponePendingJobs(elapsedTime, increment);
                }
            }
        }

        /// <summary>
        /// With no job after this one, a collision only stretches running blocks; no job start time
        /// changes.
        /// </summary>
        private void HandleJitterInLastJob(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment)
        {
            logger.Trace("HandleJitterInLastJob(jitteringActionBlock={0}, elapsedTime={1}s.)", jitteringActionBlock.ToLogString(), elapsedTime.TotalSeconds);

            StretchJitteringActionBlock(jitteringActionBlock, increment);

            ActionBlock collidingActionBlock = null;
            if (this.CheckCollision(jitteringActionBlock, out collidingActionBlock))
            {
                this.StretchRunningActionBlocks(jitteringActionBlock, increment);
            }
        }

        /// <summary>
        /// Checks two robot conflicts in the flat block list of all jobs, ignoring Init blocks and
        /// treating equal times as a collision. First, the robot block just before the next
        /// GripWithLid after the jittering block must end before that grip starts. Second, this
        /// job's last robot block must end before the next robot block after it starts.
        /// </summary>
        private bool CheckCollision(ActionBlock jitteringActionBlock)
        {
            var ownIndex = this.sampleList.ActionBlocks.IndexOf(jitteringActionBlock);

            // check with next InjectSample ActionBlock
            var nextInjectSampleActionBlock = this.sampleList.ActionBlocks.Find1stAfter(ownIndex, ab => ab.Type == ActionBlockType.GripWithLid);
            if (nextInjectSampleActionBlock != null)
            {
                logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Next InjectSample-ActionBlock: {0}", nextInjectSampleActionBlock.ToLogString()));

                var indexInjectSampleActionBlock = this.sampleList.ActionBlocks.IndexOf(nextInjectSampleActionBlock);
                var priorRoboticActionBlock = this.sampleList.ActionBlocks.FindLastBefore(indexInjectSampleActionBlock, ab => ab.AssignedResource.ResourceType == ResourceType.Robot && ab.Type != ActionBlockType.Init);
                if (priorRoboticActionBlock != null)
                {
                    logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Prior ActionBlock: {0}", priorRoboticActionBlock.ToLogString()));

                    var endTimeNextInjectSampleActionBlock = nextInjectSampleActionBlock.AssociatedJob.StartTime + nextInjectSampleActionBlock.StartTime;
                    if (priorRoboticActionBlock.AssociatedJob.StartTime + priorRoboticActionBlock.EndTime >= endTimeNextInjectSampleActionBlock)
                    {
                        logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", priorRoboticActionBlock.ToLogString(), nextInjectSampleActionBlock.ToLogString()));
                        return true;
                    }
                }
            }

            // check with succeeding ActionBlock
            var lastRoboticActionBlock = jitteringActionBlock.AssociatedJob.GetLastRoboticActionBlock();
            if (lastRoboticActionBlock != null)
            {
                logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Last Robot-ActionBlock: {0}", lastRoboticActionBlock.ToLogString()));

                var indexLastRb = this.sampleList.ActionBlocks.IndexOf(lastRoboticActionBlock);
                var nextRoboticActionBlock = this.sampleList.ActionBlocks.Find1stAfter(indexLastRb, ab => ab.AssignedResourceType == ResourceType.Robot && ab.Type != ActionBlockType.Init);
                if (nextRoboticActionBlock != null)
                {
                    logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Succeeding ActionBlock: {0}", nextRoboticActionBlock.ToLogString()));

                    var endTimeLastRoboticActionBlock = lastRoboticActionBlock.AssociatedJob.StartTime + lastRoboticActionBlock.EndTime;
                    var startTimeNextRoboticActionBlock = nextRoboticActionBlock.AssociatedJob.StartTime + nextRoboticActionBlock.StartTime;
                    if (endTimeLastRoboticActionBlock >= startTimeNextRoboticActionBlock)
                    {
                        logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", lastRoboticActionBlock.ToLogString(), nextRoboticActionBlock.ToLogString()));
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports the first conflict found. The job's trailing SetBusy is checked first, then each
        /// of its non-Init robot blocks against the next non-Init robot block in the whole list.
        /// Neighbours from the same job are skipped, so only a hand-over to another job can
        /// collide. collidingActionBlock is the overrunning block of this job, or null.
        /// </summary>
        private bool CheckCollision(ActionBlock jitteringActionBlock, out ActionBlock collidingActionBlock)
        {
            var lastActionBlock = jitteringActionBlock.AssociatedJob.GetLastActionBlock();

            if (lastActionBlock.Type == ActionBlockType.SetBusy)
            {
                if (this.CheckCollisionOfSetBusy(lastActionBlock, out collidingActionBlock))
                {
                    return true;
                }
            }

            foreach (var rb in jitteringActionBlock.AssociatedJob.ActionBlocks.Where(ab => ab.AssignedResourceType == ResourceType.Robot && ab.Type != ActionBlockType.Init))
            {
                int indexRb = this.sampleList.ActionBlocks.IndexOf(rb);
                var nextRB = this.sampleList.ActionBlocks.Find1stAfter(indexRb, ab => ab.AssignedResourceType == ResourceType.Robot && ab.Type != ActionBlockType.Init);
                if (nextRB != null && nextRB.AssociatedJob != rb.AssociatedJob)
                {
                    if (rb.ScheduledEndTime() >= nextRB.ScheduledStartTime())
                    {
                        logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", rb.ToLogString(), nextRB.ToLogString()));

                        collidingActionBlock = rb;

                        return true;
                    }
                }
            }

            collidingActionBlock = null;

            return false;
        }

        /// <summary>
        /// Uses the same targets as HandleJitterOfSetBusyActionBlock, with GripWithLid taking
        /// precedence over SetBusy, but with no margin. The SetBusy collides only once its
        /// scheduled end reaches the target's scheduled start.
        /// </summary>
        private bool CheckCollisionOfSetBusy(ActionBlock setBusyOfJitteringJob, out ActionBlock collidingActionBlock)
        {
            var succeedingJob = this.GetSubsequentJob(setBusyOfJitteringJob);
            if (succeedingJob != null)
            {
                logger.Debug(string.Format("* Succeeding Job {0}", succeedingJob.ToLogString(true)));

                var movingAbOfSucceedingJob = succeedingJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.GripWithLid);
                var setBusyOfSucceedingJob = succeedingJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.SetBusy);
                if (movingAbOfSucceedingJob != null)
                {
                    if (setBusyOfJitteringJob.ScheduledEndTime() >= movingAbOfSucceedingJob.ScheduledStartTime())
                    {
                        logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", setBusyOfJitteringJob.ToLogString(), movingAbOfSucceedingJob.ToLogString()));

                        collidingActionBlock = setBusyOfJitteringJob;

                        return true;
                    }
                }
                else if (setBusyOfSucceedingJob != null)
                {
                    if (setBusyOfJitteringJob.ScheduledEndTime() >= setBusyOfSucceedingJob.ScheduledStartTime())
                    {
                        logger.Debug(string.Format(CultureInfo.InvariantCulture, "* Collision: {0} runs into {1}", setBusyOfJitteringJob.ToLogString(), setBusyOfSucceedingJob.ToLogString()));

                        collidingActionBlock = setBusyOfJitteringJob;

                        return true;
                    }
                }
            }

            collidingActionBlock = null;

            return false;
        }

        /// <summary>
        /// Adds the increment to the start of every job GetPendingJobs returns, except the job at
        /// list index 0, which this method never moves.
        /// </summary>
        private void PostponePendingJobs(TimeSpan elapsedTime, int increment)
        {
            foreach (var pendingJob in this.GetPendingJobs(elapsedTime))
            {
                if (this.sampleList.IndexOf(pendingJob) == 0)
                {
                    continue;
                }

                pendingJob.StartTime += increment;

                logger.Trace(string.Format("Postponed Job.{0}", pendingJob.ToLogString(true)));
            }
        }

        /// <summary>
        /// Subtracts the shift from every job whose sample is in Pending state; a negative shift
        /// moves them later. These jobs can differ from GetPendingJobs, which selects by start time
        /// and block states.
        /// </summary>
        private void PreponePendingJobs(int shiftSeconds)
        {
            foreach (var pendingJob in this.sampleList.FindAll(job => job.AssociatedSample.State == SampleState.Pending))
            {
                pendingJob.StartTime = pendingJob.StartTime - shiftSeconds;
            }
        }

        /// <summary>
        /// Reshapes the finished job's non-robot, non-Init blocks that overlap the finished block's
        /// planned span, then moves all of that job's pending blocks earlier by shift. It must run
        /// while the finished block still holds its planned Duration and EndTime.
        /// </summary>
        private void PreponePendingActionBlocks(ActionBlock finishedActionBlock, double newDuration, int shift)
        {
            var actionBlocks = finishedActionBlock.AssociatedJob.ActionBlocks.Where(ab => !ab.Type.IsRobotActionBlock() && ab.Type != ActionBlockType.Init);
            var actionBlockPedning = finishedActionBlock.AssociatedJob.ActionBlocks.Where(ab => ab.State == ActionBlockState.Pending);
            foreach (var ab in actionBlocks)
            {
                // Case: the block starts inside the finished span and ends at or after its end.
                // The overlapping part is scaled by newDuration over the planned Duration.
                // Example: finished block 10 to 30 (Duration 20) with newDuration 10, and a block
                // from 20 to 35 with Duration 15. Overlap 10 gives subtract 5, StartTime 10 + 10 -
                // 5 = 15 and Duration 15 - 10 + 5 = 10.
                if (
                    ab.StartTime > finishedActionBlock.StartTime &&
                    ab.StartTime < finishedActionBlock.EndTime &&
                    ab.EndTime >= finishedActionBlock.EndTime)
                {
                    int nedDurationInRange = finishedActionBlock.EndTime - ab.StartTime;
                    int subtract = Convert.ToInt32(nedDurationInRange * (newDuration / finishedActionBlock.Duration));
                    ab.StartTime = finishedActionBlock.StartTime + Convert.ToInt32(Math.Round(newDuration)) - subtract;
                    ab.Duration = ab.Duration - nedDurationInRange + subtract;
                }
                else if (
                    ab.StartTime <= finishedActionBlock.StartTime &&
                    ab.EndTime > finishedActionBlock.StartTime &&
                    ab.EndTime <= finishedActionBlock.EndTime)
                {
                    // Case: the block starts at or before the finished one and ends inside it.
                    // Only the overlapping tail is scaled and the start is kept. With the same
                    // finished block, a block from 5 to 20 overlaps 10, subtract is 5, and its
                    // Duration shrinks by 5.
                    int nedDurationInRange = ab.EndTime - finishedActionBlock.StartTime;
                    int subtract = Convert.ToInt32(nedDurationInRange * (newDuration / finishedActionBlock.Duration));
                    ab.Duration = ab.Duration - nedDurationInRange + subtract;
                }
                else if (
                    ab.StartTime <= finishedActionBlock.StartTime &&
                    ab.EndTime >= finishedActionBlock.EndTime)
                {
                    // Case: the block spans the whole finished block, so it loses exactly the time
                    // saved. Blocks matching none of the three cases keep their timing.
                    ab.Duration = ab.Duration - shift;
                }

                logger.Trace(string.Format("Timing changed: {0}", ab.ToLogString()));
            }

            foreach (var ab in actionBlockPedning)
            {
                // Pending blocks move earlier by shift, but never before offset 0, the job's own
                // start.
                int newStartTime = Math.Max(0, ab.StartTime - shift);
                ab.StartTime = newStartTime;
            }
        }

        private void StretchActionBlock(ActionBlock actionBlock, int increment)
        {
            actionBlock.Duration += increment;

            logger.Trace(string.Format("Stretched: {0}", actionBlock.ToLogString()));
        }

        /// <summary>
        /// Adds the increment to the block's jitter time and duration. Except for ReleaseLid,
        /// ReleaseLidGripped and SetBusy blocks, every block of the job starting later moves by the
        /// same amount. A stretched GripWithLid also lengthens the job's first SetBusy, without
        /// moving anything after it.
        /// </summary>
        private void StretchJitteringActionBlock(ActionBlock jitteringActionBlock, int increment)
        {
            jitteringActionBlock.JitterTime += increment;

            StretchActionBlock(jitteringActionBlock, increment);

            if (jitteringActionBlock.Type != ActionBlockType.ReleaseLid &&
                jitteringActionBlock.Type != ActionBlockType.ReleaseLidGripped &&
                jitteringActionBlock.Type != ActionBlockType.SetBusy)
            {
                PostponeSubsequentActionBlocks(jitteringActionBlock, increment);
            }

            // Check and stretch setBusy of job
            if (jitteringActionBlock.Type == ActionBlockType.GripWithLid)
            {
                var setBusyActionBlock = jitteringActionBlock.AssociatedJob.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.SetBusy);
                if (setBusyActionBlock != null)
                {
                    StretchActionBlock(setBusyActionBlock, increment);
                }
            }
        }

        /// <summary>
        /// Stretches every running block in the list. Blocks of other jobs are all stretched. In
        /// the jittering job, ReleaseLid, SetBusy and blocks of the jittering block's own type are
        /// skipped; the jittering block itself has already been stretched. Stretched blocks other
        /// than SetBusy and ReleaseLidGripped also push their job's later blocks.
        /// </summary>
        private void StretchRunningActionBlocks(ActionBlock jitteringActionBlock, int increment)
        {
            foreach (var actionBlock in this.sampleList.ActionBlocks.FindAll(actionBlock => actionBlock.IsRunning))
            {
                if (actionBlock.AssociatedJob.Id != jitteringActionBlock.AssociatedJob.Id ||
                    ((actionBlock.Type != ActionBlockType.ReleaseLid
                      && actionBlock.Type != jitteringActionBlock.Type)
                      && actionBlock.Type != ActionBlockType.SetBusy))
                {
                    StretchActionBlock(actionBlock, increment);
                    if (actionBlock.Type != ActionBlockType.SetBusy && actionBlock.Type != ActionBlockType.ReleaseLidGripped)
                    {
                        PostponeSubsequentActionBlocks(actionBlock, increment);
                    }
                }
            }
        }

        private void PostponeSubsequentActionBlocks(ActionBlock actionBlock, int increment)
        {
            foreach (var subsequentActionBlock in GetSubsequentActionBlocks(actionBlock))
            {
                subsequentActionBlock.StartTime += increment;
                logger.Trace(string.Format("Postponed {0}", subsequentActionBlock.ToLogString()));

            }
        }

        private static IEnumerable<ActionBlock> GetSubsequentActionBlocks(ActionBlock actionBlock)
        {
            // Selects blocks starting strictly later, so a block at the same offset as the given
            // one is not moved.
            return actionBlock.AssociatedJob.ActionBlocks.Where(ab => ab.StartTime > actionBlock.StartTime);
        }

        private Job GetSubsequentJob(ActionBlock actionBlock)
        {
            return GetSubsequentJob(actionBlock.AssociatedJob);
        }

        /// <summary>
        /// Returns the job after the given one in list order, or null for the last job. A job not
        /// in the list gives index 0, so the first job is returned whenever the list is not empty.
        /// </summary>
        private Job GetSubsequentJob(Job job)
        {
            Job subsequentJob = null;
            var subsequentJobIndex = this.sampleList.IndexOf(job) + 1;
            if ((subsequentJobIndex >= 0) && (subsequentJobIndex < this.sampleList.Count))
            {
                subsequentJob = this.sampleList.GetJob(subsequentJobIndex);
            }

            return subsequentJob;
        }

        private Job GetFirstPendingJob()
        {
            // First job in list order whose sample is in Pending state, or null.
            return this.sampleList.FirstOrDefault(job => job.AssociatedSample.State == SampleState.Pending);
        }

        private IEnumerable<Job> GetPendingJobs(TimeSpan elapsedTime)
        {
            // A job counts as pending when it starts at or after the elapsed seconds, or when all
            // its blocks are still pending. A job with no blocks also matches, since 0 equals 0.
            return
                this.sampleList.FindAll(
                    job =>
                    job.StartTime >= elapsedTime.TotalSeconds ||
                    job.ActionBlocks.Count(ab => ab.State == ActionBlockState.Pending) == job.ActionBlocks.Count);
        }
        #endregion
    }
}
