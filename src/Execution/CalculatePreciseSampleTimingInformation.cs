/*
 * Recalculates the duration of each action block of a batch from its instructions and adjusts the
 * rest of the schedule to match. The batch pass first flattens all instructions in job-list order
 * and marks redundant ones as dispensable: a ChangeTool that repeats the previous tool, and a wash
 * between two changes to the same liquid with no real tool change in between. It also records
 * whether the batch counts as a complex tool-change scenario. It then walks each job, sets the
 * pivot block for nested jobs and rewrites block durations, shifting or stretching the job's other
 * blocks. Instruction flags, block times and the batch flag are all changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// A processing stage that works on a whole batch. When the job list is null, the batch is left
    /// unchanged and still reported as processed.
    /// </summary>
    class CalculatePreciseSampleTimingInformation : SampleProcessor
    {
        /// <summary>
        /// The job list whose action blocks and instructions are modified in place. It may be null.
        /// </summary>
        private readonly JobList jobs;

        public CalculatePreciseSampleTimingInformation(JobList jobs)
        {
            this.jobs = jobs;
        }

        protected override bool DoProcess(ISampleBatch batch)
        {
            if (jobs != null)
            {
                // Flattened in job-list order, because the before/after searches below depend on
                // the order of the instructions.
                var instructions = new List<ISchedulingInstruction>();
                foreach (var actionBlock in jobs.ActionBlocks)
                {
                    if (actionBlock.Instructions != null)
                    {
                        var seperateWashIsRequired = false;
                        ISchedulerDeclaration sepWashDeclaration;
                        // The ConditionalWash declaration of the block's sample decides whether
                        // WashIsRequired instructions take part. If it is absent or false, they
                        // are left out of this list only, so they are never marked dispensable and
                        // still count toward the duration later.
                        if (actionBlock.AssociatedJob.AssociatedSample.Context.Environment.SchedulerDeclarations.TryGet("ConditionalWash", out sepWashDeclaration))
                        {
                            seperateWashIsRequired = (bool) sepWashDeclaration.Value;
                        }
                        // The filtered branch builds a new list, so removing washes here never
                        // touches the block's own instructions.
                        var blockInstructions = (seperateWashIsRequired ? actionBlock.Instructions : actionBlock.Instructions.Where(instruction => instruction.Name != "WashIsRequired").ToArray().ToList());
                        instructions.AddRange(blockInstructions);
                    }
                }

                // Determine whether a complex (the same tool requested multiple times during a batch) tool-change scenario has to be expected or not
                var changeToolInstructions = new List<ISchedulingInstruction>();
                changeToolInstructions.AddRange(instructions.Where(instruction => instruction.Name == "ChangeTool"));
                var nonDispensableInstructionCount = 0;
                var prevRequestedTool = string.Empty;
                // Only neighbouring tool changes are compared. For example, tools A, A, B, A mark
                // the second A dispensable and count 3, while A, A counts only 1.
                foreach (IChangeToolInstruction ctInstruction in changeToolInstructions)
                {
                    if (prevRequestedTool == ctInstruction.RequestedTool)
                    {
                        ctInstruction.IsDispensable = true;
                    }
                    else
                    {
                        nonDispensableInstructionCount++;
                    }
                    prevRequestedTool = ctInstruction.RequestedTool;
                }

                // Set to true as soon as two or more tool changes survive the duplicate check.
                batch.ComplexToolChangeScenario = (nonDispensableInstructionCount > 1);

                var washInstructions = new List<ISchedulingInstruction>();
                var instructionListWithChangeLiquid = new List<ISchedulingInstruction>();
                // Keeps washes, liquid changes and the remaining tool changes in their original
                // order, so a dispensable tool change cannot separate a wash from its liquid
                // changes.
                instructionListWithChangeLiquid.AddRange(instructions.Where(instruction => instruction.Name == "WashIsRequired" || 
                                                                                            instruction.Name == "ChangeLiquid" ||
                                                                                            (instruction.Name == "ChangeTool" &&
                                                                                             !instruction.IsDispensable)));

                washInstructions.AddRange(instructions.Where(instruction => instruction.Name == "WashIsRequired"));
                foreach (var wash in washInstructions)
                {
                    // The liquid changes found before and after this wash in the filtered list. If
                    // either one is missing, the wash stays required.
                    var prevCl = instructionListWithChangeLiquid.FindFirstBefore(instruction => instruction.Name == "ChangeLiquid", wash) as IChangeLiquidInstruction;
                    var nextCl = instructionListWithChangeLiquid.FindFirstAfter(instruction => instruction.Name == "ChangeLiquid", wash) as IChangeLiquidInstruction;
                    if (prevCl != null && nextCl != null && prevCl.LiquidName == nextCl.LiquidName)
                    {
                        var prevClIndex = instructionListWithChangeLiquid.IndexOf(prevCl);
                        var nextClIndex = instructionListWithChangeLiquid.IndexOf(nextCl);
                        // The search covers the entries from prevCl up to, but not including,
                        // nextCl. Example: water(0), ChangeTool(1), wash(2), water(3) finds the
                        // tool change at 1, so the wash stays. Without it the wash becomes
                        // dispensable.
                        if (instructionListWithChangeLiquid.FindIndex(prevClIndex, nextClIndex - prevClIndex, instruction => instruction.Name == "ChangeTool") == - 1)
                        {
                            wash.IsDispensable = true;
                        }
                    }
                }


                // Snapshots are taken, so the loops below do not enumerate the job list while job
                // and block fields are being modified.
                var jobList = jobs.ToList();

                // All blocks across all jobs, in job-list order. The pivot search below uses this
                // list to reach blocks of earlier jobs.
                var allActionBlocks = jobs.ActionBlocks.ToList();

                foreach (Job job in jobList)
                {
                    // set pivot for nested jobs
                    var aboveInList = jobs.FindBefore(job);
                    // For a job nested in the one before it, the pivot is the last block before
                    // the job's first block that runs on the Main resource and is not a Wait. If
                    // no such block exists, the pivot is left unchanged.
                    if (aboveInList != null && JobList.AreNested(aboveInList, job))
                    {
                        var firstActionBlock = job.ActionBlocks.First();
                        var indexOfFirstAb = allActionBlocks.IndexOf(firstActionBlock);
                        var pivotIndex = allActionBlocks.FindLastIndex(indexOfFirstAb - 1, ab => ab.AssignedResource.ResourceType == ResourceType.Main && ab.Type != ActionBlockType.Wait);
                        if (pivotIndex >= 0)
                        {
                            job.PivotActionBlock = allActionBlocks[pivotIndex];
                        }
                    }

                    foreach (var actionBlock in job.ActionBlocks)
                    {
                        if (actionBlock.Instructions != null)
                        {
                            // Only non-dispensable instructions count. For example, instructions
                            // of 10, 20 and a dispensable 15 give 30.
                            var recalculatedDuration = 0;
                            var id = actionBlock.Id;
                            var startTime = actionBlock.StartTime;
                            foreach (var instruction in actionBlock.Instructions)
                            {
                                if (!instruction.IsDispensable)
                                {
                                    recalculatedDuration += instruction.TimingInfo.Duration;
                                }
                            }

                            // A negative value means the block got shorter, so later blocks move
                            // earlier.
                            var diff = (recalculatedDuration - actionBlock.Duration);
                            if (actionBlock.Duration != recalculatedDuration)
                            {
                                // Blocks that start at or after this block's old end are shifted
                                // by diff. Blocks that overlap it have their overlap scaled by the
                                // new/old duration ratio. Example: block at 100 with length 40
                                // becomes 30, so diff is -10 and a block at 140 moves to 130. For
                                // a block at 120 with length 30, if GetOverlapping reports 20, the
                                // factor is 0.75, the corrected overlap is 15, the start becomes
                                // 100+30-15=115 and the length becomes 30-20+15=25.
                                foreach (var ab in job.ActionBlocks.Where(ab => ab.StartTime >= startTime && ab.Id != id || ab.AssignedResourceType != ResourceType.Main))
                                {
                                    if (ab.StartTime >= actionBlock.EndTime)
                                    {
                                        ab.StartTime += diff;
                                    }
                                    else
                                    {
                                        double factor = Math.Ceiling((double) recalculatedDuration)/actionBlock.Duration;
                                        if (actionBlock.IsOverlapping(ab))
                                        {
                                            int overlap = actionBlock.GetOverlapping(ab);
                                            int correctedOverlap = Convert.ToInt32(factor*overlap);
                                            // Only blocks that start after this one are moved. A
                                            // block that starts earlier keeps its start and only
                                            // has its length corrected.
                                            if (ab.StartTime > actionBlock.StartTime)
                                            {
                                                ab.StartTime = actionBlock.StartTime + recalculatedDuration - correctedOverlap;
                                            }
                                            ab.Duration = ab.Duration - overlap + correctedOverlap;
                                        }
                                    }
                                }
                                // Assigned last, because the loop above still needs the old
                                // Duration and EndTime for its comparisons and for the factor.
                                actionBlock.Duration = recalculatedDuration;
                            }
                        }
                    }
                }

                // Aligns the schedule at the beginning of a run
                batch.Jobs.AlignSchedule();
            }

            // Always reports success, including when the job list is null.
            return true;
        }

        private void UpdateSchedule(ISampleBatch batch)
        {
            for (int index = 1; index < batch.Samples.Count(); index++)
            {
                var nextJob = batch.Samples[index].Context.Environment.Job;
                var currentJob = batch.Samples[index - 1].Context.Environment.Job;

                if (!JobList.AreNested(currentJob, nextJob))
                {
                    var lastMainActionBlockOfPreceedingOneOrNestedJob = currentJob.ActionBlocks.LastOrDefault(ab => ab.AssignedResource.ResourceType == ResourceType.Main);
                    var firstMainActionBlockOfCurrentJob = nextJob.ActionBlocks.FirstOrDefault(ab => ab.AssignedResource.ResourceType == ResourceType.Main);

                    if (lastMainActionBlockOfPreceedingOneOrNestedJob != null && firstMainActionBlockOfCurrentJob != null)
                    {
                        var endTimeOfLastMainActionBlockOfPreceedingJob = lastMainActionBlockOfPreceedingOneOrNestedJob.AssociatedJob.StartTime + lastMainActionBlockOfPreceedingOneOrNestedJob.EndTime;
                        var startTimeOfFirstMainActionBlockOfCurrentJob = firstMainActionBlockOfCurrentJob.AssociatedJob.StartTime + firstMainActionBlockOfCurrentJob.StartTime;
                        var mainIdleTime = startTimeOfFirstMainActionBlockOfCurrentJob - endTimeOfLastMainActionBlockOfPreceedingJob;
                        var bufferTime = batch.Samples[index].Context.SchedulerSettings.BufferTime;
                        if (mainIdleTime > bufferTime)
                        {
                            mainIdleTime -= bufferTime;
                            nextJob.StartTime -= mainIdleTime;

                            var lastAnalyzerActionBlockOfPreceedingOneOrNestedJob = currentJob.ActionBlocks.LastOrDefault(ab => ab.AssignedResource.ResourceType == ResourceType.Analyzer);
                            var firstAnalyzerActionBlockOfCurrentJob = nextJob.ActionBlocks.FirstOrDefault(ab => ab.AssignedResource.ResourceType == ResourceType.Analyzer);

                            if (lastAnalyzerActionBlockOfPreceedingOneOrNestedJob != null && firstAnalyzerActionBlockOfCurrentJob != null)
                            {
                                var endTimeOfLastAnalyzerActionBlockOfPreceedingJob = lastAnalyzerActionBlockOfPreceedingOneOrNestedJob.AssociatedJob.StartTime + lastAnalyzerActionBlockOfPreceedingOneOrNestedJob.EndTime;
                                var StartTimeOfFirstAnalyzerActionBlockOfCurrentJob = firstAnalyzerActionBlockOfCurrentJob.AssociatedJob.StartTime + firstAnalyzerActionBlockOfCurrentJob.StartTime;
                                if (StartTimeOfFirstAnalyzerActionBlockOfCurrentJob <= endTimeOfLastAnalyzerActionBlockOfPreceedingJob)
                                {
                                    nextJob.StartTime += mainIdleTime;
                                    logger.Info("Optimization leads to a clash during the usage of the analyzer - optimization is omitted.");
                                    continue;
                                }
                            }

                            for (var fix = index + 1; fix < batch.Samples.Count(); fix++)
                            {
                                batch.Samples[fix].Context.Environment.Job.StartTime -= mainIdleTime;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Individual samples need no work in this stage. Everything is done in the batch pass, so
        /// this only reports success.
        /// </summary>
        protected override bool DoProcess(ISample sample)
        {
            return true;
        }
    }
}
