namespace Telbezo.Palplus.SampleLibrary.Helper
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using NLog;

    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.SampleLibrary.Implementation;

    /// <summary>
    /// Evaluates a finished sample: analyzer run time and time between its activities.
    /// </summary>
    public class SampleExecutionAnalyzer
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(SampleExecutionAnalyzer).FullName);

        private readonly IMachineLayerAccess machineLayerAccess;
        private readonly SignalEventCollector signalEventCollector;

        /// <summary>
        /// Creates the analyzer.
        /// </summary>
        public SampleExecutionAnalyzer(IMachineLayerAccess machineLayerAccess, SignalEventCollector signalEventCollector)
        {
            this.machineLayerAccess = machineLayerAccess;
            this.signalEventCollector = signalEventCollector;
        }

        /// <summary>
        /// Ready signal time minus injected signal time; zero when one of them is missing.
        /// </summary>
        public TimeSpan GetInjectedToReadyTime(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            var injected = sample.Context.InjectedSignal;
            var ready = sample.Context.ReadySignal;
            if (injected == null || ready == null)
            {
                return TimeSpan.Zero;
            }
            return ready.Timestamp.ToUniversalTime() - injected.Timestamp.ToUniversalTime();
        }

        /// <summary>
        /// Logs the time from the first to the last activity event of the sample (the sample's incubation on the machine).
        /// </summary>
        public void LogIncubationTime(ISample sample, IList<ActivityEventData> activityEvents)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            if (activityEvents == null || activityEvents.Count == 0)
            {
                return;
            }

            var first = activityEvents.Min(e => e.TimeStamp.ToUniversalTime());
            var last = activityEvents.Max(e => e.TimeStamp.ToUniversalTime());
            this.Log(sample, string.Format(CultureInfo.InvariantCulture, "Incubation time (first to last of {0} activity events): {1:0.0} s",
                activityEvents.Count, (last - first).TotalSeconds));
        }

        /// <summary>
        /// Logs the injected-to-ready time when both signals arrived.
        /// </summary>
        public void LogInjectedToReadyTime(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            if (sample.Context.InjectedSignal == null || sample.Context.ReadySignal == null)
            {
                return;
            }
            this.Log(sample, string.Format(CultureInfo.InvariantCulture, "Injected-to-ready time: {0:0.0} s", this.GetInjectedToReadyTime(sample).TotalSeconds));
        }

        private void Log(ISample sample, string message)
        {
            logger.Info(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: {1}", sample.SampleId, message));
            var executionLogger = sample.Context.ExecutionLogger;
            if (executionLogger != null)
            {
                executionLogger.Info(message);
            }
        }
    }
}
