namespace Telbezo.Palplus.SampleLibrary.Implementation.ErrorReactionStrategies
{
    /// <summary>
    /// A sample in error aborts all samples.
    /// </summary>
    public class AbortAllSamplesStrategy : ErrorReactionMode
    {
        /// <summary>True for a sample in Error or Crashed.</summary>
        public override bool HaveToAbortAllSamples(ISample sample)
        {
            return EndedInError(sample);
        }

        /// <summary>Always false.</summary>
        public override bool HaveToStopMySamples(ISample sample)
        {
            return false;
        }
    }

    /// <summary>
    /// A sample in error stops the samples of its client.
    /// </summary>
    public class StopMySamplesStrategy : ErrorReactionMode
    {
        /// <summary>Always false.</summary>
        public override bool HaveToAbortAllSamples(ISample sample)
        {
            return false;
        }

        /// <summary>True for a sample in Error or Crashed.</summary>
        public override bool HaveToStopMySamples(ISample sample)
        {
            return EndedInError(sample);
        }
    }

    /// <summary>
    /// A sample in error does not touch the others.
    /// </summary>
    public class ContinueStrategy : ErrorReactionMode
    {
        /// <summary>Always false.</summary>
        public override bool HaveToAbortAllSamples(ISample sample)
        {
            return false;
        }

        /// <summary>Always false.</summary>
        public override bool HaveToStopMySamples(ISample sample)
        {
            return false;
        }
    }
}
