namespace Telbezo.Palplus.SampleLibrary
{
    using Telbezo.Palplus.SampleLibrary.Implementation.ErrorReactionStrategies;

    /// <summary>
    /// What the scheduler does with other samples after a sample's state changed.
    /// </summary>
    public abstract class ErrorReactionMode
    {
        /// <summary>
        /// The strategy for the setting.
        /// </summary>
        public static ErrorReactionMode Create(ErrorReaction reaction)
        {
            switch (reaction)
            {
                case ErrorReaction.StopMySamples:
                    return new StopMySamplesStrategy();
                case ErrorReaction.Continue:
                    return new ContinueStrategy();
                default:
                    return new AbortAllSamplesStrategy();
            }
        }

        /// <summary>True when all samples must be aborted because of this sample.</summary>
        public abstract bool HaveToAbortAllSamples(ISample sample);

        /// <summary>True when the samples of this sample's client must be stopped.</summary>
        public abstract bool HaveToStopMySamples(ISample sample);

        /// <summary>True when the sample ended in Error or Crashed.</summary>
        protected static bool EndedInError(ISample sample)
        {
            return sample != null && (sample.State == SampleState.Error || sample.State == SampleState.Crashed);
        }
    }
}
