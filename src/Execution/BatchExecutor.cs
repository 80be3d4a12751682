using System;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// Runs batches and reports when one has finished.
    /// </summary>
    public abstract class BatchExecutor
    {
        /// <summary>Raised when a batch has finished.</summary>
        public event EventHandler<BatchEventArgs> BatchFinished;

        /// <summary>True while a batch runs.</summary>
        public bool IsRunning { get; protected set; }

        /// <summary>Starts the batch.</summary>
        public abstract void Run(Batch batch);

        /// <summary>Aborts all samples.</summary>
        public abstract void AbortAll();

        /// <summary>Aborts all samples for the given reason.</summary>
        public abstract void AbortAll(AbortOrigin origin);

        /// <summary>Aborts the samples of a client.</summary>
        public abstract void AbortByClientId(string clientId);

        /// <summary>Aborts the samples of a client role.</summary>
        public abstract void AbortByRolename(string roleName);

        /// <summary>Stops the queued samples of a client.</summary>
        public abstract void StopByClientId(string clientId);

        /// <summary>Execution status for a client.</summary>
        public abstract SampleExecutionStatus GetExecutionStatus(string clientId);

        /// <summary>Sequence status for a client, or null.</summary>
        public abstract SequenceStatus GetSequenceStatus(string clientId);

        /// <summary>
        /// Raises BatchFinished.
        /// </summary>
        protected void NotifyBatchFinished(Batch batch)
        {
            var handlers = BatchFinished;
            if (handlers != null)
            {
                handlers(this, new BatchEventArgs(batch));
            }
        }
    }

    /// <summary>
    /// Event data naming a batch.
    /// </summary>
    public class BatchEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public BatchEventArgs(Batch batch)
        {
            Batch = batch;
        }

        /// <summary>The batch.</summary>
        public Batch Batch { get; private set; }
    }

    /// <summary>
    /// Event data naming a job.
    /// </summary>
    public class JobEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public JobEventArgs(Job job)
        {
            Job = job;
        }

        /// <summary>The job.</summary>
        public Job Job { get; private set; }
    }

    /// <summary>
    /// The queue of batches.
    /// </summary>
    internal interface IBatchList
    {
        /// <summary>Queues a batch.</summary>
        void AddBatch(Batch batch);

        /// <summary>Queues a batch at the front.</summary>
        void AddPriorityBatch(Batch batch);

        /// <summary>The next batch to process, if any.</summary>
        bool GetNextBatch(out Batch batch);
    }

    /// <summary>
    /// What processors and clients ask of the batch processor.
    /// </summary>
    internal interface IBatchProcessor
    {
        /// <summary>Removes the running schedule.</summary>
        void DeleteSchedule();

        /// <summary>Execution status for a client.</summary>
        SampleExecutionStatus GetExecutionStatus(string clientId);

        /// <summary>Sequence status for a client.</summary>
        SequenceStatus GetSequenceStatus(string clientId);

        /// <summary>False when the sample id is already in use.</summary>
        bool CheckSampleId(ISample sample);
    }
}
