using System;

namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// Base of the exceptions of the product. Carries an error code.
    /// </summary>
    public class PalException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public PalException()
        {
        }

        /// <summary>Creates the exception with a message.</summary>
        public PalException(string message)
            : base(message)
        {
        }

        /// <summary>Creates the exception with a message and the exception that caused it.</summary>
        public PalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>Creates the exception with a message, an error code and the exception that caused it.</summary>
        public PalException(string message, int errorCodeId, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorCodeId = errorCodeId;
        }

        /// <summary>The error code; 0 when none was given.</summary>
        public int ErrorCodeId { get; private set; }
    }
}
