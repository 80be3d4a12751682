using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Telbezo.Palplus.SampleLibrary;

using NLog;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// Base class for pre- and post-processors of the samples in a batch.
    /// </summary>
    abstract class SampleProcessor : ISampleProcessor
    {
        private bool disposed;

        /// <summary>
        /// Logging
        /// </summary>
        protected static readonly Logger logger = LogManager.GetLogger(typeof(SampleProcessor).FullName);
        /// <summary>
        /// A wait handle that can be used to halt processing of the batches
        /// until the next sample is about to be processed.
        /// </summary>
        protected AutoResetEvent WaitBeforeProcessingSignal { get; set; }
        /// <summary>
        /// The next processor that shall process the sample or batch
        /// </summary>
        private ISampleProcessor NextProcessor { get; set; }
        /// <summary>
        /// Process the sample.
        /// </summary>
        protected abstract bool DoProcess(ISample sample);
        /// <summary>
        /// Free resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Calling this more than once is allowed. After the first call it does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing && WaitBeforeProcessingSignal != null)
            {
                WaitBeforeProcessingSignal.Close();
            }

            disposed = true;
        }
        /// <summary>
        /// Determine if the sample is to be processed, then process it and chain that procedure f.e.x.
        /// </summary>
        /// <param name="sample">Sample to process.</param>
        /// <returns></returns>
        public bool ProcessSample(ISample sample)
        {
            // Abort is checked before and after this step, so an abort requested during the step
            // stops the chain before the next processor runs.
            if (CheckAbortRequested(sample))
                return false;

            // Blocks the calling thread until the signal is set. An AutoResetEvent releases one
            // wait per Set, so each step needs its own Set.
            WaitBeforeProcessing();

            if (CanProcess(sample))
            {
                var stopwatch = Stopwatch.StartNew();

                // Preconditions are checked only when CanProcess allows the step. They report
                // failure by throwing.
                CheckPreconditions(sample);
                // A false result ends the chain for this sample. The timing trace is skipped.
                if (!DoProcess(sample))
                {
                    return false;
                }

                stopwatch.Stop();
                logger.Trace(string.Format("Sample.{0} {1} took {2} ms", sample.SampleId, GetType().Name, stopwatch.ElapsedMilliseconds));
            }

            if (CheckAbortRequested(sample))
                return false;

            if (NextProcessor != null)
            {
                // The chain is recursive, so the last processor's result becomes the result of the
                // whole chain.
                return NextProcessor.ProcessSample(sample);
            }

            return true;
        }
        /// <summary>
        /// Determine if the sample batch is to be processed, then process it and chain that procedure f.e.x.
        /// </summary>
        /// <param name="batch">Sample batch to process.</param>
        /// <returns></returns>
        public bool ProcessBatch(ISampleBatch batch)
        {
            // An empty batch succeeds without reaching any later processor.
            if (!batch.Samples.Any())
            {
                logger.Info("Empty batch - nothing to do.");
                return true;
            }

            // The batch's abort state is judged by its first sample only.
            if (CheckAbortRequested(batch.Samples.First()))
                return false;

            WaitBeforeProcessing();

            if (CanProcess(batch))
            {
                if (!DoProcess(batch))
                {
                    return false;
                }
            }

            if (CheckAbortRequested(batch.Samples.First()))
                return false;

            if (NextProcessor != null)
            {
                return NextProcessor.ProcessBatch(batch);
            }

            return true;
        }
        /// <summary>
        /// Append the processor to the chain.
        /// </summary>
        /// <param name="processor"></param>
        public void AppendProcessor(ISampleProcessor processor)
        {
            // Walks to the end of the chain, so processors run in the order they were appended.
            if (NextProcessor == null)
            {
                NextProcessor = processor;
            }
            else
            {
                NextProcessor.AppendProcessor(processor);
            }
        }
        /// <summary>
        /// If an external wait event has been set, wait here until the event is released again.
        /// (Used to set a breakpoint if the samples shall break after every execution step).
        /// </summary>
        protected virtual void WaitBeforeProcessing()
        {
            if (WaitBeforeProcessingSignal != null)
            {
                WaitBeforeProcessingSignal.WaitOne();
            }
        }
        /// <summary>
        /// Override this to allow/disallow processing of the sample.
        /// </summary>
        /// <param name="sample"></param>
        /// <returns></returns>
        protected virtual bool CanProcess(ISample sample)
        {
            return true;
        }
        /// <summary>
        /// Override this to allow/disallow processing of the batch.
        /// </summary>
        /// <param name="batch"></param>
        /// <returns></returns>
        protected virtual bool CanProcess(ISampleBatch batch)
        {
            return true;
        }
        /// <summary>
        /// Overide this to control for preconditions that have to be met.
        /// </summary>
        protected virtual void CheckPreconditions(ISample sample)
        {
        }
        /// <summary>
        /// Override this to process the batch.
        /// </summary>
        /// <param name="batch"></param>
        /// <returns></returns>
        protected virtual bool DoProcess(ISampleBatch batch)
        {
            return true;
        }
        /// <summary>
        /// If an abort of the batch has been requested, the sample is aborted as well.
        /// </summary>
        /// <param name="sample"></param>
        /// <returns></returns>
        protected virtual bool CheckAbortRequested(ISample sample)
        {
            // A requested abort is held back while the sample is inside a critical section.
            // Returning true means stop processing.
            if (sample.Context.Environment.AbortRequested && !sample.Context.Environment.CriticalSection)
            {
                sample.Status.Abort();
                SampleProcessor.logger.Trace(string.Format("Sample.{0} aborted.", sample.SampleId));
                return true;
            }
            return false;
        }
    }
}
