using System.Collections.Generic;
using System.Linq;

using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// A step of the sample or batch processing chain.
    /// </summary>
    internal interface ISampleProcessor
    {
        /// <summary>Processes the sample and the rest of the chain.</summary>
        bool ProcessSample(ISample sample);

        /// <summary>Processes the batch and the rest of the chain.</summary>
        bool ProcessBatch(ISampleBatch batch);

        /// <summary>Appends a processor to the chain.</summary>
        void AppendProcessor(ISampleProcessor processor);
    }

    /// <summary>
    /// Builds chains of processors.
    /// </summary>
    internal static class SampleProcessorExtensions
    {
        /// <summary>
        /// Chains the processors in order and returns the chain, which leaves a sample that has ended alone,
        /// unless it is a chain of post-processors: those run after the sample has ended.
        /// </summary>
        public static ISampleProcessor BuildProcessingPipeline(this IEnumerable<ISampleProcessor> processors)
        {
            var list = processors.ToList();
            var first = list.First();
            foreach (var processor in list.Skip(1))
            {
                first.AppendProcessor(processor);
            }
            return first is SamplePostProcessor ? first : new SettledSampleFilter(first);
        }

        /// <summary>
        /// Heads a chain: a sample that has ended (refused or aborted) before or in the chain fails only
        /// itself, not its batch, and no later stage processes it.
        /// </summary>
        private sealed class SettledSampleFilter : ISampleProcessor
        {
            private readonly ISampleProcessor chain;

            public SettledSampleFilter(ISampleProcessor chain)
            {
                this.chain = chain;
            }

            public bool ProcessSample(ISample sample)
            {
                return sample.State.IsFinal() || this.chain.ProcessSample(sample) || sample.State.IsFinal();
            }

            public bool ProcessBatch(ISampleBatch batch)
            {
                return this.chain.ProcessBatch(batch);
            }

            public void AppendProcessor(ISampleProcessor processor)
            {
                this.chain.AppendProcessor(processor);
            }
        }
    }
}
