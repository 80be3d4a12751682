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
        /// Chains the processors in order and returns the first.
        /// </summary>
        public static ISampleProcessor BuildProcessingPipeline(this IEnumerable<ISampleProcessor> processors)
        {
            var list = processors.ToList();
            var first = list.First();
            foreach (var processor in list.Skip(1))
            {
                first.AppendProcessor(processor);
            }
            return first;
        }
    }
}
