using System;
using System.Globalization;
using System.Threading;
using NLog;

using Telbezo.Palplus.SampleLibrary.Visitors;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// The chromatography data system (CDS) of one client and its readiness.
    /// </summary>
    public class DataSystem
    {
        private const int AbortPollMilliseconds = 100;

        private static readonly Logger logger = LogManager.GetLogger(typeof(DataSystem).FullName);

        private readonly object syncObject = new object();
        private bool isReady;

        /// <summary>
        /// Creates the data system of the client.
        /// </summary>
        public DataSystem(string clientId)
        {
            if (clientId == null)
            {
                throw new ArgumentNullException("clientId");
            }

            this.ClientId = clientId;
        }

        /// <summary>Id of the client.</summary>
        public string ClientId { get; private set; }

        /// <summary>Whether the data system is ready for the next sample.</summary>
        public bool IsReady
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.isReady;
                }
            }

            set
            {
                lock (this.syncObject)
                {
                    this.isReady = value;
                    Monitor.PulseAll(this.syncObject);
                }
            }
        }

        /// <summary>
        /// Blocks until the data system is ready or an abort of the environment is requested.
        /// </summary>
        public void WaitUntilIsReady(VisitorEnvironment environment)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            lock (this.syncObject)
            {
                if (!this.isReady)
                {
                    logger.Info(string.Format(CultureInfo.InvariantCulture, "Waiting until the data system of client '{0}' is ready.", this.ClientId));
                }

                while (!this.isReady && !environment.AbortRequested)
                {
                    Monitor.Wait(this.syncObject, AbortPollMilliseconds);
                }
            }
        }
    }
}
