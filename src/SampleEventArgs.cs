namespace Telbezo.Palplus.Scheduler
{
    using System;

    using Telbezo.Palplus.SampleLibrary;

    /// <summary>
    /// Specifies a sample for events.
    /// </summary>
    public class SampleEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs a new instance of SampleEventArgs.
        /// </summary>
        /// <param name="sample"></param>
        public SampleEventArgs(ISample sample)
        {
            // Stored as given, with no null check. The private setter keeps handlers from
            // replacing it.
            this.Sample = sample;
        }

        /// <summary>
        /// Gets the Sample object this instance refers to.
        /// </summary>
        public ISample Sample
        {
            get;
            private set;
        }
    }
}
