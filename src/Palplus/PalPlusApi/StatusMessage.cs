using System;
using Telbezo.Palplus.PalPlusObjects;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// A status message for the machine's status display and log.
    /// </summary>
    public class StatusMessage
    {
        /// <summary>
        /// Creates a message of a client.
        /// </summary>
        public StatusMessage(Guid clientId, string messageKey, string text, object[] args)
        {
            if (string.IsNullOrEmpty(messageKey))
            {
                throw new ArgumentNullException("messageKey");
            }

            this.MessageKey = messageKey;
            this.Text = text;
            this.Arguments = args ?? new object[0];
        }

        /// <summary>
        /// Creates a message with no client and no arguments.
        /// </summary>
        public StatusMessage(string messageKey, string text)
            : this(Guid.Empty, messageKey, text, null)
        {
        }

        /// <summary>The message key.</summary>
        public string MessageKey { get; private set; }

        /// <summary>The text given with the message.</summary>
        public string Text { get; private set; }

        /// <summary>The format arguments.</summary>
        public object[] Arguments { get; private set; }

        /// <summary>
        /// The text of the message: the text given, or else the translation of the key.
        /// </summary>
        public string GetLocalizedMessage()
        {
            if (!string.IsNullOrEmpty(this.Text))
            {
                return this.Text;
            }

            return ModelTranslations.FormatMessage(this.MessageKey, this.Arguments);
        }
    }
}
