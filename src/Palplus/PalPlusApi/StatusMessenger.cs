using System;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Sends status messages to the status service, dropping a message that repeats the previous
    /// one within a short time.
    /// </summary>
    public class StatusMessenger
    {
        private static readonly TimeSpan RepeatInterval = TimeSpan.FromSeconds(30);

        private readonly IMachineStatusService statusService;
        private readonly object syncObject = new object();
        private string lastKey;
        private string lastText;
        private DateTime lastEmitted;

        /// <summary>
        /// Creates a messenger sending to the status service.
        /// </summary>
        public StatusMessenger(IMachineStatusService statusService)
        {
            if (statusService == null)
            {
                throw new ArgumentNullException("statusService");
            }

            this.statusService = statusService;
        }

        /// <summary>
        /// Sends the message, unless it repeats the previous one within 30 seconds.
        /// </summary>
        public void EmitStatusMessage(StatusMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            lock (this.syncObject)
            {
                var now = DateTime.UtcNow;
                if (message.MessageKey == this.lastKey && message.Text == this.lastText && now - this.lastEmitted < RepeatInterval)
                {
                    return;
                }

                this.lastKey = message.MessageKey;
                this.lastText = message.Text;
                this.lastEmitted = now;
            }

            this.statusService.EmitStatusMessage(0, message);
        }
    }
}
