using System;
using System.Collections.Generic;

namespace Telbezo.Palplus.Base.Performance
{
    /// <summary>
    /// Process-wide registry of performance data providers.
    /// </summary>
    public sealed class PerformanceDataCollector
    {
        private static readonly PerformanceDataCollector instance = new PerformanceDataCollector();

        private readonly List<IPerformanceDataProvider> providers = new List<IPerformanceDataProvider>();

        private PerformanceDataCollector()
        {
        }

        /// <summary>The collector of the process.</summary>
        public static PerformanceDataCollector Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Registers a provider; a provider already registered is not added again.
        /// </summary>
        public void AddPerformanceProvider(IPerformanceDataProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            lock (this.providers)
            {
                if (!this.providers.Contains(provider))
                {
                    this.providers.Add(provider);
                }
            }
        }

        /// <summary>
        /// Asks every registered provider for its readings of the category.
        /// </summary>
        public PerformanceData CollectPerformanceData(PerformanceCounterCategory category)
        {
            List<IPerformanceDataProvider> snapshot;
            lock (this.providers)
            {
                snapshot = new List<IPerformanceDataProvider>(this.providers);
            }

            var data = new PerformanceData();
            foreach (var provider in snapshot)
            {
                provider.CollectPerformanceData(data, category);
            }

            return data;
        }
    }
}
