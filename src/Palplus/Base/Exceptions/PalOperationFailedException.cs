using System;

namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// The operation failed.
    /// </summary>
    public class PalOperationFailedException : PalException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalOperationFailedException(string message)
            : base(message)
        {
        }

        /// <summary>Creates the exception with a message and the exception that caused it.</summary>
        public PalOperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
