using System.Collections.Generic;
using System.Globalization;
using Telbezo.Palplus.Resources;

namespace Telbezo.Palplus.PalPlusObjects
{
    /// <summary>
    /// Texts of the message keys.
    /// </summary>
    public static class ModelTranslations
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            { MessagesKeys.Cleanup_ResetRobotArm, "Resetting the robot arm after the sample." },
            { MessagesKeys.Cleanup_Reset, "Resetting the robot." },
            { MessagesKeys.CloneMode_WaitForReadySignal, "Waiting for an analyzer to become ready." },
            { MessagesKeys.Scheduler_FakeInjectionFailed, "The fake injection failed." }
        };

        /// <summary>
        /// The text of the key, formatted with the arguments; the key itself when it has no text.
        /// </summary>
        public static string FormatMessage(string key, object[] args)
        {
            string text;
            if (key == null || !texts.TryGetValue(key, out text))
            {
                text = key ?? string.Empty;
            }

            if (args == null || args.Length == 0)
            {
                return text;
            }

            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
