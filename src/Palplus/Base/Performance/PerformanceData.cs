using System;
using System.Collections.Generic;

namespace Telbezo.Palplus.Base.Performance
{
    /// <summary>
    /// Readings collected from performance data providers.
    /// </summary>
    public class PerformanceData
    {
        private readonly List<PerformanceReading> readings = new List<PerformanceReading>();

        /// <summary>
        /// Adds a reading.
        /// </summary>
        public void AddReading(PerformanceReading reading)
        {
            if (reading == null)
            {
                throw new ArgumentNullException("reading");
            }

            this.readings.Add(reading);
        }

        /// <summary>The readings, in the order they were added.</summary>
        public IList<PerformanceReading> Readings
        {
            get { return this.readings.AsReadOnly(); }
        }
    }

    /// <summary>
    /// A component that reports performance readings.
    /// </summary>
    public interface IPerformanceDataProvider
    {
        /// <summary>Adds the provider's readings of the category.</summary>
        void CollectPerformanceData(PerformanceData readings, PerformanceCounterCategory category);
    }
}
