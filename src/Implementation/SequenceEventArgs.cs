using System;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// Used to store sequence id that was fired in Stateflow.
    /// </summary>
    public class SequenceEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs instance.
        /// </summary>
        /// <param name="sequenceId">Sequence id option</param>
        public SequenceEventArgs(int sequenceId)
        {
            // Fixed at construction; the setter is private.
            SequenceId = sequenceId;
        }

        /// <summary>
        /// Gets the sequence id
        /// </summary>
        public int SequenceId { get; private set; }
    }
}
