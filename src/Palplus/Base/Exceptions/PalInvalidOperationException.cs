using System;

namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// The operation is not valid in the current state.
    /// </summary>
    public class PalInvalidOperationException : PalException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalInvalidOperationException(string message)
            : base(message)
        {
        }

        /// <summary>Creates the exception with a message and the exception that caused it.</summary>
        public PalInvalidOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
