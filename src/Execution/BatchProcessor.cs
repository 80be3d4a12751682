/*
 * A single worker thread takes batches of samples from a queue and passes each one through a
 * series of processing stages. It then hands scheduled or non-scheduled batches to an executor
 * that runs them. Startup starts the thread on DoWork, which loops over GetNextBatch, aborts
 * batches created at or before the last abort request, and calls ProcessBatch. ProcessBatch runs
 * timing calculation, optimization, scheduling, schedule optimization and run preparation, and
 * then RunBatch. The worker and the public methods share currentBatch, the queue and
 * AbortRequested. Two AutoResetEvents let the worker block until an executor reports that a batch
 * or a timing run has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using NLog;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// Acts both as the batch queue (AddBatch, AddPriorityBatch, GetNextBatch) and as the processor
    /// that owns the worker thread and the batch being handled now.
    /// </summary>
    internal sealed class BatchProcessor : IBatchList, IBatchProcessor, IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger(typeof(BatchProcessor).FullName);

        /// <summary>
        /// Raised by NotifyBatchRunning right after a new executor starts a batch, and not raised
        /// once a shutdown has been requested.
        /// </summary>
        public event EventHandler<BatchEventArgs> BatchExecuting;
        /// <summary>
        /// Raised from OnBatchFinished, whose IsDone guard makes it fire only once for each batch.
        /// </summary>
        public event EventHandler<BatchEventArgs> BatchFinished;

        /// <summary>
        /// Pending batches. A priority batch, such as the terminate batch, goes to the front of the
        /// queue and the others go to the back.
        /// </summary>
        private readonly BatchQueue batchQueue = new BatchQueue();
        /// <summary>
        /// Set by OnBatchFinished and waited on by WaitUntilBatchFinished. Because it is an
        /// AutoResetEvent, a Set with no waiter stays signalled, so a batch that finishes before
        /// the wait still lets the wait return at once.
        /// </summary>
        private readonly AutoResetEvent batchFinished = new AutoResetEvent(false);
        /// <summary>
        /// Set by OnTimingRunFinished and waited on by WaitUntilTimingRunFinished, with the same
        /// auto-reset behaviour as batchFinished.
        /// </summary>
        private readonly AutoResetEvent timingRunFinished = new AutoResetEvent(false);

        /// <summary>
        /// These flags are volatile because they are written on one thread and read on another:
        /// Shutdown writes shutdownRequested while DoWork reads it.
        /// </summary>
        private volatile bool disposed;
        private volatile bool shutdownRequested;
        private volatile bool isProcessingSamples;
        private Thread thread;
        /// <summary>
        /// The batch last given to ProcessBatch. It stays set after processing, and is replaced
        /// only by the next batch or set to null when the stages fail. The abort, status and
        /// schedule methods read it.
        /// </summary>
        private Batch currentBatch;
        private IMachineLayerAccess MachineAccess { get; set; }
        private IResourceAccess ResourceAccess { get; set; }

        private readonly SchedulerController schedulerController;
        private readonly LockAndRoleManager lockAndRoleManager;
        private readonly ISchedulerSettings schedulerSettings;
        private readonly SchedulerConfiguration schedulerConfiguration;
        private readonly LocalSampleList localSampleList;
        private readonly SampleListExecutor sampleExecutor;
        /// <summary>
        /// Created on the first non-scheduled batch and reused for every later one.
        /// </summary>
        private SequenceExecutor sequenceExecutor;

        /// <summary>
        /// Time of the last abort request. Any batch whose Created time is at or before this value
        /// is aborted instead of processed.
        /// </summary>
        private DateTime AbortRequested;

        /// <summary>
        /// Only stores the dependencies. No thread runs until Startup is called.
        /// </summary>
        public BatchProcessor(SchedulerController schedulerController, LockAndRoleManager lockAndRoleManager, LocalSampleList sampleList, SampleListExecutor sampleListExecutor, IMachineLayerAccess machineLayerAccess, IResourceAccess machineResourceAccess, SchedulerConfiguration schedulerConfiguration, ISchedulerSettings schedulerSettings)
        {
            this.schedulerController = schedulerController;
            this.lockAndRoleManager = lockAndRoleManager;
            MachineAccess = machineLayerAccess;
            ResourceAccess = machineResourceAccess;
            localSampleList = sampleList;
            sampleExecutor = sampleListExecutor;

            this.schedulerSettings = schedulerSettings;
            this.schedulerConfiguration = schedulerConfiguration;
            // MinValue means no abort has been requested, so only a batch created at MinValue
            // itself would match.
            AbortRequested = DateTime.MinValue;
        }

        /// <summary>
        /// Releases any resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // There is no finalizer here, so the false path of Dispose(bool) is never taken from
            // this class.
            Dispose(true);
        }

        /// <summary>
        /// Releases any resources used by this instance.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only un  managed resources.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Makes a second Dispose call do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // Shutdown runs before the events are closed, so the worker has up to 5000 ms
                    // to leave any wait on them.
                    Shutdown();
                    batchFinished.Close();
                    timingRunFinished.Close();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Must be called before queued batches are handled.
        /// </summary>
        public void Startup()
        {
            thread = new Thread(DoWork) { Name = "Batch Processor" };
            thread.Start();
            // Setting IsBackground on a thread that is already running is allowed. It keeps this
            // thread from holding the process open.
            thread.IsBackground = true;
        }

        public void Shutdown()
        {
            // Set before the terminate batch is queued. GetNextBatch does not dequeue while a
            // scheduled batch is still running, so this flag is what ends the loop in that case.
            shutdownRequested = true;
            if (thread != null)
            {
                // The terminate batch goes to the front of the queue to wake the worker soon. If
                // the thread has not ended after 5000 ms, it is left to end by itself: it is a
                // background thread and ends once its current batch is done.
                AddPriorityBatch(Batch.TerminateBatch);

                if (!thread.Join(5000))
                {
                    logger.Warn("Batch Processor thread did not end within 5000 ms; it is left to end by itself.");
                }

                // Cleared, so a second Shutdown call skips the join.
                thread = null;
            }
        }

        /// <summary>
        /// GetNextBatch returns false after a 500 ms sleep or an empty dequeue, so the loop
        /// re-checks shutdownRequested between batches. Any exception that escapes is logged and
        /// rethrown, which ends this thread.
        /// </summary>
        private void DoWork()
        {
            while (!shutdownRequested)
            {
                try
                {
                    Batch batch;
                    if (GetNextBatch(out batch))
                    {
                        // The terminate request ends the thread without touching currentBatch.
                        if (batch.IsTerminateRequest)
                        {
                            logger.Info("Terminating Batch Processor thread gracefully.");
                            return;
                        }

                        // A batch that was queued before the last abort is aborted here and never
                        // enters ProcessBatch.
                        if (AbortIfAbortRequested(batch))
                        {
                            continue;
                        }

                        // Process batch
                        AppEnvironment.RunOptimization(false);
                        ProcessBatch(batch);
                    }
                }
                catch (ThreadAbortException exception)
                {
                    logger.InfoException("Shutting down Batch Processor thread due to ThreadAbortException.", exception);
                    // Rethrown after logging, so the thread ends with the exception.
                    throw;
                }
                catch (Exception exception)
                {
                    logger.ErrorException("Unhandled exception in worker thread.", exception);
                    // Rethrowing leaves the exception unhandled on this thread, and the worker
                    // stops taking batches.
                    throw;
                }
            }
        }


        /// <summary>
        /// Compares the batch's creation time with the last abort time. For example, with an abort
        /// at 10:00:05, a batch created at 10:00:03 is aborted and one created at 10:00:07 is
        /// processed. Matching samples get Status.Abort directly, not a request, and finishing the
        /// batch releases anything waiting on batchFinished.
        /// </summary>
        private bool AbortIfAbortRequested(Batch batch)
        {
            bool result = false;
            if (batch.Created <= AbortRequested)
            {
                AbortSamples(batch.Samples);
                // Marks the batch done, notifies listeners and clears its samples.
                OnBatchFinished(this, new BatchEventArgs(batch));
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The stage results are combined with the &amp; operator, so every stage runs even after
        /// an earlier one fails. For example, results of true, false, true, true and true still run
        /// all five stages and leave success false. The batch runs only if success is true and no
        /// abort arrived during the stages.
        /// </summary>
        public void ProcessBatch(Batch batch)
        {
            // Cleared in the finally block, so IsProcessingSamples reads false again even when a
            // stage throws.
            isProcessingSamples = true;
            try
            {
                logger.Info(string.Format("Batch.{1} started ({0} samples)", batch.Samples.Count(), batch.BatchId));

                ClearCache();

                // The previous batch is discarded before the new one becomes the current batch.
                currentBatch?.Discard();
                currentBatch = batch;

                bool success = CalculateTimingInformation(batch);
                success &= Optimize(batch);
                success &= CalculateSchedule(batch);
                success &= OptimizeSchedule(batch);
                success &= PrepareForRun(batch);

                // Checked a second time because an abort may have been requested while the stages
                // were running.
                if (!AbortIfAbortRequested(batch))
                {

                    // CalculateSchedule mode only computes the schedule. It publishes the schedule
                    // and then clears the resource allocations without running anything.
                    if (batch.ExecutionMode == ExecutionMode.CalculateSchedule)
                    {
                        NotifyScheduleUpdated();
                        ResourceAccess.GetAvailableResources().ClearAllocations();
                    }
                    else if (success)
                    {
                        // Jobs of samples that are already in a final state are taken off the job
                        // list, so the executor never runs them.
                        foreach (var sample in batch.Samples.Where(s => s.State.IsFinal()))
                        {
                            var job = sample.Context?.Environment?.Job;
                            if (job != null)
                            {
                                batch.Jobs.Remove(job, true);
                            }
                        }

                        RunBatch(batch);
                    }
                    else
                    {
                        // With no current batch, GetNextBatch does not hold back the next batch,
                        // and the status queries report nothing.
                        currentBatch = null;
                    }
                }

                logger.Info(string.Format("Batch.{0} finished ({1} samples)", batch.BatchId, batch.Samples.Count()));
            }
            finally
            {
                isProcessingSamples = false;
            }
        }

        public bool IsProcessingSamples
        {
            get { return isProcessingSamples; }
        }

        #region Clearing

        /// <summary>
        /// Copies currentBatch into a local first, so the null check and the call use the same
        /// batch even if the field changes in between.
        /// </summary>
        public void AbortCurrentBatch(AbortOrigin origin)
        {
            var batch = currentBatch;
            if (batch != null && batch.Executor != null)
            {
                batch.Executor.AbortAll(origin);
            }
        }

        /// <summary>
        /// The abort time is set first, so queued batches are aborted when the worker reaches them.
        /// Abort requests also go to the samples of the current batch and of every queued batch.
        /// </summary>
        public void AbortAll()
        {
            AbortRequested = DateTime.Now;
            AbortCurrentBatch(AbortOrigin.User);
            var batches = new List<Batch>();
            if (currentBatch!= null)
            {
                batches.Add(currentBatch);
            }
            batches.AddRange(batchQueue.GetElements());
            AbortBatches(batches);
        }

        /// <summary>
        /// AbortRequested is a single shared time. Every batch created up to now is therefore
        /// aborted when the worker reaches it, whichever client it belongs to, while abort requests
        /// here go only to the samples of this client's batches.
        /// </summary>
        public void AbortByClientId(string clientId)
        {
            AbortRequested = DateTime.Now;
            var batches = new List<Batch>();
            if (currentBatch != null)
            {
                if (currentBatch.ClientId == clientId)
                {
                    batches.Add(currentBatch);
                }
                if (currentBatch.Executor != null)
                {
                    // The executor handles this client's jobs that are already running.
                    currentBatch.Executor.AbortByClientId(clientId);
                }
            }
            batches.AddRange(batchQueue.FindAll(batch => batch.ClientId == clientId));
            AbortBatches(batches);
        }

        /// <summary>
        /// A batch matches when the role that lockAndRoleManager assigns to the batch's ClientId
        /// equals roleName. The lookup is done once for each batch.
        /// </summary>
        public void AbortByRolename(string roleName)
        {
            AbortRequested = DateTime.Now;
            var batches = new List<Batch>();
            if (currentBatch != null)
            {
                String clientRole = lockAndRoleManager.GetAssignedRole(currentBatch.ClientId);

                if (roleName == clientRole)
                {
                    batches.Add(currentBatch);
                }
                if (currentBatch.Executor != null)
                {
                    currentBatch.Executor.AbortByRolename(roleName);
                }
            }
            foreach (var batch in batchQueue.GetElements())
            {
                String clientRole = lockAndRoleManager.GetAssignedRole(batch.ClientId);

                if (roleName == clientRole)
                {
                    batches.Add(batch);
                }
            }
            AbortBatches(batches);
        }

        /// <summary>
        /// Does not set AbortRequested. In the current batch, only the samples waiting for a timing
        /// run get an abort request, while the client's queued batches get one for every sample.
        /// </summary>
        public void StopByClientId(string clientId)
        {
            if (currentBatch != null && currentBatch.Executor != null)
            {
                currentBatch.Executor.StopByClientId(clientId);
            }
            if (currentBatch != null && currentBatch.ClientId == clientId)
            {
                RequestAbortSamples(currentBatch.SamplesWaitingForTimingRun);
            }
            var batches = new List<Batch>();
            batches.AddRange(batchQueue.FindAll(batch => batch.ClientId == clientId));
            AbortBatches(batches);
        }
        #endregion Clearing

        #region Running

        /// <summary>
        /// In Scheduled mode the first call creates a ScheduleExecutor, and a later call on the
        /// same batch, such as after a timing run, continues it instead. A batch with no jobs is
        /// only marked done. The worker blocks on batchFinished unless the batch is in a timing
        /// run, in which case DoTimingRun waits on timingRunFinished instead.
        /// </summary>
        private void RunBatch(Batch batch)
        {
            switch (batch.ExecutionMode)
            {
                case ExecutionMode.Scheduled:
                    if (batch.Jobs.Count == 0)
                    {
                        batch.IsDone = true;
                        break;
                    }

                    if (batch.Executor == null)
                    {
                        var scheduleExecutor = new ScheduleExecutor(
                            MachineAccessHelper.SchedulerClientId,
                            schedulerController,
                            ResourceAccess.GetAvailableResources(),
                            MachineAccess,
                            schedulerController.Cleanup,
                            schedulerController.Locking);

                        batch.Executor = scheduleExecutor;
                        // OnBatchFinished removes its own subscription when it handles the batch.
                        scheduleExecutor.BatchFinished += OnBatchFinished;
                        scheduleExecutor.JobFinished += OnJobFinished;
                        // Subscribed before Run, so a timing run that ends at once is still heard.
                        scheduleExecutor.TimingRunFinished += OnTimingRunFinished;
                        scheduleExecutor.Run(batch);

                        // BatchExecuting is raised only when a new executor starts, not when an
                        // existing one continues.
                        NotifyBatchRunning(batch);
                    }
                    else
                    {
                        var scheduleExecutor = batch.Executor as ScheduleExecutor;
                        if (scheduleExecutor != null)
                        {
                            scheduleExecutor.Continue(batch);
                        }
                    }

                    NotifyScheduleUpdated();

                    // A timing run must return to DoTimingRun and not block here, because the
                    // batch-finished signal may not come until the whole batch is done.
                    if (!batch.TimingRun)
                    {
                        WaitUntilBatchFinished();
                    }
                    break;
                case ExecutionMode.NonScheduled:
                    // The same sequence executor serves every non-scheduled batch. OnBatchFinished
                    // is subscribed again for each batch because the handler unsubscribes after
                    // each one.
                    if (sequenceExecutor == null)
                    {
                        sequenceExecutor = new SequenceExecutor(localSampleList, sampleExecutor, MachineAccess);
                    }
                    sequenceExecutor.BatchFinished += OnBatchFinished;
                    batch.Executor = sequenceExecutor;
                    // Non-scheduled runs do not wait. The worker goes straight back to
                    // GetNextBatch, which can start another non-scheduled batch while this one
                    // runs.
                    sequenceExecutor.Run(batch);

                    NotifyBatchRunning(batch);
                    break;
                case ExecutionMode.CalculateSchedule:
                    // ProcessBatch never reaches RunBatch in this mode because it takes the
                    // publish-and-clear branch instead.
                    throw new InvalidOperationException("cannot run a batch with ExecutionMode." +
                                                        ExecutionMode.CalculateSchedule + ".");
                default:
                    break;
            }
        }

        /// <summary>
        /// Called for one sample during CalculateTimingInformation. The sample's job is added and
        /// the batch is run in timing-run mode. When the run ends, the sample and its job are
        /// removed, so the later stages and the main run no longer see them.
        /// </summary>
        private void DoTimingRun(ISample sample)
        {
            logger.Info("Start timing run.");

            // When the sample's Batch is not a Batch instance, nothing is done.
            var batch = sample.Batch as Batch;
            if (batch != null)
            {
                batch.TimingRun = true;
                batch.Jobs.Add(sample.Context.Environment.Job);

                RunBatch(batch);
                // A non-scheduled batch gets the sequence executor from RunBatch, so it takes the
                // throwing branch below.
                var scheduleExecutor = batch.Executor as ScheduleExecutor;
                if (scheduleExecutor != null)
                {
                    // RunBatch subscribed OnTimingRunFinished before the executor ran.
                    WaitUntilTimingRunFinished();
                    // CalculateTimingInformation loops over a copied array, so removing the sample
                    // here does not disturb its loop.
                    batch.Samples.Remove(sample);
                    batch.Jobs.Remove(sample.Context.Environment.Job);
                }
                else
                {
                    throw new PalInvalidOperationException("Prerequisites missing - can't execute a timing-run!");
                }
            }
        }

        #endregion Running


        #region Utility Stuff

        /// <summary>
        /// Samples of every given batch get an abort request. Unlike AbortSamples, their Status is
        /// not set directly.
        /// </summary>
        private void AbortBatches(IEnumerable<Batch> batches)
        {
            foreach (var batch in batches)
            {
                RequestAbortSamples(batch.Samples);
            }
        }

        /// <summary>
        /// Enumerable.Reverse buffers the items before yielding them, so samples get their requests
        /// from last to first.
        /// </summary>
        private void RequestAbortSamples(IEnumerable<ISample> samples)
        {
            foreach (var sample in samples.Reverse())
            {
                sample.RequestAbort();
            }
        }

        /// <summary>
        /// Sets each sample's status to aborted at once, last sample first, without going through a
        /// request.
        /// </summary>
        private void AbortSamples(IEnumerable<ISample> samples)
        {
            foreach (var sample in samples.Reverse())
            {
                sample.Status.Abort();
            }
        }


        /// <summary>
        /// Can be reached more than once for a batch, from the executor and from
        /// CalculateTimingInformation or AbortIfAbortRequested. The IsDone check makes only the
        /// first call act. Listeners are notified before Samples is cleared, so they still see the
        /// samples.
        /// </summary>
        private void OnBatchFinished(object sender, BatchEventArgs args)
        {
            if (!args.Batch.IsDone)
            {
                args.Batch.IsDone = true;

                // Unsubscribe so that BatchFinished is handled only once per batch.
                if (args.Batch.Executor != null)
                {
                    args.Batch.Executor.BatchFinished -= OnBatchFinished;
                }

                // Releases the worker if it is blocked in WaitUntilBatchFinished.
                batchFinished.Set();

                NotifyBatchFinished(args.Batch);
                args.Batch.Samples.Clear();
            }
        }

        /// <summary>
        /// Acts only while the batch is in a timing run. On failure it deletes the stored timing
        /// information of the first non-null sample's method and aborts every sample that is not
        /// yet final. TimingRun is cleared before the event is set, so the next RunBatch call waits
        /// on batchFinished again.
        /// </summary>
        private void OnTimingRunFinished(object sender, BatchEventArgs args)
        {
            if (args.Batch.TimingRun)
            {
                logger.Info(args.Batch.TimingRunFailed ? "Timing-run failed!" : "Timing-run succeeded.");

                if (args.Batch.TimingRunFailed && args.Batch.Samples.Any())
                {
                    ISample sample = args.Batch.Samples.FirstOrDefault(j => j != null);
                    if (sample != null)
                    {
                        TimingInformationStore.Instance.DeleteTimingInformation(sample.Script.MethodName, sample.Script.MethodHash);
                    }

                    // Takes an array snapshot, so aborting samples cannot change the sequence
                    // being looped over.
                    foreach (var work in args.Batch.Samples.Reverse().ToArray())
                    {
                        if (!work.State.IsFinal())
                        {
                            // Samples still Accepted, Selected or Examined get their status
                            // aborted at once. Samples in any other non-final state get an abort
                            // request instead.
                            if ((work.State == SampleState.Accepted) || (work.State == SampleState.Selected) || (work.State == SampleState.Examined))
                            {
                                work.Status.Abort();
                            }
                            else
                            {
                                work.RequestAbort();
                            }
                        }
                    }
                }
                args.Batch.TimingRun = false;
                args.Batch.TimingRunFinished = true;
                logger.Info("Triggering 'timingRunFinished'.");
                timingRunFinished.Set();
            }
        }

        /// <summary>
        /// Each finished job's sample passes through the post-run pipeline. The result is ignored.
        /// </summary>
        private void OnJobFinished(object sender, JobEventArgs args)
        {
            ProcessAfterRun(args.Job.AssociatedSample);
        }

        /// <summary>
        /// Waits with no timeout, so the worker stays blocked until an executor or an abort path
        /// calls OnBatchFinished.
        /// </summary>
        private bool WaitUntilBatchFinished()
        {
            return batchFinished.WaitOne();
        }

        /// <summary>
        /// Waits with no timeout, until OnTimingRunFinished sets the event.
        /// </summary>
        private bool WaitUntilTimingRunFinished()
        {
            return timingRunFinished.WaitOne();
        }

        /// <summary>
        /// Logs the error and refuses the sample. A caller's stage result is not changed by this.
        /// </summary>
        private void HandlePalException(ISample sample, PalException exception)
        {
            string reason = string.Format("Sample.{0} processing failed. {1}", sample.SampleId, exception.Message);
            logger.ErrorException(reason, exception);
            sample.Refuse(reason);
        }

        #endregion Utility Stuff


        #region Sample Processing

        /// <summary>
        /// The processors are listed in the order given to BuildProcessingPipeline.
        /// PrepareOneSample, CheckSample and ResolveSampleScript come first in every mode.
        /// Scheduled mode adds the signal check and timing info, CalculateSchedule adds timing info
        /// only, and NonScheduled adds nothing more.
        /// </summary>
        private IEnumerable<ISampleProcessor> GetCalculateTimingProcessors(Batch batch)
        {
            var result = new List<ISampleProcessor>
                             {
                                 new PrepareOneSample(batch.ClientId, schedulerController, MachineAccess,
                                                      schedulerConfiguration, schedulerSettings,
                                                      new SignalEventCollector(MachineAccessHelper.SchedulerClientId, MachineAccess)),
                                 new CheckSample(this),
                                 new ResolveSampleScript(MachineAccess)
                             };

            switch (batch.ExecutionMode)
            {
                case ExecutionMode.Scheduled:
                    result.Add(new CheckSignalSettings(ResourceAccess, MachineAccess));
                    result.Add(new CalculateSampleTimingInfo(ResourceAccess.GetAvailableResources()));
                    break;
                case ExecutionMode.CalculateSchedule:
                    result.Add(new CalculateSampleTimingInfo(ResourceAccess.GetAvailableResources()));
                    break;
                case ExecutionMode.NonScheduled:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Only Scheduled and CalculateSchedule batches are optimized before scheduling.
        /// NonScheduled gets an empty list, so Optimize returns true.
        /// </summary>
        private IEnumerable<ISampleProcessor> GetPreSchedulingOptimizers(Batch batch)
        {
            var result = new List<ISampleProcessor>();
            switch (batch.ExecutionMode)
            {
                case ExecutionMode.Scheduled:
                case ExecutionMode.CalculateSchedule:
                    result.Add(new CanOptimizeBatch(batch));
                    result.Add(new OptimizeWaitOverlapsMultiCore(batch, ResourceAccess.GetAvailableResources()));
                    break;
                case ExecutionMode.NonScheduled:
                    break;
            }

            return result;
        }


        /// <summary>
        /// These processors act on the whole batch through ProcessSampleBatch, not on one sample at
        /// a time.
        /// </summary>
        private IEnumerable<ISampleProcessor> GetPostSchedulingOptimizers(Batch batch)
        {
            var result = new List<ISampleProcessor>();
            switch (batch.ExecutionMode)
            {
                case ExecutionMode.Scheduled:
                case ExecutionMode.CalculateSchedule:
                    result.Add(new CalculatePreciseSampleTimingInformation(batch.Jobs));
                    break;
                case ExecutionMode.NonScheduled:
                    break;
            }

            return result;
        }



        /// <summary>
        /// HandleBufferTime is placed before CalculateSchedule in the list, and both work on the
        /// available resources and batch.Jobs.
        /// </summary>
        private IEnumerable<ISampleProcessor> GetSchedulingProcessors(Batch batch)
        {
            var result = new List<ISampleProcessor>();
            switch (batch.ExecutionMode)
            {
                case ExecutionMode.Scheduled:
                case ExecutionMode.CalculateSchedule:
                    result.Add(new HandleBufferTime(ResourceAccess.GetAvailableResources()));
                    result.Add(new CalculateSchedule(batch.Jobs));
                    break;
                case ExecutionMode.NonScheduled:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Only Scheduled and CalculateSchedule modes prepare jobs. NonScheduled gets no
        /// processors, so PrepareForRun returns true.
        /// </summary>
        private IEnumerable<ISampleProcessor> GetPrepareRunProcessors(Batch batch)
        {
            var result = new List<ISampleProcessor>();
            switch (batch.ExecutionMode)
            {
                case ExecutionMode.Scheduled:
                case ExecutionMode.CalculateSchedule:
                    result.Add(new PrepareForRun(batch.Jobs));
                    break;
                case ExecutionMode.NonScheduled:
                    break;
            }

            return result;
        }

        /// <summary>
        /// A new list is built on every call, so each finished job gets fresh processor instances.
        /// </summary>
        private IEnumerable<ISampleProcessor> GetPostProcessors()
        {
            return new List<ISampleProcessor>
                       {
                           new SettleAfterRun(),
                           new UpdateTimingInfo()
                       };
        }


        /// <summary>
        /// Runs the pipeline over a copy of the samples. A sample that fails sets the result false
        /// and skips its timing run, and the next sample is processed. After a timing run that
        /// empties the batch or does not succeed, the batch is finished and the loop stops, leaving
        /// the remaining samples unprocessed.
        /// </summary>
        private bool CalculateTimingInformation(Batch batch)
        {
            // Preprare Batch for Pipeling
            bool result = true;
            var samples = batch.Samples.ToArray();
            var sampleProcessors = GetCalculateTimingProcessors(batch);


            // Process Samples
            if (sampleProcessors.Any())
            {
                var sampleProcessor = sampleProcessors.BuildProcessingPipeline();
                foreach (var sample in samples)
                {
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        bool success = sampleProcessor.ProcessSample(sample);
                        if (!success)
                        {
                            result = false;
                            stopwatch.Stop();
                            logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}' processing failed: {3}. ",
                                                      sample.SampleId,
                                                      sample.State,
                                                      sample.Script.MethodHash,
                                                      sample.Context.ErrorLogger.LastErrorReason));
                            continue;
                        }
                        
                        stopwatch.Stop();
                        logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}': processed successfully in {3} ms.",
                                                  sample.SampleId,
                                                  sample.State,
                                                  sample.Script.MethodHash,
                                                  stopwatch.ElapsedMilliseconds));

                        // A timing run happens only when the job asks for one and the batch is not
                        // in CalculateSchedule mode.
                        if (sample.Context.Environment.Job != null && sample.Context.Environment.Job.DoTimingRun && batch.ExecutionMode != ExecutionMode.CalculateSchedule)
                        {
                            DoTimingRun(sample);

                            if (!batch.Samples.Any() || !batch.TimingRunSucceeded)
                            {
                                // The result takes the value of TimingRunSucceeded, replacing
                                // whatever earlier samples produced.
                                result = batch.TimingRunSucceeded;
                                // This clears batch.Samples, so the later stages in ProcessBatch
                                // work on an empty sample list.
                                OnBatchFinished(this, new BatchEventArgs(batch));
                                break;
                            }
                        }
                    }
                    catch (PalException exception)
                    {
                        HandlePalException(sample, exception);
                    }
                    finally
                    {
                        // Calling Stop on a stopwatch that is already stopped has no effect, so
                        // this is harmless after the earlier Stop calls.
                        stopwatch.Stop();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same per-sample loop as CalculateTimingInformation, but with no timing run and no early
        /// exit.
        /// </summary>
        private bool Optimize(Batch batch)
        {
            // Preprare Batch for Pipeling
            var result = true;
            var samples = batch.Samples.ToArray();
            var sampleProcessors = GetPreSchedulingOptimizers(batch);


            // Process Samples
            if (sampleProcessors.Any())
            {
                var sampleProcessor = sampleProcessors.BuildProcessingPipeline();
                foreach (var sample in samples)
                {
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        bool success = sampleProcessor.ProcessSample(sample);
                        if (!success)
                        {
                            result = false;
                            stopwatch.Stop();
                            logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}' processing failed: {3}. ",
                                                      sample.SampleId,
                                                      sample.State,
                                                      sample.Script.MethodHash,
                                                      sample.Context.ErrorLogger.LastErrorReason));
                            continue;
                        }

                        stopwatch.Stop();
                        logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}': processed successfully in {3} ms.",
                                                  sample.SampleId,
                                                  sample.State,
                                                  sample.Script.MethodHash,
                                                  stopwatch.ElapsedMilliseconds));
                    }
                    catch (PalException exception)
                    {
                        HandlePalException(sample, exception);
                    }
                    finally
                    {
                        stopwatch.Stop();
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Returns true when the mode has no post-scheduling processors. Otherwise it returns the
        /// combined result of ProcessSampleBatch and logs the total time.
        /// </summary>
        private bool OptimizeSchedule(Batch batch)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var sampleProcessors = GetPostSchedulingOptimizers(batch);
                if (sampleProcessors.Any())
                {
                    var success = ProcessSampleBatch(batch, sampleProcessors);
                    stopwatch.Stop();
                    logger.Info(
                        String.Format("Whole schedule for batch '{0}' opimized: processed successfully in {1} ms.",
                                      batch.BatchId,
                                      stopwatch.ElapsedMilliseconds));
                    return success;
                }
                return true;
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Each processor's ProcessBatch is called in list order, and any false makes the result
        /// false. A PalException is logged and the loop goes on to the next processor without
        /// changing the result.
        /// </summary>
        private bool ProcessSampleBatch(Batch batch, IEnumerable<ISampleProcessor> sampleProcessors)
        {
            var result = true;
            foreach (ISampleProcessor processor in sampleProcessors)
            {
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    if (!processor.ProcessBatch(batch))
                    {
                        result = false;
                        stopwatch.Stop();
                        logger.Info(String.Format("{1}: Batch.{0} processing failed.", batch.BatchId, processor.GetType().Name));
                    }
                    stopwatch.Stop();
                    logger.Info(String.Format("{1}: Batch.{0} processed successfully in {2} ms.",
                                              batch.BatchId,
                                              processor.GetType().Name,
                                              stopwatch.ElapsedMilliseconds));
                }
                catch (PalException exception)
                {
                    string reason = string.Format("{1}: Batch.{0} processing failed. {2}", batch.BatchId, processor.GetType().Name, exception.Message);
                    logger.ErrorException(reason, exception);
                }
            }
            return result;
        }

        /// <summary>
        /// Same per-sample loop shape as Optimize. HandleBufferTime and CalculateSchedule run on
        /// each sample in turn.
        /// </summary>
        private bool CalculateSchedule(Batch batch)
        {
            // Preprare Batch for Pipeling
            bool result = true;
            var samples = batch.Samples.ToArray();
            var sampleProcessors = GetSchedulingProcessors(batch).ToArray();

            // Process Samples
            if (sampleProcessors.Any())
            {
                var sampleProcessor = sampleProcessors.BuildProcessingPipeline();
                foreach (var sample in samples)
                {
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        bool success = sampleProcessor.ProcessSample(sample);
                        if (!success)
                        {
                            result = false;
                            stopwatch.Stop();
                            logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}' processing failed: {3}. ",
                                                      sample.SampleId,
                                                      sample.State,
                                                      sample.Script.MethodHash,
                                                      sample.Context.ErrorLogger.LastErrorReason));
                        }
                        else
                        {
                            stopwatch.Stop();
                            logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}': processed successfully in {3} ms.",
                                                      sample.SampleId,
                                                      sample.State,
                                                      sample.Script.MethodHash,
                                                      stopwatch.ElapsedMilliseconds));
                        }
                    }
                    catch (PalException exception)
                    {
                        HandlePalException(sample, exception);
                    }

                    stopwatch.Stop();
                }
            }

            return result;
        }

        /// <summary>
        /// Same per-sample loop shape as CalculateSchedule, with PrepareForRun as the only
        /// processor.
        /// </summary>
        private bool PrepareForRun(Batch batch)
        {
            // Preprare Batch for Pipeling
            bool result = true;
            var samples = batch.Samples.ToArray();
            var sampleProcessors = GetPrepareRunProcessors(batch).ToArray();

            // Process Samples
            if (sampleProcessors.Any())
            {
                var sampleProcessor = sampleProcessors.BuildProcessingPipeline();
                foreach (var sample in samples)
                {
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        bool success = sampleProcessor.ProcessSample(sample);
                        if (!success)
                        {
                            result = false;
                            stopwatch.Stop();
                            logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}' processing failed: {3}. ",
                                                      sample.SampleId,
                                                      sample.State,
                                                      sample.Script.MethodHash,
                                                      sample.Context.ErrorLogger.LastErrorReason));
                        }
                        else
                        {
                            stopwatch.Stop();
                            logger.Info(string.Format("Sample.{0}.{1}.MethodHash='{2}': processed successfully in {3} ms.",
                                                      sample.SampleId,
                                                      sample.State,
                                                      sample.Script.MethodHash,
                                                      stopwatch.ElapsedMilliseconds));
                        }
                    }
                    catch (PalException exception)
                    {
                        HandlePalException(sample, exception);
                    }

                    stopwatch.Stop();
                }
            }

            return result;
        }


        /// <summary>
        /// Runs one finished sample through the post-run processors. It is called from
        /// OnJobFinished, on whatever thread the executor raises JobFinished.
        /// </summary>
        private bool ProcessAfterRun(ISample sample)
        {
            var sampleProcessors = GetPostProcessors();
            var processor = sampleProcessors.BuildProcessingPipeline();
            return processor.ProcessSample(sample);
        }
        #endregion Sample Processing


        /// <summary>
        /// Returns a new empty JobList when there is no current batch, no job list, or no action
        /// blocks in it. Otherwise it returns the current batch's own job list.
        /// </summary>
        internal JobList ReadSchedule()
        {
            if (currentBatch == null || currentBatch.Jobs == null || (!currentBatch.Jobs.ActionBlocks.Any()))
            {
                return new JobList();
            }

            return currentBatch.Jobs;
        }


        private void NotifyScheduleUpdated()
        {
            schedulerController.NotifyScheduleUpdated(EventArgs.Empty);
        }

        #region IBatchList Implementation

        public void AddBatch(Batch batch)
        {
            batchQueue.Enqueue(batch);
        }

        /// <summary>
        /// Shutdown uses this to place the terminate batch ahead of all pending work.
        /// </summary>
        public void AddPriorityBatch(Batch batch)
        {
            batchQueue.EnqueueTopPriority(batch);
        }

        /// <summary>
        /// While the current batch is not done, the worker holds off (sleeps 500 ms and returns
        /// false) in these cases: the queue seems empty, or either the current or the next batch is
        /// Scheduled and the current one is not CalculateSchedule. For example, a running
        /// NonScheduled batch followed by a NonScheduled one lets the next batch be dequeued, so
        /// the two run in parallel. A running Scheduled batch holds back any next batch.
        /// </summary>
        public bool GetNextBatch(out Batch batch)
        {
            batch = null;

            bool waitForPendingBatches = false;

            // Pending batches are provided for batches executed in parallel. They have to be provided so early so that the executors can raise them and remove them AND that the Executors don#t perform busy waiting.
            if (currentBatch != null && !currentBatch.IsDone)
            {
                Batch nextBatch;
                if (batchQueue.TryPeek(out nextBatch))
                {
                    if (currentBatch.ExecutionMode != ExecutionMode.CalculateSchedule)
                    {
                        if (currentBatch.ExecutionMode == ExecutionMode.Scheduled || nextBatch.ExecutionMode == ExecutionMode.Scheduled)
                        {
                            waitForPendingBatches = true;
                        }
                    }
                }

                // When no next batch is seen, the worker also waits instead of blocking on the
                // queue.
                if (nextBatch == null)
                {
                    waitForPendingBatches = true;
                }
            }

            // If still Pending batches, wait for them.
            if (waitForPendingBatches)
            {
                Thread.Sleep(500);
                return false; 
            }

            // Otherwise return next batch.
            batchQueue.WaitAndDequeue(1500, out batch);
            return batch != null;
        }

        #endregion
        #region IBatchProcessor Members

        /// <summary>
        /// Only a schedule executor has a schedule to delete. Other executors are ignored.
        /// </summary>
        public void DeleteSchedule()
        {
            if (currentBatch != null && currentBatch.Executor is ScheduleExecutor)
            {
                ((ScheduleExecutor) currentBatch.Executor).DeleteSchedule();
            }
        }

        /// <summary>
        /// Returns SampleExecutionStatus.Empty unless an executor is present and reports that it is
        /// running.
        /// </summary>
        public SampleExecutionStatus GetExecutionStatus(string clientId)
        {
            if (currentBatch != null && currentBatch.Executor != null && currentBatch.Executor.IsRunning)
            {
                return currentBatch.Executor.GetExecutionStatus(clientId);
            }
            return SampleExecutionStatus.Empty;
        }

        /// <summary>
        /// Unlike GetExecutionStatus, this asks the executor even when it is not running. It
        /// returns null when there is no executor.
        /// </summary>
        public SequenceStatus GetSequenceStatus(string clientId)
        {
            if (currentBatch != null && currentBatch.Executor != null)
            {
                return currentBatch.Executor.GetSequenceStatus(clientId);
            }
            return null;
        }

        /// <summary>
        /// A sample ID is accepted when the local sample list finds it unique and it is not already
        /// taken in the current batch or the queue.
        /// </summary>
        public bool CheckSampleId(ISample sample)
        {
            return localSampleList.IsSampleUnique(sample) && !ExistsSampleId(sample.Context.ClientId, sample.SampleId);
        }

        private bool ExistsSampleId(string clientId, string sampleId)
        {
            Func<ISample, bool> equalSample =
                sample => (sample.Context.ClientId == clientId) && (sample.SampleId == sampleId);
            // The current batch may already hold the sample being checked, so one match there is
            // allowed and only two or more count as a duplicate. For example, a single sample with
            // client c and ID 7 counts 1 and passes. In the queue, any match counts.
            return (currentBatch.Samples.Count(equalSample) > 1) || (batchQueue.Any(equalSample));
        }

        #endregion

        private void ClearCache()
        {
            MachineAccess.ClearCache();
        }


        /// <summary>
        /// Checks shutdownRequested, then copies the delegate into a local, so handlers removed
        /// between the null check and the call do not cause a null invocation.
        /// </summary>
        private void NotifyBatchRunning(Batch batch)
        {
            if (!shutdownRequested)
            {
                var handlers = BatchExecuting;
                if (handlers != null)
                {
                    handlers(this, new BatchEventArgs(batch));
                }
            }
        }

        /// <summary>
        /// Uses the same local copy of the delegate, but is raised even after a shutdown has been
        /// requested.
        /// </summary>
        private void NotifyBatchFinished(Batch batch)
        {
            var handlers = BatchFinished;
            if (handlers != null)
            {
                handlers(this, new BatchEventArgs(batch));
            }
        }
    }
}
