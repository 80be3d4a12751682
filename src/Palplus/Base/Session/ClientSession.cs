using System;

namespace Telbezo.Palplus.Base.Session
{
    /// <summary>
    /// Where a machine client runs.
    /// </summary>
    public enum ClientLocation
    {
        /// <summary>On the instrument.</summary>
        Local,

        /// <summary>On another computer.</summary>
        Remote
    }

    /// <summary>
    /// State of a client session.
    /// </summary>
    public enum ClientSessionState
    {
        /// <summary>The session was opened.</summary>
        Initialized,

        /// <summary>The session timed out.</summary>
        TimedOut,

        /// <summary>The session was closed.</summary>
        Closed
    }

    /// <summary>
    /// A client session of the machine.
    /// </summary>
    public interface IClient
    {
        /// <summary>Id of the client.</summary>
        Guid ClientId { get; }

        /// <summary>Role of the client; null when it has none.</summary>
        string Role { get; }

        /// <summary>Description of the client.</summary>
        string Description { get; }
    }

    /// <summary>
    /// Event data for a change of a client session.
    /// </summary>
    public class ClientSessionEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        public ClientSessionEventArgs(IClient client, ClientSessionState state)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            this.Client = client;
            this.State = state;
        }

        /// <summary>The client whose session changed.</summary>
        public IClient Client { get; private set; }

        /// <summary>The new state of the session.</summary>
        public ClientSessionState State { get; private set; }
    }
}
