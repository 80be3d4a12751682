using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.Execution;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// Samples of one client queued together, with their execution mode and jobs.
    /// </summary>
    public class Batch : ISampleBatch
    {
        private static int lastBatchId;

        private Job timingRunJob;
        private bool? timingRunFailed;
        private bool timingRunFinished;

        /// <summary>The request that ends the batch processor.</summary>
        public static readonly Batch TerminateBatch = new Batch(true);

        /// <summary>The batch of a sample run on its own.</summary>
        public static readonly Batch EmptyBatch = new Batch(false);

        /// <summary>
        /// Creates a batch of copies of the sample list; each sample gets Batch = this. Undefinded runs NonScheduled.
        /// </summary>
        public Batch(string clientId, IEnumerable<ISample> samples, ExecutionMode executionMode)
            : this(false)
        {
            if (samples == null)
            {
                throw new ArgumentNullException("samples");
            }
            BatchId = Interlocked.Increment(ref lastBatchId);
            ClientId = clientId;
            ExecutionMode = executionMode == ExecutionMode.Undefinded ? ExecutionMode.NonScheduled : executionMode;
            foreach (var sample in samples.ToList())
            {
                sample.Batch = this;
                Samples.Add(sample);
            }
        }

        private Batch(bool isTerminateRequest)
        {
            IsTerminateRequest = isTerminateRequest;
            ClientId = string.Empty;
            Created = DateTime.Now;
            Samples = new SafeList<ISample>();
            Jobs = new JobList();
            ExecutionMode = ExecutionMode.NonScheduled;
        }

        /// <summary>Id, greater than 0 for queued batches.</summary>
        public int BatchId { get; private set; }

        /// <summary>Client that queued the batch.</summary>
        public string ClientId { get; private set; }

        /// <summary>When the batch was created.</summary>
        public DateTime Created { get; private set; }

        /// <summary>The samples.</summary>
        public IList<ISample> Samples { get; private set; }

        /// <summary>The jobs of the samples.</summary>
        public JobList Jobs { get; private set; }

        /// <summary>How the batch runs.</summary>
        public ExecutionMode ExecutionMode { get; private set; }

        /// <summary>The executor running the batch.</summary>
        public BatchExecutor Executor { get; set; }

        /// <summary>True once the batch processor has finished the batch.</summary>
        public bool IsDone { get; set; }

        /// <summary>True when every sample has terminated.</summary>
        public bool IsFinished
        {
            get { return Samples.ToArray().All(sample => sample.IsTerminated); }
        }

        /// <summary>True for TerminateBatch.</summary>
        public bool IsTerminateRequest { get; private set; }

        /// <summary>True while a sample of the batch is timed.</summary>
        public bool TimingRun
        {
            get
            {
                return timingRunJob != null && !timingRunFinished;
            }
            set
            {
                if (value)
                {
                    timingRunJob = Samples.ToArray()
                                          .Where(sample => !sample.State.IsFinal() && sample.Context != null && sample.Context.Environment != null)
                                          .Select(sample => sample.Context.Environment.Job)
                                          .FirstOrDefault(job => job != null && job.DoTimingRun);
                    timingRunFailed = null;
                    timingRunFinished = timingRunJob == null;
                }
                else
                {
                    timingRunFinished = true;
                }
            }
        }

        /// <summary>True once the timing run has ended; the outcome is then fixed.</summary>
        public bool TimingRunFinished
        {
            get
            {
                return timingRunFinished && timingRunJob != null;
            }
            set
            {
                if (value && timingRunFailed == null)
                {
                    timingRunFailed = HasTimingRunFailed();
                }
                timingRunFinished = value;
            }
        }

        /// <summary>During a timing run, the samples not ended that wait for it; otherwise none.</summary>
        public IEnumerable<ISample> SamplesWaitingForTimingRun
        {
            get
            {
                var job = timingRunJob;
                return TimingRun ? Samples.ToArray().Where(sample => sample != job.AssociatedSample && !sample.State.IsFinal()).ToList()
                                 : new List<ISample>();
            }
        }

        /// <summary>True when the timed job was aborted or its sample did not finish.</summary>
        public bool TimingRunFailed
        {
            get { return timingRunFailed ?? HasTimingRunFailed(); }
        }

        /// <summary>True when the timing run ended and did not fail.</summary>
        public bool TimingRunSucceeded
        {
            get { return TimingRunFinished && !TimingRunFailed; }
        }

        /// <summary>Inject-to-ready time measured in the timing run.</summary>
        public TimeSpan TimingRunTime { get; set; }

        /// <summary>Length of the timed job.</summary>
        public TimeSpan TimingRunJobTime { get; set; }

        /// <summary>When execution started.</summary>
        public DateTime StartTime { get; set; }

        /// <summary>The activity scheduler of the executor.</summary>
        public ActivityScheduler ActivityScheduler { get; set; }

        /// <summary>True once the executor has cleaned up after the batch.</summary>
        public bool CleanupAfterBatchDone { get; set; }

        /// <summary>True while a cleanup runs.</summary>
        public bool CleaningUp { get; set; }

        /// <summary>True when tool changes make stored timing unusable.</summary>
        public bool ComplexToolChangeScenario { get; set; }

        /// <summary>
        /// Releases the jobs of a batch that no longer runs.
        /// </summary>
        public void Discard()
        {
            if (Executor == null || !Executor.IsRunning || ExecutionMode != ExecutionMode.Scheduled)
            {
                Jobs.Clear();
            }
        }

        private bool HasTimingRunFailed()
        {
            if (timingRunJob == null)
            {
                return false;
            }
            var state = timingRunJob.AssociatedSample.State;
            return timingRunJob.WasAborted || (state.IsFinal() && state != SampleState.Finished);
        }
    }
}
