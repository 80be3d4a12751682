namespace Telbezo.Palplus.SampleLibrary.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using NLog;

    using Telbezo.Palplus.PalPlusApi;

    /// <summary>
    /// Listens for the machine's signal objects (description "SignalDescription") and, while started,
    /// raises SignalEventOccured for each signal that fires.
    /// </summary>
    public class SignalEventCollector : ISignalEventPublisher, IMachineObjectObserver
    {
        /// <summary>Description name of signal objects.</summary>
        public const string SignalDescriptionName = "SignalDescription";

        private static readonly Logger logger = LogManager.GetLogger(typeof(SignalEventCollector).FullName);

        private readonly IMachineLayerAccess machineLayerAccess;
        private readonly List<SignalEvent> signals = new List<SignalEvent>();
        private readonly object syncObject = new object();
        private bool registered;
        private volatile bool started;

        /// <summary>
        /// Creates the collector for the scheduler's client.
        /// </summary>
        public SignalEventCollector(Guid schedulerClientId, IMachineLayerAccess machineLayerAccess)
        {
            if (machineLayerAccess == null)
            {
                throw new ArgumentNullException("machineLayerAccess");
            }
            this.SchedulerClientId = schedulerClientId;
            this.machineLayerAccess = machineLayerAccess;
        }

        /// <summary>Raised for each signal while started.</summary>
        public event EventHandler<SignalEventArgs> SignalEventOccured;

        /// <summary>The scheduler's client id.</summary>
        public Guid SchedulerClientId { get; private set; }

        /// <summary>True while started.</summary>
        public bool IsStarted
        {
            get { return this.started; }
        }

        /// <summary>The signals received since the last Clear.</summary>
        public IList<SignalEvent> Signals
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.signals.ToArray();
                }
            }
        }

        /// <summary>
        /// Starts listening (registers with the machine layer the first time).
        /// </summary>
        public void Start()
        {
            lock (this.syncObject)
            {
                if (!this.registered)
                {
                    this.machineLayerAccess.RegisterMachineObjectObserver(this);
                    this.registered = true;
                }
                this.started = true;
            }
        }

        /// <summary>
        /// Stops raising events.
        /// </summary>
        public void Stop()
        {
            this.started = false;
        }

        /// <summary>
        /// Forgets the received signals.
        /// </summary>
        public void Clear()
        {
            lock (this.syncObject)
            {
                this.signals.Clear();
            }
        }

        /// <summary>
        /// Called by the machine layer for changed objects; a modified signal object is a signal.
        /// </summary>
        public void Update(IMachineObjectData modifiedMachineObject, MachineObjectChangeType changedType)
        {
            if (!this.started || modifiedMachineObject == null || changedType != MachineObjectChangeType.Modified
                || !string.Equals(modifiedMachineObject.DescriptionName, SignalDescriptionName, StringComparison.Ordinal))
            {
                return;
            }

            var timestamp = DateTime.Now;
            try
            {
                var value = modifiedMachineObject.GetValue("Timestamp");
                if (value is DateTime)
                {
                    timestamp = (DateTime)value;
                }
            }
            catch (Exception exception)
            {
                logger.WarnException(string.Format(CultureInfo.InvariantCulture, "Signal {0} has no readable Timestamp.", modifiedMachineObject.Name), exception);
            }

            var signalEvent = new SignalEvent(modifiedMachineObject.ObjectId, timestamp);
            lock (this.syncObject)
            {
                this.signals.Add(signalEvent);
            }
            logger.Debug(string.Format(CultureInfo.InvariantCulture, "Signal {0} [{1}] at {2:o}", modifiedMachineObject.Name, signalEvent.ObjectId, timestamp));
            this.Publish(signalEvent);
        }

        /// <summary>
        /// Raises SignalEventOccured for a signal.
        /// </summary>
        public void Publish(SignalEvent signalEvent)
        {
            var handler = this.SignalEventOccured;
            if (handler != null)
            {
                handler(this, new SignalEventArgs(signalEvent));
            }
        }
    }
}
