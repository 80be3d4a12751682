using System;
using System.Linq;
using System.Threading;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// Settle unresolved wait surrogates after run.
    /// </summary>
    class SettleAfterRun : SamplePostProcessor
    {
        protected override bool DoProcess(ISample sample)
        {
            Job job = sample.Context.Environment.Job;

            if (sample.Script.HasOverlappingWaits)
            {
                job.ExpandOverlappingWaits();
            }

            return true;
        }
    }

    /// <summary>
    /// Update timing infos after run.
    /// </summary>
    class UpdateTimingInfo : SamplePostProcessor
    {
        protected override bool DoProcess(ISample sample)
        {
            if (sample.State == SampleState.Finished)
            {
                Job job = sample.Context.Environment.Job;
                if ((job != null) && job.DoTimingRun)
                {
                    UpdateSampleTimingInfo(sample);
                }
                else
                {
                    // Outside a timing run the update is queued to the thread pool. The true
                    // returned below does not reflect its outcome.
                    ThreadPool.QueueUserWorkItem((state) => UpdateSampleTimingInfo(sample));
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the timing-information of a sample, based on a sample that demonstrates the real durations of the action-blocks.
        /// </summary>
        /// <remarks>
        /// Most errors within this method are catched and logged, because errors should not interrupt the post-processing chain and so lead to an error-sample.
        /// </remarks>
        private void UpdateSampleTimingInfo(ISample sample)
        {
            try
            {
                // In a complex tool-change scenario the stored timing is deleted instead of updated.
                if (sample.Batch.ComplexToolChangeScenario)
                {
                    logger.Info("Complex tool-change scenario encountered - timing-info will be discarded.");
                    TimingInformationStore.Instance.DeleteTimingInformation(sample.Script.MethodName, sample.Script.MethodHash);
                    return;
                }

                Job job = sample.Context.Environment.Job;

                //Read header of timing-info
                ISampleTimingInformationEx sampleTimingInformation;
                ISampleMetaData sampleMetaData;
                TimingInformationStore.Instance.ReadTimingInformation(sample.Script.MethodName, sample.Script.MethodHash, out sampleTimingInformation, out sampleMetaData);

                var storedTimingInfo = sampleTimingInformation as SampleTimingInfoEntity;

                if (storedTimingInfo != null)
                {
                    //Check whether an update of the timing-info is necessary
                    bool updated = false;
                    // Stored blocks are numbered from 1 relative to the first block of any type.
                    // With a first Id of 17, block 20 maps to stored Id 4.
                    var firstBlockIndex = job.ActionBlocks.First().Id;

                    ActionBlock[] jobActionBlocks = job.ActionBlocks.Where(ab => ab.Type.IsRobotActionBlock()).ToArray();
                    // If any robot block is unfinished, nothing is updated.
                    if (!jobActionBlocks.All(ab => ab.IsFinished))
                    {
                        return;
                    }

                    logger.Debug(string.Format("Estimated timing-info: {0}", storedTimingInfo.ToLogString()));
                    logger.Debug(string.Format("Real timing-info after run: {0}", job.ToLogString(true)));

                    foreach (ActionBlock currentActionBlock in jobActionBlocks)
                    {
                        double measuredDuration = (currentActionBlock.ExecutionStopTime.Subtract(currentActionBlock.ExecutionStartTime)).TotalSeconds;
                        // Only deviations above 5 seconds are stored. A measured 47.2 rounds up to
                        // 48, which against 40 is an 8-second deviation and is stored. A measured
                        // 44.9 against 40 is exactly 5 and is not.
                        if (Math.Abs(Math.Ceiling(measuredDuration) - currentActionBlock.ScheduledDuration()) > 5)
                        {
                            var currentActionBlockId = currentActionBlock.Id;
                            var correspondentAb = storedTimingInfo.ActionBlocks.FirstOrDefault(ab => ab.Id == ((currentActionBlockId - firstBlockIndex) + 1));

                            // Nothing is written to the store in this case, including earlier
                            // rearrangements of this run.
                            if (correspondentAb == null)
                            {
                                logger.Warn(string.Format("Inconsistency between timing-information and structure of action-blocks encountered!"));
                                logger.Error("Sample post-processing failed!");
                                return;
                            }

                            // Each rearrangement works on the stored timing info as already changed by
                            // earlier blocks in this loop.
                            RearrangeActionBlocks(storedTimingInfo, correspondentAb, measuredDuration);
                            updated = true;
                            logger.Debug(string.Format("Updated actionblock timing info of {0}", currentActionBlock.ToLogString()));
                        }
                    }

                    if (updated)
                    {
                        //Update the "source" property in the header of the timing-info
                        storedTimingInfo.Source = TimingInfoSource.Run;

                        // update timing-info store
                        logger.Info(string.Format("Updating sample timing info of method {0}: {1}", sample.Script.MethodName, storedTimingInfo.ToLogString()));
                        TimingInformationStore.Instance.UpdateTimingInformation(sample.Script.MethodName, sample.Script.MethodHash, storedTimingInfo);
                        logger.Trace(string.Format("Updated timing info of method {0}:\r\n{1}", sample.Script.MethodName, storedTimingInfo.ToLogString()));
                    }
                }

            }
            catch (Exception ex)
            {
                logger.ErrorException("Update timing-information failed", ex);
            }
        }

        /// <summary>
        /// Stretches one stored block to its measured length, rounded up, and moves or resizes the
        /// others. Example: stored 40, measured 47.2 gives an offset of 8 and a factor of 1.2.
        /// </summary>
        private static void RearrangeActionBlocks(ISampleTimingInformation sampleTimingInfoEntity, IActionBlockTimingInformation jitteringActionBlock, double newDuration)
        {
            // total duration offset
            var totalOffset = Math.Ceiling(newDuration) - jitteringActionBlock.Duration;
            var factor = Math.Ceiling(newDuration) / jitteringActionBlock.Duration;
            // Blocks are compared by reference, so only this exact instance is excluded.
            var blocks = sampleTimingInfoEntity.ActionBlocks.Where(ab => ab != jitteringActionBlock).ToArray();
            foreach (IActionBlockTimingInformation actionBlock in blocks)
            {
                // action blocks start after the jittering action block and need to be shifted by the offset
                if (actionBlock.StartTime >= jitteringActionBlock.EndTime())
                {
                    actionBlock.StartTime = actionBlock.StartTime + Convert.ToInt32(totalOffset);
                }
                // action block start and end within the jittering action block, so the start time and duration needs to be set accordingly
                else if (actionBlock.StartTime > jitteringActionBlock.StartTime && actionBlock.StartTime < jitteringActionBlock.EndTime())
                {
                    // Example with 0..40 becoming 48: a block at 30 of length 20 moves to 36 and
                    // grows by 0.2 × 10, to 22.
                    var actionBlockStartsAfterJitBlockStart = actionBlock.StartTime - jitteringActionBlock.StartTime;
                    var actionBlockStartsBeforeJitBlockEnds = Math.Min(actionBlock.Duration, Math.Abs(jitteringActionBlock.EndTime() - actionBlock.StartTime));
                    var shiftAb = Convert.ToInt32(factor * actionBlockStartsAfterJitBlockStart);
                    actionBlock.StartTime = jitteringActionBlock.StartTime + shiftAb;
                    actionBlock.Duration = actionBlock.Duration + Convert.ToInt32((factor - 1) * actionBlockStartsBeforeJitBlockEnds);
                }
                // action block cover the jittering action block
                else if (jitteringActionBlock.StartTime >= actionBlock.StartTime && jitteringActionBlock.EndTime() < actionBlock.EndTime())
                {
                    actionBlock.Duration = actionBlock.Duration + Convert.ToInt32(totalOffset);
                }
                // jittering action block and action block overlap
                else if (jitteringActionBlock.StartTime < actionBlock.EndTime() && jitteringActionBlock.EndTime() >= actionBlock.EndTime())
                {
                    // don't change the duration of a pump actionblock overlapped by a wash actionblock
                    if (jitteringActionBlock.Type == ActionBlockType.Wash && actionBlock.Type == ActionBlockType.PumpVolume)
                    {
                        continue;
                    }
                    var timeToEnd = Math.Abs(jitteringActionBlock.StartTime - actionBlock.EndTime());
                    actionBlock.Duration = actionBlock.Duration + Convert.ToInt32((factor - 1) * timeToEnd);
                }
            }
            // set new duration of jittering action block
            jitteringActionBlock.Duration = Convert.ToInt32(Math.Ceiling(newDuration));
        }
    }
}
