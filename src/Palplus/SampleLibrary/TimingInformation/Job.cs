using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

using NLog;


namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// The planned run of one sample: its action blocks and its start, in seconds from the engine start.
    /// </summary>
    public class Job
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(Job).FullName);

        private readonly List<KeyValuePair<ActionBlock, int>> coalescedWaits = new List<KeyValuePair<ActionBlock, int>>();
        private readonly Dictionary<ActionBlock, int> originalDurations = new Dictionary<ActionBlock, int>();
        private int sampleStarted;

        /// <summary>
        /// Creates the job of a sample.
        /// </summary>
        public Job(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            AssociatedSample = sample;
            Id = sample.SampleId;
            ActionBlocks = new List<ActionBlock>();
        }

        /// <summary>Id of the job: the sample id.</summary>
        public string Id { get; private set; }

        /// <summary>The sample id.</summary>
        public string SampleId
        {
            get { return Id; }
        }

        /// <summary>The job's sample.</summary>
        public ISample AssociatedSample { get; private set; }

        /// <summary>The blocks in job order.</summary>
        public List<ActionBlock> ActionBlocks { get; private set; }

        /// <summary>Start, seconds from the engine start.</summary>
        public int StartTime { get; set; }

        /// <summary>Length: end of the last-ending block.</summary>
        public int Duration
        {
            get { return ActionBlocks.Count == 0 ? 0 : ActionBlocks.ToArray().Max(ab => ab.EndTime); }
        }

        /// <summary>StartTime + Duration.</summary>
        public int EndTime
        {
            get { return StartTime + Duration; }
        }

        /// <summary>True when the method has no usable stored timing and the sample is measured.</summary>
        public bool DoTimingRun { get; set; }

        /// <summary>All blocks finished or cancelled.</summary>
        public bool IsDone
        {
            get { return ActionBlocks.ToArray().All(ab => ab.IsFinished); }
        }

        /// <summary>Set by Abort, AbortOnError and Finish(true).</summary>
        public bool WasAborted { get; private set; }

        /// <summary>Block of an earlier job that a nested job waits on.</summary>
        public ActionBlock PivotActionBlock { get; set; }

        /// <summary>The job list the job is in, or null.</summary>
        public JobList Owner { get; internal set; }

        /// <summary>
        /// The block built from the script block with that index, or null.
        /// </summary>
        public ActionBlock GetScriptBlock(int scriptBlockIndex)
        {
            return ActionBlocks.ToArray().FirstOrDefault(ab => ab.ScriptBlockIndex == scriptBlockIndex);
        }

        /// <summary>
        /// Finishes every open block; aborted marks the job aborted.
        /// </summary>
        public void Finish(bool aborted)
        {
            if (aborted)
            {
                WasAborted = true;
            }
            foreach (var actionBlock in ActionBlocks.ToArray())
            {
                actionBlock.Finish();
            }
        }

        /// <summary>
        /// Aborts the running sample.
        /// </summary>
        public void Abort()
        {
            WasAborted = true;
            AssociatedSample.Abort();
        }

        /// <summary>
        /// Aborts the machine's running activity on error, then the sample.
        /// </summary>
        public void AbortOnError()
        {
            WasAborted = true;
            try
            {
                AssociatedSample.Context.MachineLayerAccess.AbortActivityOnError(MachineAccessHelper.SchedulerClientId);
            }
            catch (Exception exception)
            {
                logger.Warn(string.Format(CultureInfo.InvariantCulture, "Job.{0}: abort of the activity on error failed: {1}", Id, exception.Message));
            }
            AssociatedSample.Abort();
        }

        /// <summary>
        /// Cancels a queued job: its open blocks become Cancelled and its sample, which will not run, is aborted.
        /// </summary>
        public void Delete()
        {
            foreach (var actionBlock in ActionBlocks.ToArray())
            {
                actionBlock.Cancel();
            }
            AssociatedSample.RequestAbort();
        }

        /// <summary>
        /// Books the open blocks on their resources.
        /// </summary>
        public void AllocateResources()
        {
            foreach (var actionBlock in ActionBlocks.ToArray().Where(ab => !ab.IsFinished))
            {
                actionBlock.AllocateResource();
            }
        }

        /// <summary>
        /// Frees the bookings of all blocks.
        /// </summary>
        public void DeallocateResources()
        {
            foreach (var actionBlock in ActionBlocks.ToArray())
            {
                actionBlock.DeallocateResource();
            }
        }

        /// <summary>
        /// Merges neighbouring wait blocks into the first one and returns the blocks removed.
        /// </summary>
        public IEnumerable<ActionBlock> CoalesceOverlappingWaits()
        {
            var removed = new List<ActionBlock>();
            var index = 0;
            while (index < ActionBlocks.Count)
            {
                var wait = ActionBlocks[index] as WaitOverlapActionBlock;
                if (wait != null)
                {
                    while (index + 1 < ActionBlocks.Count && ActionBlocks[index + 1] is WaitOverlapActionBlock)
                    {
                        var next = ActionBlocks[index + 1];
                        if (!originalDurations.ContainsKey(wait))
                        {
                            originalDurations[wait] = wait.Duration;
                        }
                        wait.Duration = Math.Max(wait.EndTime, next.EndTime) - wait.StartTime;
                        ActionBlocks.RemoveAt(index + 1);
                        coalescedWaits.Add(new KeyValuePair<ActionBlock, int>(next, wait.Id));
                        removed.Add(next);
                    }
                }
                index++;
            }
            return removed;
        }

        /// <summary>
        /// Undoes CoalesceOverlappingWaits.
        /// </summary>
        public void ExpandOverlappingWaits()
        {
            foreach (var entry in originalDurations)
            {
                entry.Key.Duration = entry.Value;
            }
            originalDurations.Clear();

            for (var i = coalescedWaits.Count - 1; i >= 0; i--)
            {
                var block = coalescedWaits[i].Key;
                var survivor = ActionBlocks.FirstOrDefault(ab => ab is WaitOverlapActionBlock && ab.Id == coalescedWaits[i].Value);
                var position = survivor != null ? ActionBlocks.IndexOf(survivor) + 1 : ActionBlocks.Count;
                ActionBlocks.Insert(position, block);
            }
            coalescedWaits.Clear();
        }

        /// <summary>
        /// The nearest robot block before the wait, or null.
        /// </summary>
        public ActionBlock GetAntecedentRobotAction(WaitOverlapActionBlock wait)
        {
            var index = ActionBlocks.IndexOf(wait);
            return ActionBlocks.Take(Math.Max(0, index)).LastOrDefault(ab => ab is RobotActionBlock);
        }

        /// <summary>
        /// The nearest robot block after the wait, or null.
        /// </summary>
        public ActionBlock GetFollowingRobotAction(WaitOverlapActionBlock wait)
        {
            var index = ActionBlocks.IndexOf(wait);
            return index < 0 ? null : ActionBlocks.Skip(index + 1).FirstOrDefault(ab => ab is RobotActionBlock);
        }

        /// <summary>
        /// The last robot block, or null.
        /// </summary>
        public ActionBlock GetLastRoboticActionBlock()
        {
            return ActionBlocks.ToArray().LastOrDefault(ab => ab is RobotActionBlock);
        }

        /// <summary>
        /// The last block, or null.
        /// </summary>
        public ActionBlock GetLastActionBlock()
        {
            return ActionBlocks.ToArray().LastOrDefault();
        }

        /// <summary>
        /// Log text.
        /// </summary>
        public string ToLogString(bool withBlocks)
        {
            var text = new StringBuilder();
            text.Append(string.Format(CultureInfo.InvariantCulture, "Job[Id={0}, Start={1}, End={2}, TimingRun={3}, Blocks={4}]",
                                      Id, StartTime, EndTime, DoTimingRun, ActionBlocks.Count));
            if (withBlocks)
            {
                foreach (var actionBlock in ActionBlocks.ToArray())
                {
                    text.Append(System.Environment.NewLine).Append("  ").Append(actionBlock.ToLogString());
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Called when one of its blocks starts; the first call starts the sample's script on its own thread.
        /// </summary>
        internal void OnActionBlockExecuting()
        {
            if (Interlocked.Exchange(ref sampleStarted, 1) != 0)
            {
                return;
            }
            var thread = new Thread(RunSample) { IsBackground = true, Name = "Sample " + Id };
            thread.Start();
        }

        private void RunSample()
        {
            try
            {
                AssociatedSample.Execute();
            }
            catch (Exception exception)
            {
                logger.Error(string.Format(CultureInfo.InvariantCulture, "Job.{0}: sample execution failed: {1}", Id, exception));
            }
        }
    }
}
