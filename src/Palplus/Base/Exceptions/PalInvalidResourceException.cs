using System;

namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// A resource is unknown or not usable.
    /// </summary>
    public class PalInvalidResourceException : PalException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalInvalidResourceException(string message)
            : base(message)
        {
        }

        /// <summary>Creates the exception with a message and the exception that caused it.</summary>
        public PalInvalidResourceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
