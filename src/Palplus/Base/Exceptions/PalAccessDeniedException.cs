namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// The caller may not do this operation.
    /// </summary>
    public class PalAccessDeniedException : PalException
    {
        /// <summary>Creates the exception.</summary>
        public PalAccessDeniedException()
        {
        }

        /// <summary>Creates the exception with a message.</summary>
        public PalAccessDeniedException(string message)
            : base(message)
        {
        }
    }
}
