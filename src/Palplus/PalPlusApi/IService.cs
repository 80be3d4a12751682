namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// A service handed out to clients; cast it to the service interface needed.
    /// </summary>
    public interface IService
    {
    }
}
