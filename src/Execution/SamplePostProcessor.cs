using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.Scheduler.Execution
{
    /// <summary>
    /// A post-processor processes its samples after the batch has been run.
    /// When it gets called an abort request will be immediately processed. (To make sure that
    /// any prepared post-processing is being run.)
    /// </summary>
    abstract class SamplePostProcessor : SampleProcessor
    {
        /// <summary>
        /// Never reports an abort, so post-processing and the rest of the chain still run after an
        /// abort request.
        /// </summary>
        protected override bool CheckAbortRequested(ISample sample)
        {
            return false;
        }
    }
}
