// Stand-in for the robot's controller (a device): notifications, status messages and data-logging subscriptions.
using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// Records notifications, hands out subscription ids, and raises notifications on request.
    /// </summary>
    public sealed class MachineStatusService : IMachineStatusService
    {
        private readonly object syncObject = new object();
        private readonly List<Notification> notifications = new List<Notification>();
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

        /// <summary>Records the notification.</summary>
        public void Notify(Notification notification)
        {
            lock (this.syncObject)
            {
                this.notifications.Add(notification);
            }
        }

        /// <summary>Accepts the status message (the stand-in has no display).</summary>
        public void EmitStatusMessage(int level, StatusMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
        }

        /// <summary>Returns a new subscription id.</summary>
        public int AddDataLoggingSubscription(Guid clientId, StatusSubscriptionData subscription)
        {
            lock (this.syncObject)
            {
                return ++this.lastSubscriptionId;
            }
        }

        /// <summary>Ends the subscription (the stand-in logs no data).</summary>
        public void RemoveDataLoggingSubscription(int subscriptionId)
        {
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
