using System;

namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// An activity failed while it ran.
    /// </summary>
    public class PalActivityRuntimeError : PalException
    {
        /// <summary>
        /// Creates the error; ErrorCodeId is the numeric value of the code.
        /// </summary>
        public PalActivityRuntimeError(string message, PalError code, Exception innerException, string messageKey)
            : base(message, (int)code, innerException)
        {
        }
    }
}
