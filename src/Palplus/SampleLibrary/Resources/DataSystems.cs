using System;
using System.Collections.Generic;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// The data systems of the clients, one per client id.
    /// </summary>
    public class DataSystems
    {
        private readonly object syncObject = new object();
        private readonly Dictionary<string, DataSystem> dataSystems = new Dictionary<string, DataSystem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The data system of the client; created when the client has none yet.
        /// </summary>
        public DataSystem Add(string clientId)
        {
            if (clientId == null)
            {
                throw new ArgumentNullException("clientId");
            }

            lock (this.syncObject)
            {
                DataSystem dataSystem;
                if (!this.dataSystems.TryGetValue(clientId, out dataSystem))
                {
                    dataSystem = new DataSystem(clientId);
                    this.dataSystems.Add(clientId, dataSystem);
                }

                return dataSystem;
            }
        }

        /// <summary>
        /// The data system of the client, or null when the client has none.
        /// </summary>
        public DataSystem SingleOrDefault(string clientId)
        {
            if (clientId == null)
            {
                return null;
            }

            lock (this.syncObject)
            {
                DataSystem dataSystem;
                return this.dataSystems.TryGetValue(clientId, out dataSystem) ? dataSystem : null;
            }
        }
    }
}
