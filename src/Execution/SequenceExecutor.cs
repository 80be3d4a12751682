/*
 * Runs batches by passing their unfinished samples to a local queue, which the sample list
 * executor works through. The executor reports finished samples and an empty queue through two
 * events; both lead to FinishBatches, which removes complete batches and raises
 * NotifyBatchFinished. The batch list is shared between callers and these event threads, so it and
 * IsRunning change only under its lock, and readers work on copies. Abort calls mark matching
 * unfinished samples and interrupt the current sample through the executor when it matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using NLog;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// The standard scheduler: hands the samples of its batches to the local sample list, which runs them one
    /// after the other.
    /// </summary>
    internal class SequenceExecutor : BatchExecutor
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(SequenceExecutor).FullName);

        private readonly LocalSampleList localSampleList;
        private readonly SampleListExecutor sampleListExecutor;
        private readonly List<Batch> batches = new List<Batch>();

        /// <summary>
        /// Creates the executor and gives the sample list executor its signal collector.
        /// </summary>
        public SequenceExecutor(LocalSampleList localSampleList, SampleListExecutor sampleListExecutor, IMachineLayerAccess machineLayerAccess)
        {
            if (localSampleList == null)
            {
                throw new ArgumentNullException("localSampleList");
            }
            if (sampleListExecutor == null)
            {
                throw new ArgumentNullException("sampleListExecutor");
            }
            this.localSampleList = localSampleList;
            this.sampleListExecutor = sampleListExecutor;
            // A collector already set on the executor is kept; one is created only when missing.
            if (sampleListExecutor.SignalEventCollector == null)
            {
                sampleListExecutor.SignalEventCollector = new SignalEventCollector(MachineAccessHelper.SchedulerClientId, machineLayerAccess);
            }
            // Both handlers are attached once here, so one executor serves every batch run through
            // this instance.
            sampleListExecutor.SampleFinished += OnSampleFinished;
            sampleListExecutor.SampleQueueFinished += OnSampleQueueFinished;
        }

        /// <summary>
        /// Queues the batch's samples for execution.
        /// </summary>
        public override void Run(Batch batch)
        {
            if (batch == null)
            {
                throw new ArgumentNullException("batch");
            }
            batch.StartTime = DateTime.Now;
            // A snapshot, so the enqueue loop and the completion check below see the same samples.
            var samples = batch.Samples.ToArray();
            lock (batches)
            {
                batches.Add(batch);
                IsRunning = true;
            }

            // Samples already in a final state are not queued again.
            foreach (var sample in samples.Where(s => !s.State.IsFinal()))
            {
                localSampleList.Enqueue(sample);
            }

            // When no sample was queued (all final, or the batch is empty), the batch is finished
            // at once; it is also removed so IsRunning reflects the other batches.
            if (samples.All(s => s.State.IsFinal()))
            {
                lock (batches)
                {
                    batches.Remove(batch);
                    IsRunning = batches.Any();
                }
                NotifyBatchFinished(batch);
            }
        }

        /// <inheritdoc/>
        public override void AbortAll()
        {
            AbortAll(AbortOrigin.User);
        }

        /// <inheritdoc/>
        public override void AbortAll(AbortOrigin origin)
        {
            // The origin is not used; every unfinished sample matches.
            Abort(sample => true);
        }

        /// <inheritdoc/>
        public override void AbortByClientId(string clientId)
        {
            Abort(sample => sample.Context.ClientId == clientId);
        }

        /// <inheritdoc/>
        public override void AbortByRolename(string roleName)
        {
            Abort(sample => sample.Context.ClientRoleName == roleName);
        }

        /// <inheritdoc/>
        public override void StopByClientId(string clientId)
        {
            // A null or empty client id stops nothing.
            if (!string.IsNullOrEmpty(clientId))
            {
                localSampleList.StopSpecificSamples(clientId);
            }
        }

        /// <inheritdoc/>
        public override SampleExecutionStatus GetExecutionStatus(string clientId)
        {
            var status = SampleExecutionStatus.Empty;
            var samples = GetSamples(clientId);
            status.IsRunning = IsRunning;
            // The earliest start among running batches, or DateTime.MinValue when there is none.
            status.ExecutionStartTime = GetBatches().Select(b => b.StartTime).DefaultIfEmpty(DateTime.MinValue).Min();
            status.SampleStates = samples.Select(s => new SampleStateInfo(s.Context.ClientId, s.SampleId, s.State)).ToList();
            return status;
        }

        /// <inheritdoc/>
        public override SequenceStatus GetSequenceStatus(string clientId)
        {
            // Null when the client has no samples; a null or empty client id counts every client's
            // samples.
            var samples = GetSamples(clientId).ToList();
            if (!samples.Any())
            {
                return null;
            }
            // The current sample is the first Running one; the next is the first other unfinished
            // sample in batch order.
            var current = samples.FirstOrDefault(s => s.State == SampleState.Running);
            var next = samples.FirstOrDefault(s => s != current && !s.State.IsFinal());
            return new SequenceStatus
                       {
                           StartTime = GetBatches().Select(b => b.StartTime).Min(),
                           CurrentSample = current != null ? new SampleStateInfo(current.Context.ClientId, current.SampleId, current.State) : SampleStateInfo.Empty,
                           NextSample = next != null ? new SampleStateInfo(next.Context.ClientId, next.SampleId, next.State) : SampleStateInfo.Empty
                       };
        }

        private Batch[] GetBatches()
        {
            // Returns a copy so callers can iterate without holding the lock while other threads
            // add or remove batches.
            lock (batches)
            {
                return batches.ToArray();
            }
        }

        private IEnumerable<ISample> GetSamples(string clientId)
        {
            return GetBatches().SelectMany(b => b.Samples.ToArray())
                               .Where(s => string.IsNullOrEmpty(clientId) || s.Context.ClientId == clientId)
                               .ToList();
        }

        private void Abort(Func<ISample, bool> match)
        {
            // Matching unfinished samples get an abort request; the one already running is also
            // interrupted through the executor.
            var samples = GetSamples(null).Where(s => !s.State.IsFinal() && match(s)).ToList();
            foreach (var sample in samples)
            {
                sample.RequestAbort();
            }
            var current = sampleListExecutor.CurrentSample;
            if (current != null && samples.Contains(current))
            {
                sampleListExecutor.AbortCurrentlyRunningSample(current);
            }
        }

        private void OnSampleFinished(object sender, SampleEventArgs e)
        {
            var controller = e.Sample != null && e.Sample.Context != null ? e.Sample.Context.SchedulerController : null;
            // Batches count as finished for good only if the sample has a controller, the local
            // queue is empty and the normal scheduler no longer holds the robot lock.
            FinishBatches(controller != null && localSampleList.Count() == 0 && !controller.Locking.HasRobotLock(SchedulerKind.NormalScheduler));
        }

        private void OnSampleQueueFinished(object sender, EventArgs e)
        {
            FinishBatches(true);
        }

        private void FinishBatches(bool robotLockReturned)
        {
            var finished = new List<Batch>();
            lock (batches)
            {
                // A batch is complete when all its samples are final. With A complete and B
                // pending, A is released even while the robot lock is held. With only A complete
                // and the lock held, A stays until the queue-finished event.
                var pending = batches.Where(b => !b.Samples.ToArray().All(s => s.State.IsFinal())).ToList();
                foreach (var batch in batches.Except(pending).ToList())
                {
                    if (robotLockReturned || pending.Any())
                    {
                        batches.Remove(batch);
                        finished.Add(batch);
                    }
                }
                IsRunning = batches.Any();
            }

            // Notification happens after the lock is released, so handlers run without the batch
            // lock held.
            foreach (var batch in finished)
            {
                logger.Info(string.Format(CultureInfo.InvariantCulture, "Batch.{0} finished.", batch.BatchId));
                NotifyBatchFinished(batch);
            }
        }
    }
}
