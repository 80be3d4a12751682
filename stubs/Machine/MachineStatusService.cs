// Stand-in for the robot's controller (a device): notifications, status messages and data-logging subscriptions.
using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// Records notifications and status messages, keeps subscriptions, and raises notifications on request.
    /// </summary>
    public sealed class MachineStatusService : IMachineStatusService
    {
        private readonly object syncObject = new object();
        private readonly List<Notification> notifications = new List<Notification>();
        private readonly List<StatusMessage> statusMessages = new List<StatusMessage>();
        private readonly Dictionary<int, StatusSubscriptionData> subscriptions = new Dictionary<int, StatusSubscriptionData>();
        private int lastSubscriptionId;

        /// <summary>Raised when the machine sends a notification.</summary>
        public event EventHandler<NotificationEventArgs> NotificationReceived;

        /// <summary>The notifications sent by clients, in order.</summary>
        public IList<Notification> Notifications
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.notifications.ToList();
                }
            }
        }

        /// <summary>The status messages emitted, in order.</summary>
        public IList<StatusMessage> StatusMessages
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.statusMessages.ToList();
                }
            }
        }

        /// <summary>The ids of the subscriptions that are active.</summary>
        public IList<int> SubscriptionIds
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.subscriptions.Keys.ToList();
                }
            }
        }

        /// <summary>Records the notification.</summary>
        public void Notify(Notification notification)
        {
            lock (this.syncObject)
            {
                this.notifications.Add(notification);
            }
        }

        /// <summary>Records the status message.</summary>
        public void EmitStatusMessage(int level, StatusMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            lock (this.syncObject)
            {
                this.statusMessages.Add(message);
            }
        }

        /// <summary>Adds the subscription and returns its id.</summary>
        public int AddDataLoggingSubscription(Guid clientId, StatusSubscriptionData subscription)
        {
            lock (this.syncObject)
            {
                this.lastSubscriptionId++;
                this.subscriptions.Add(this.lastSubscriptionId, subscription);
                return this.lastSubscriptionId;
            }
        }

        /// <summary>Removes the subscription.</summary>
        public void RemoveDataLoggingSubscription(int subscriptionId)
        {
            lock (this.syncObject)
            {
                this.subscriptions.Remove(subscriptionId);
            }
        }

        /// <summary>Raises NotificationReceived, as the terminal does.</summary>
        public void RaiseNotification(Notification notification)
        {
            var handler = this.NotificationReceived;
            if (handler != null)
            {
                handler(this, new NotificationEventArgs(notification));
            }
        }
    }
}
