using System;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Notifications of the machine.
    /// </summary>
    public enum Notification
    {
        /// <summary>Stop was pressed on the terminal.</summary>
        Terminal,

        /// <summary>The locking state of the scheduler changed.</summary>
        LockingStateChanged
    }

    /// <summary>
    /// Event data of a notification.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        public NotificationEventArgs(Notification notificationEvent)
        {
            this.NotificationEvent = notificationEvent;
        }

        /// <summary>The notification.</summary>
        public Notification NotificationEvent { get; private set; }
    }
}
