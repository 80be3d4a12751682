/*
 * Holds the per-sample steps that prepare a sample of a batch for scheduling. Each step either
 * returns true or refuses the sample with a reason and returns false. In turn, the steps check
 * that the sample id is free, parse and validate the script, and check the chromatograph's
 * signals. CalculateSampleTimingInfo then turns the script's blocks into a Job with resources and
 * times and puts it in the sample's environment. The last two steps depend on that job:
 * CanOptimizeBatch refuses a sample without one, and OptimizeWaitOverlapsMultiCore skips it.
 * Stored timing is shared across samples through the TimingInformationStore singleton, keyed by
 * method name and hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// Refuses a sample whose id is already in use.
    /// </summary>
    internal class CheckSample : SampleProcessor
    {
        private readonly IBatchProcessor batchProcessor;

        public CheckSample(IBatchProcessor batchProcessor)
        {
            if (batchProcessor == null)
            {
                throw new ArgumentNullException("batchProcessor");
            }
            this.batchProcessor = batchProcessor;
        }

        protected override bool DoProcess(ISample sample)
        {
            // The batch processor decides whether the id is free; a taken id refuses the sample
            // with that id in the reason.
            if (!batchProcessor.CheckSampleId(sample))
            {
                sample.Refuse(string.Format(CultureInfo.InvariantCulture, "Sample id '{0}' is already in use.", sample.SampleId));
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Parses and validates the sample's runnable script; refuses the sample when that fails.
    /// </summary>
    internal class ResolveSampleScript : SampleProcessor
    {
        private readonly IMachineLayerAccess machineLayerAccess;

        public ResolveSampleScript(IMachineLayerAccess machineLayerAccess)
        {
            this.machineLayerAccess = machineLayerAccess;
        }

        protected override bool DoProcess(ISample sample)
        {
            var environment = sample.Context.Environment;
            // Machine access is filled only when unset, so a value already in the environment is
            // kept for parsing.
            if (environment.MachineAccess == null)
            {
                environment.MachineAccess = machineLayerAccess;
            }
            // Validation runs only after a successful parse; the refusal quotes the script's own
            // InvalidReason.
            if (!sample.Script.Parse(sample.Context) || !sample.Script.Validate(sample.Context))
            {
                sample.Refuse(string.Format(CultureInfo.InvariantCulture, "Script of sample {0} is invalid: {1}", sample.SampleId, sample.Script.InvalidReason));
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Refuses a sample whose chromatograph has no ready or injected signal.
    /// </summary>
    internal class CheckSignalSettings : SampleProcessor
    {
        private readonly IResourceAccess resourceAccess;
        private readonly IMachineLayerAccess machineLayerAccess;

        public CheckSignalSettings(IResourceAccess resourceAccess, IMachineLayerAccess machineLayerAccess)
        {
            this.resourceAccess = resourceAccess;
            this.machineLayerAccess = machineLayerAccess;
        }

        protected override bool DoProcess(ISample sample)
        {
            // The role name serves both as the chromatograph key and as the machine object name.
            var roleName = sample.Context.ClientRoleName;
            try
            {
                var chromatograph = resourceAccess.GetChromatograph(roleName);
                var machineObject = machineLayerAccess.GetMachineObjectByName(roleName);
                // A missing machine object, or a value that is not a list of references, counts as
                // no injected signals.
                var injected = machineObject != null ? machineObject.GetValue("InjectedSignals") as IEnumerable<MachineObjectReference> : null;
                // Needs a ready signal and at least one injected signal. A PalException is logged
                // and leads to the same refusal; other exceptions propagate.
                if (chromatograph.Ready != null && injected != null && injected.Any())
                {
                    return true;
                }
            }
            catch (PalException exception)
            {
                logger.Warn(string.Format(CultureInfo.InvariantCulture, "Chromatograph of role '{0}' not available: {1}", roleName, exception.Message));
            }
            sample.Refuse(string.Format(CultureInfo.InvariantCulture, "Chromatograph '{0}' has no injected or ready signal configured.", roleName));
            return false;
        }
    }

    /// <summary>
    /// Builds the sample's job from the script's blocks, with the stored timing of the method or, when none
    /// fits, with estimated durations and a timing run.
    /// </summary>
    internal class CalculateSampleTimingInfo : SampleProcessor
    {
        private readonly List<Resource> resources;
        private readonly AutoIncrementId ids = new AutoIncrementId();

        public CalculateSampleTimingInfo(IEnumerable<Resource> resources)
        {
            this.resources = resources.ToList();
        }

        protected override bool DoProcess(ISample sample)
        {
            var script = sample.Script;
            var scriptBlocks = script.Blocks;
            if (scriptBlocks == null || scriptBlocks.Count == 0)
            {
                sample.Refuse(string.Format(CultureInfo.InvariantCulture, "Script of sample {0} has no blocks.", sample.SampleId));
                return false;
            }

            var stored = TimingInformationStore.Instance.ReadTimingInformation(script.MethodName, script.MethodHash);
            var storedBlocks = stored != null ? stored.ActionBlocks.OrderBy(b => b.Id).ToList() : new List<IActionBlockTimingInformation>();
            // Stored timing fits only when the block counts are equal and the types match position
            // by position after sorting by Id. For example, stored [Robot, Wait] against script
            // [Robot, Wait, Robot] does not fit, and estimates plus a timing run are used.
            var usable = storedBlocks.Count == scriptBlocks.Count
                         && storedBlocks.Select(b => b.Type).SequenceEqual(scriptBlocks.Select(b => b.Type));
            // Shifts stored times so the earliest block starts at 0: stored starts 120, 150 and
            // 200 become 0, 30 and 80.
            var storedStart = usable ? storedBlocks.Min(b => b.StartTime) : 0;

            // A timing run is requested exactly when the durations are estimates.
            var job = new Job(sample) { DoTimingRun = !usable };
            var offset = 0;
            for (var i = 0; i < scriptBlocks.Count; i++)
            {
                var scriptBlock = scriptBlocks[i];
                var actionBlock = ActionBlock.Create(scriptBlock.Type);
                actionBlock.Id = ids.NewId();
                actionBlock.ScriptBlockIndex = scriptBlock.Index;
                actionBlock.AssociatedJob = job;
                actionBlock.AssignedResource = FindResource(scriptBlock, sample.Context.ClientRoleName);
                actionBlock.State = ActionBlockState.NotYetStarted;
                if (usable)
                {
                    actionBlock.StartTime = storedBlocks[i].StartTime - storedStart;
                    actionBlock.Duration = storedBlocks[i].Duration;
                }
                else
                {
                    // Estimated blocks are laid end to end: durations 5, 10 and 3 give starts 0, 5
                    // and 15.
                    actionBlock.StartTime = offset;
                    actionBlock.Duration = EstimateDuration(scriptBlock);
                    offset += actionBlock.Duration;
                }
                job.ActionBlocks.Add(actionBlock);
            }

            var batch = sample.Batch as Batch;
            // The estimates are stored unless the batch only calculates a schedule; a sample not
            // in a Batch also stores them. The next sample of the same method and hash then finds
            // an entry that fits, and runs without a timing run.
            if (!usable && (batch == null || batch.ExecutionMode != ExecutionMode.CalculateSchedule))
            {
                TimingInformationStore.Instance.WriteTimingInformation(script.MethodName, script.MethodHash, CreateEntity(job));
            }

            sample.Context.Environment.Job = job;
            logger.Debug(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: {1}", sample.SampleId, job.ToLogString(true)));
            return true;
        }

        private static int EstimateDuration(ScriptBlock scriptBlock)
        {
            // A wait takes its own seconds, negative values clamped to 0. Any other block sums its
            // activity estimates (1 s each when unknown) and rounds up to at least 1: 0.4 + 1.2 =
            // 1.6 gives 2, and no activities gives 1.
            if (scriptBlock.Type == ActionBlockType.Wait)
            {
                return Math.Max(0, scriptBlock.WaitSeconds);
            }
            var seconds = scriptBlock.Activities.Sum(activity => TimingInformationStore.Instance.GetActivityDurationEstimate(activity.Name));
            return Math.Max(1, (int)Math.Ceiling(seconds));
        }

        private Resource FindResource(ScriptBlock scriptBlock, string roleName)
        {
            // Robot blocks and waits go to the robot. Any other block asking for the robot is sent
            // to the main resource, and every remaining block keeps its own resource type.
            var resourceType = scriptBlock.Type.IsRobotActionBlock() || scriptBlock.Type == ActionBlockType.Wait
                                   ? ResourceType.Robot
                                   : (scriptBlock.ResourceType == ResourceType.Robot ? ResourceType.Main : scriptBlock.ResourceType);
            var candidates = resources.Where(r => r.ResourceType == resourceType).ToList();
            // For analyzers the one named after the client role is preferred; otherwise the first
            // resource of the type is used.
            var resource = candidates.FirstOrDefault(r => resourceType == ResourceType.Analyzer && r.Identifier == roleName)
                           ?? candidates.FirstOrDefault();
            if (resource == null)
            {
                resource = new UnboundResource(resourceType);
                resources.Add(resource);
            }
            return resource;
        }

        private static SampleTimingInfoEntity CreateEntity(Job job)
        {
            // Blocks are renumbered from 1 in job order with state Created, so sorting by Id when
            // read back restores this order.
            var entity = new SampleTimingInfoEntity { Source = TimingInfoSource.Estimate };
            var index = 1;
            foreach (var actionBlock in job.ActionBlocks)
            {
                entity.Blocks.Add(new ActionBlockTimingInformation(index++, actionBlock.Type, actionBlock.AssignedResourceType, actionBlock.AssignedResource.Identifier,
                                                                   actionBlock.AssignedResourceIndex, actionBlock.StartTime, actionBlock.Duration, ActionBlockState.Created));
            }
            return entity;
        }

        /// <summary>
        /// Stands for a kind of resource the machine does not offer; it has room for every block.
        /// </summary>
        private sealed class UnboundResource : Resource
        {
            public UnboundResource(ResourceType resourceType)
                : base("Unbound" + resourceType, resourceType, int.MaxValue)
            {
            }
        }
    }

    /// <summary>
    /// Checks that a sample can be planned before its waits are opened to other samples.
    /// </summary>
    internal class CanOptimizeBatch : SampleProcessor
    {
        private readonly Batch batch;

        public CanOptimizeBatch(Batch batch)
        {
            this.batch = batch;
        }

        protected override bool DoProcess(ISample sample)
        {
            // Refused when the timing step left no job, or when the sample is not part of this
            // step's batch.
            if (sample.Context.Environment.Job == null || !batch.Samples.Contains(sample))
            {
                sample.Refuse(string.Format(CultureInfo.InvariantCulture, "Sample {0} has no job to plan.", sample.SampleId));
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Moves the waits of an overlappable sample from the robot to an overlapping target, so that other samples
    /// may use the robot while it waits.
    /// </summary>
    internal class OptimizeWaitOverlapsMultiCore : SampleProcessor
    {
        private readonly Resource overlappingTarget;

        public OptimizeWaitOverlapsMultiCore(Batch batch, IEnumerable<Resource> resources)
        {
            // The first main resource becomes the target for every sample; with none, CanProcess
            // rejects them all.
            overlappingTarget = resources.FirstOrDefault(r => r.ResourceType == ResourceType.Main);
        }

        protected override bool CanProcess(ISample sample)
        {
            return overlappingTarget != null && sample.Context.Environment.IsOverlappable && sample.Context.Environment.Job != null;
        }

        protected override bool DoProcess(ISample sample)
        {
            // Only overlap waits move; other blocks, plain waits included, keep their resource.
            foreach (var wait in sample.Context.Environment.Job.ActionBlocks.OfType<WaitOverlapActionBlock>())
            {
                wait.AssignedResource = overlappingTarget;
            }
            return true;
        }
    }
}
