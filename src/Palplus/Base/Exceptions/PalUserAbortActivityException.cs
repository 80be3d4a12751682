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
    }
}
