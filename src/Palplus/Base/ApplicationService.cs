namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// State of an application service.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>The service is stopped.</summary>
        Stopped,

        /// <summary>The service is running.</summary>
        Running
    }

    /// <summary>
    /// A service the host starts and stops.
    /// </summary>
    public interface IApplicationService
    {
        /// <summary>Name of the service.</summary>
        string Name { get; }

        /// <summary>Current state of the service.</summary>
        ServiceState State { get; }

        /// <summary>Starts the service.</summary>
        void Start();

        /// <summary>Stops the service.</summary>
        void Stop();
    }
}
