using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using NLog;

using Telbezo.Palplus.SampleLibrary.Resources;

namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// A planned piece of a job on one resource. StartTime is an offset from the job's start, in seconds.
    /// </summary>
    public abstract class ActionBlock
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(ActionBlock).FullName);

        private readonly object syncObject = new object();
        private readonly ManualResetEvent leftNotStarted = new ManualResetEvent(false);
        private Timer finishTimer;
        private ActionBlockState state = ActionBlockState.Created;

        /// <summary>
        /// Creates a block of the given kind.
        /// </summary>
        protected ActionBlock(ActionBlockType type)
        {
            Type = type;
            ScriptBlockIndex = -1;
            ExecutionStartTime = DateTime.MinValue;
            ExecutionStopTime = DateTime.MinValue;
        }

        /// <summary>
        /// Creates the block class that fits the kind.
        /// </summary>
        public static ActionBlock Create(ActionBlockType type)
        {
            if (type.IsRobotActionBlock())
            {
                return new RobotActionBlock(type);
            }
            switch (type)
            {
                case ActionBlockType.Wait:
                    return new WaitOverlapActionBlock();
                case ActionBlockType.SetBusy:
                    return new SetBusyActionBlock();
                case ActionBlockType.Buffer:
                    return new BufferActionBlock();
                default:
                    return new ResourceActionBlock(type);
            }
        }

        /// <summary>Id, unique in the batch.</summary>
        public int Id { get; set; }

        /// <summary>Kind of the block.</summary>
        public ActionBlockType Type { get; private set; }

        /// <summary>Index of the script block it was built from; -1 when not from the script.</summary>
        public int ScriptBlockIndex { get; set; }

        /// <summary>Lifecycle state.</summary>
        public ActionBlockState State
        {
            get
            {
                lock (syncObject)
                {
                    return state;
                }
            }
            set
            {
                lock (syncObject)
                {
                    state = value;
                    if (value != ActionBlockState.NotYetStarted)
                    {
                        leftNotStarted.Set();
                    }
                }
            }
        }

        /// <summary>Start, seconds from the job start.</summary>
        public int StartTime { get; set; }

        /// <summary>Planned length in seconds.</summary>
        public int Duration { get; set; }

        /// <summary>StartTime + Duration.</summary>
        public int EndTime
        {
            get { return StartTime + Duration; }
        }

        /// <summary>Seconds added or removed by jitter handling.</summary>
        public int JitterTime { get; set; }

        /// <summary>Real start; MinValue when never started.</summary>
        public DateTime ExecutionStartTime { get; private set; }

        /// <summary>Real stop; MinValue when not stopped.</summary>
        public DateTime ExecutionStopTime { get; private set; }

        /// <summary>The resource the block is booked on.</summary>
        public Resource AssignedResource { get; set; }

        /// <summary>Kind of the assigned resource.</summary>
        public ResourceType AssignedResourceType
        {
            get { return AssignedResource != null ? AssignedResource.ResourceType : ResourceType.Main; }
        }

        /// <summary>Position on the assigned resource.</summary>
        public int AssignedResourceIndex { get; set; }

        /// <summary>The job the block belongs to.</summary>
        public Job AssociatedJob { get; set; }

        /// <summary>Script instructions inside the block, or null.</summary>
        public IList<ISchedulingInstruction> Instructions { get; set; }

        /// <summary>Finished or Cancelled.</summary>
        public bool IsFinished
        {
            get
            {
                var current = State;
                return current == ActionBlockState.Finished || current == ActionBlockState.Cancelled;
            }
        }

        /// <summary>Running.</summary>
        public bool IsRunning
        {
            get { return State == ActionBlockState.Running; }
        }

        /// <summary>
        /// True for blocks that do no script work and finish when their time is up.
        /// </summary>
        protected virtual bool FinishesItself
        {
            get { return false; }
        }

        /// <summary>Job start + StartTime.</summary>
        public int ScheduledStartTime()
        {
            return (AssociatedJob != null ? AssociatedJob.StartTime : 0) + StartTime;
        }

        /// <summary>ScheduledStartTime() + Duration.</summary>
        public int ScheduledEndTime()
        {
            return ScheduledStartTime() + Duration;
        }

        /// <summary>Planned length without jitter.</summary>
        public int ScheduledDuration()
        {
            return Duration - JitterTime;
        }

        /// <summary>
        /// True when both blocks of one job overlap in time.
        /// </summary>
        public bool IsOverlapping(ActionBlock other)
        {
            return GetOverlapping(other) > 0;
        }

        /// <summary>
        /// Seconds both blocks overlap (offsets in the job).
        /// </summary>
        public int GetOverlapping(ActionBlock other)
        {
            if (other == null)
            {
                return 0;
            }
            return Math.Max(0, Math.Min(EndTime, other.EndTime) - Math.Max(StartTime, other.StartTime));
        }

        /// <summary>
        /// True when the engine may start the block: the script blocks before it are done, a nested job's
        /// pivot has started, and the robot is not busy with another block.
        /// </summary>
        public bool CanExecute()
        {
            var job = AssociatedJob;
            if (job == null)
            {
                return true;
            }

            var blocks = job.ActionBlocks.ToArray();
            var index = Array.IndexOf(blocks, this);
            if (index == 0 && job.PivotActionBlock != null && job.PivotActionBlock.State == ActionBlockState.NotYetStarted)
            {
                return false;
            }

            if (ScriptBlockIndex >= 0)
            {
                var previous = blocks.Take(Math.Max(0, index)).LastOrDefault(ab => ab.ScriptBlockIndex >= 0);
                if (previous != null && !previous.IsFinished
                    && !(previous.Type == ActionBlockType.Analyze && previous.State != ActionBlockState.NotYetStarted))
                {
                    return false;
                }
            }

            if (this is RobotActionBlock && job.Owner != null)
            {
                return !job.Owner.ActionBlocks.Any(ab => ab != this && ab is RobotActionBlock && ab.IsRunning);
            }
            return true;
        }

        /// <summary>
        /// Starts the block. The first block of a job starts the sample's script; blocks without script work
        /// finish after Duration.
        /// </summary>
        public void Execute(int tick)
        {
            lock (syncObject)
            {
                if (state != ActionBlockState.NotYetStarted)
                {
                    return;
                }
                ExecutionStartTime = DateTime.Now;
                state = ActionBlockState.Running;
                leftNotStarted.Set();
                if (FinishesItself)
                {
                    finishTimer = new Timer(o => Finish(), null, Math.Max(0, Duration) * 1000, Timeout.Infinite);
                }
            }
            logger.Trace(string.Format(CultureInfo.InvariantCulture, "Execute {0} at tick {1}", ToLogString(), tick));

            if (AssociatedJob != null)
            {
                AssociatedJob.OnActionBlockExecuting();
            }
        }

        /// <summary>
        /// Marks the block Finished and stamps the stop time. Calling it again does nothing.
        /// </summary>
        public void Finish()
        {
            lock (syncObject)
            {
                if (state == ActionBlockState.Finished || state == ActionBlockState.Cancelled)
                {
                    return;
                }
                ExecutionStopTime = DateTime.Now;
                state = ActionBlockState.Finished;
                leftNotStarted.Set();
                DisposeTimer();
            }
        }

        /// <summary>
        /// Marks a block that has not finished Cancelled.
        /// </summary>
        public void Cancel()
        {
            lock (syncObject)
            {
                if (state == ActionBlockState.Finished || state == ActionBlockState.Cancelled)
                {
                    return;
                }
                state = ActionBlockState.Cancelled;
                leftNotStarted.Set();
                DisposeTimer();
            }
        }

        /// <summary>
        /// Blocks until the block left the not-started state or abort is set. True when Running or Finished.
        /// </summary>
        public bool WaitUntilStarted(WaitHandle abort)
        {
            if (abort == null)
            {
                leftNotStarted.WaitOne();
            }
            else if (WaitHandle.WaitAny(new[] { leftNotStarted, abort }) != 0 && State == ActionBlockState.NotYetStarted)
            {
                return false;
            }
            var current = State;
            return current == ActionBlockState.Running || current == ActionBlockState.Finished;
        }

        /// <summary>
        /// Books the block on its resource.
        /// </summary>
        public void AllocateResource()
        {
            if (AssignedResource != null)
            {
                AssignedResource.Allocate(this);
            }
        }

        /// <summary>
        /// Frees the block's booking on its resource.
        /// </summary>
        public void DeallocateResource()
        {
            if (AssignedResource != null)
            {
                AssignedResource.Deallocate(this);
            }
        }

        /// <summary>
        /// Log text.
        /// </summary>
        public string ToLogString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                                 "AB[Id={0}, Job={1}, Type={2}, State={3}, Start={4}, Duration={5}, Jitter={6}, Resource={7}.{8}]",
                                 Id,
                                 AssociatedJob != null ? AssociatedJob.Id : string.Empty,
                                 Type,
                                 State,
                                 ScheduledStartTime(),
                                 Duration,
                                 JitterTime,
                                 AssignedResource != null ? AssignedResource.Identifier : "-",
                                 AssignedResourceIndex);
        }

        private void DisposeTimer()
        {
            if (finishTimer != null)
            {
                finishTimer.Dispose();
                finishTimer = null;
            }
        }
    }

    /// <summary>
    /// A block the robot executes.
    /// </summary>
    public class RobotActionBlock : ActionBlock
    {
        /// <summary>Creates the block.</summary>
        public RobotActionBlock(ActionBlockType type)
            : base(type)
        {
        }
    }

    /// <summary>
    /// A block of script work on a resource other than the robot.
    /// </summary>
    public class ResourceActionBlock : ActionBlock
    {
        /// <summary>Creates the block.</summary>
        public ResourceActionBlock(ActionBlockType type)
            : base(type)
        {
        }
    }

    /// <summary>
    /// Robot time kept free before a robot block that follows a wait.
    /// </summary>
    public class BufferActionBlock : ActionBlock
    {
        /// <summary>Creates the block.</summary>
        public BufferActionBlock()
            : base(ActionBlockType.Buffer)
        {
        }

        /// <inheritdoc/>
        protected override bool FinishesItself
        {
            get { return true; }
        }
    }

    /// <summary>
    /// A block that keeps its resource busy.
    /// </summary>
    public class SetBusyActionBlock : ActionBlock
    {
        /// <summary>Creates the block.</summary>
        public SetBusyActionBlock()
            : base(ActionBlockType.SetBusy)
        {
        }

        /// <inheritdoc/>
        protected override bool FinishesItself
        {
            get { return true; }
        }
    }

    /// <summary>
    /// A wait during which other jobs may use the robot.
    /// </summary>
    public class WaitOverlapActionBlock : ActionBlock
    {
        /// <summary>Creates the block.</summary>
        public WaitOverlapActionBlock()
            : base(ActionBlockType.Wait)
        {
        }

        /// <inheritdoc/>
        protected override bool FinishesItself
        {
            get { return true; }
        }
    }
}
