using System;

namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// An activity was aborted by the user.
    /// </summary>
    public class PalUserAbortActivityException : PalAbortActivityException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalUserAbortActivityException(string message)
            : base(message)
        {
        }

        /// <summary>Creates the exception with a message and the exception that caused it.</summary>
        public PalUserAbortActivityException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
