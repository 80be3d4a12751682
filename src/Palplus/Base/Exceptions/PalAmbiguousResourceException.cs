namespace Telbezo.Palplus.Base.Exceptions
{
    /// <summary>
    /// A name denotes more than one resource.
    /// </summary>
    public class PalAmbiguousResourceException : PalException
    {
        /// <summary>Creates the exception with a message.</summary>
        public PalAmbiguousResourceException(string message)
            : base(message)
        {
        }
    }
}
