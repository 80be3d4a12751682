using System;
using System.Globalization;
using NLog;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// Writes the time operations took to the trace log.
    /// </summary>
    public static class PerformanceLogger
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(PerformanceLogger).FullName);

        /// <summary>
        /// Writes a trace line with the operation, its details and the time it took.
        /// </summary>
        public static void LogTimeSpan(string operation, string details, TimeSpan elapsed)
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace(string.Format(CultureInfo.InvariantCulture, "{0} ({1}) took {2:F1} ms",
                    operation, details, elapsed.TotalMilliseconds));
            }
        }
    }
}
