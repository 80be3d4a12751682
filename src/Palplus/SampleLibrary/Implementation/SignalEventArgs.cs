namespace Telbezo.Palplus.SampleLibrary.Implementation
{
    using System;

    /// <summary>
    /// Carries one signal event.
    /// </summary>
    public class SignalEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        public SignalEventArgs(SignalEvent signalEvent)
        {
            if (signalEvent == null)
            {
                throw new ArgumentNullException("signalEvent");
            }
            this.SignalEvent = signalEvent;
        }

        /// <summary>The signal.</summary>
        public SignalEvent SignalEvent { get; private set; }
    }
}
