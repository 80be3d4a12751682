namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// A resource is not available.
    /// </summary>
    public class PalResourceNotAvailableException : PalException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalResourceNotAvailableException(string message)
            : base(message)
        {
        }
    }
}
