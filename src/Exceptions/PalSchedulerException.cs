using System;

using Telbezo.Palplus.Base.Exceptions;

namespace Telbezo.Palplus.Scheduler.Exceptions
{
    /// <summary>
    /// A failure of the scheduler.
    /// </summary>
    public class PalSchedulerException : PalException
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public PalSchedulerException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with its cause.
        /// </summary>
        public PalSchedulerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
