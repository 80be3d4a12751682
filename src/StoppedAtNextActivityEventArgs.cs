namespace Telbezo.Palplus.Scheduler
{
    #region using

    using System;

    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.SampleLibrary;

    #endregion using

    /// <summary>
    /// Provides additional informations for the StoppedAtNextActivity event;
    /// </summary>
    public class StoppedAtNextActivityEventArgs : EventArgs
    {
        #region Attributes

        /// <summary>
        /// Set once in the constructor and never changed; the properties have no setters.
        /// </summary>
        private readonly string clientId;
        private readonly string sampleId;
        private readonly IActivityData nextActivity;
        private readonly ISourceBounds nextActivityBounds;

        #endregion Attributes

        #region Constructors

        /// <summary>
        /// Constructs a new instance of StoppedAtNextActivityEventArgs.
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="sampleId"></param>
        /// <param name="nextActivity"></param>
        /// <param name="nextActivityBounds"></param>
        /// <exception cref="ArgumentException">clientId is null or empty.</exception>
        /// <exception cref="ArgumentException">sampleId is null or empty.</exception>
        /// <exception cref="ArgumentNullException">nextActivity is null.</exception>
        /// <exception cref="ArgumentNullException">nextActivityBounds is null.</exception>
        public StoppedAtNextActivityEventArgs(string clientId, string sampleId, IActivityData nextActivity, ISourceBounds nextActivityBounds)
        {
            // All four arguments are required and empty strings are rejected. A sample with no
            // current activity or bounds therefore cannot produce these args, and
            // SampleListExecutor.CreateStoppedAtNextActivityEventArgs lets the resulting
            // ArgumentNullException propagate.
            if (String.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("is null or empty", "clientId");
            }
            if (String.IsNullOrEmpty(sampleId))
            {
                throw new ArgumentException("is null or empty", "sampleId");
            }
            if (nextActivity == null)
            {
                throw new ArgumentNullException("nextActivity");
            }
            if(nextActivityBounds==null)
            {
                throw new ArgumentNullException("nextActivityBounds");
            }

            this.clientId = clientId;
            this.sampleId = sampleId;
            this.nextActivity = nextActivity;
            this.nextActivityBounds = nextActivityBounds;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the CDS' clientId.
        /// </summary>
        public string ClientId
        {
            get { return this.clientId; }
        }

        /// <summary>
        /// Gets the sampleId.
        /// </summary>
        public string SampleId
        {
            get { return this.sampleId; }
        }

        /// <summary>
        /// Gets the activity about to be next executed.
        /// </summary>
        public IActivityData NextActivity
        {
            get { return this.nextActivity; }
        }

        /// <summary>
        /// Gets the source bounds of the next activity.
        /// </summary>
        public ISourceBounds NextActivityBounds
        {
            get { return nextActivityBounds; }
        }

        #endregion Properties
    }
}
