// Stand-in for the robot's controller (a device): client sessions with roles, and a plain reversible decryption.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.Session;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// Keeps the client sessions and raises ClientStateChanged for them.
    /// </summary>
    public sealed class MachineLocalService : IMachineLocalService
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("stand-in machine");
        private readonly object syncObject = new object();
        private readonly Dictionary<Guid, Client> clients = new Dictionary<Guid, Client>();

        /// <summary>Raised when a client session is initialized, times out or is closed.</summary>
        public event EventHandler<ClientSessionEventArgs> ClientStateChanged;

        /// <summary>Opens (or re-opens) a client session and raises Initialized.</summary>
        public IClient OpenClientSession(Guid clientId, ClientLocation location, string role, string description)
        {
            var client = new Client(clientId, role, description);
            lock (this.syncObject)
            {
                this.clients[clientId] = client;
            }

            this.Raise(client, ClientSessionState.Initialized);
            return client;
        }

        /// <summary>Raises TimedOut for the client's session.</summary>
        public void TimeOutClientSession(Guid clientId)
        {
            this.Raise(this.GetClient(clientId), ClientSessionState.TimedOut);
        }

        /// <summary>Raises Initialized again for the client's session, as after a reconnect.</summary>
        public void ReinitializeClientSession(Guid clientId)
        {
            this.Raise(this.GetClient(clientId), ClientSessionState.Initialized);
        }

        /// <summary>Closes the client's session and raises Closed.</summary>
        public void CloseClientSession(Guid clientId)
        {
            var client = this.GetClient(clientId);
            lock (this.syncObject)
            {
                this.clients.Remove(clientId);
            }

            this.Raise(client, ClientSessionState.Closed);
        }

        /// <summary>Decrypts data encrypted with the stand-in's key.</summary>
        public byte[] DecryptData(EncryptedData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            return Transform(data.Data);
        }

        private static byte[] Transform(byte[] input)
        {
            var output = new byte[input.Length];
            for (var i = 0; i < input.Length; i++)
            {
                output[i] = (byte)(input[i] ^ Key[i % Key.Length]);
            }

            return output;
        }

        private Client GetClient(Guid clientId)
        {
            lock (this.syncObject)
            {
                Client client;
                if (!this.clients.TryGetValue(clientId, out client))
                {
                    throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No client session '{0}'.", clientId));
                }

                return client;
            }
        }

        private void Raise(Client client, ClientSessionState state)
        {
            var handler = this.ClientStateChanged;
            if (handler != null)
            {
                handler(this, new ClientSessionEventArgs(client, state));
            }
        }

        /// <summary>
        /// A client session.
        /// </summary>
        private sealed class Client : IClient
        {
            internal Client(Guid clientId, string role, string description)
            {
                this.ClientId = clientId;
                this.Role = role;
                this.Description = description;
            }

            public Guid ClientId { get; private set; }

            public string Role { get; private set; }

            public string Description { get; private set; }
        }
    }
}
