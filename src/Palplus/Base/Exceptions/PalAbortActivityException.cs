namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// An activity was aborted because of an error.
    /// </summary>
    public class PalAbortActivityException : PalException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalAbortActivityException(string message)
            : base(message)
        {
        }
    }
}
