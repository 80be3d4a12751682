namespace Telbezo.Palplus.Scheduler
{
    #region using

    using System;
    using System.Globalization;
    using System.Runtime.Serialization;

    using Telbezo.Palplus.SampleLibrary;

    #endregion using

    /// <summary>
    /// Provides arguments for the SampleStateChanged event.
    /// </summary>
    [DataContract, Serializable()]
    public class SampleStateChangedEventArgs : EventArgs
    {
        #region Attributes

        private string clientId;
        private string sampleId;
        private SampleState newState;
        private string invalidReason;
        private DateTime timestamp;

        #endregion Attributes

        #region Constructors

        /// <summary>
        /// Constructs a new instance of SampleStateChangedEventArgs.
        /// </summary>
        public SampleStateChangedEventArgs()
        {
        }

        /// <summary>
        /// Constructs a new instance of SampleStateChangedEventArgs.
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="sampleId"></param>
        /// <param name="newState"></param>
        /// <param name="invalidReason"></param>
        public SampleStateChangedEventArgs(string clientId, string sampleId, SampleState newState, string invalidReason, DateTime timestamp)
        {
            // No validation is done here, so ids and reason may be null.
            this.clientId = clientId;
            this.sampleId = sampleId;
            this.newState = newState;
            this.invalidReason = invalidReason;
            this.timestamp = timestamp;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the new State of a sample.
        /// </summary>
        [DataMember]
        public SampleState NewState
        {
            get { return this.newState; }
            set { newState = value; }
        }

        /// <summary>
        /// Gets or sets the id of the sample which state's has changed.
        /// </summary>
        [DataMember]
        public string SampleId
        {
            get { return this.sampleId; }
            set { sampleId = value; }
        }

        /// <summary>
        /// Gets or sets the id of the client which triggered the sample state change. 
        /// </summary>
        [DataMember]
        public string ClientId
        {
            get { return this.clientId; }
            set { clientId = value; }
        }

        [DataMember]
        public string InvalidReason
        {
            get
            {
                // The reason is exposed only for the Invalid state. For any other state the getter
                // returns an empty string even when a reason was set, and that empty string is
                // what gets serialized. Changing NewState to Invalid later reveals a reason stored
                // earlier.
                if (newState == SampleState.Invalid)
                {
                    return this.invalidReason;
                }

                return String.Empty;
            }

            set { invalidReason = value; }
        }

        [DataMember]
        public DateTime Timestamp 
        {
            get { return this.timestamp; }
            set { this.timestamp = value; }
        }

        #endregion Properties

        #region Methods

        public override string ToString()
        {

            // InvalidReason is not part of this text. The timestamp is formatted with the
            // invariant culture.
            return String.Format( CultureInfo.InvariantCulture,
                "{0}: CDS ID:{1}, Sample ID:{2}, New State:{3}",
                this.Timestamp,
                this.ClientId,
                this.SampleId,
                this.NewState);
        }
        #endregion Methods
    }
}
