namespace Telbezo.Palplus.SampleLibrary
{
    using System;

    /// <summary>
    /// A signal of the machine: which signal object fired, and when.
    /// </summary>
    public sealed class SignalEvent
    {
        /// <summary>
        /// Creates a signal event.
        /// </summary>
        public SignalEvent(Guid objectId, DateTime timestamp)
        {
            this.ObjectId = objectId;
            this.Timestamp = timestamp;
        }

        /// <summary>Id of the signal object.</summary>
        public Guid ObjectId { get; private set; }

        /// <summary>Time of the signal.</summary>
        public DateTime Timestamp { get; private set; }
    }
}
