using System;

namespace Telbezo.Palplus.Base.Performance
{
    /// <summary>
    /// Categories of performance counters.
    /// </summary>
    public enum PerformanceCounterCategory
    {
        /// <summary>Counters of the scheduler.</summary>
        Scheduler
    }

    /// <summary>
    /// A named performance counter.
    /// </summary>
    public class PerformanceCounter
    {
        /// <summary>
        /// Creates a counter.
        /// </summary>
        public PerformanceCounter(string name, PerformanceCounterCategory category, string description)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            this.Name = name;
        }

        /// <summary>Name of the counter.</summary>
        public string Name { get; private set; }

        /// <summary>
        /// A reading of this counter with the value, taken now.
        /// </summary>
        public PerformanceReading CreateReading(int value)
        {
            return new PerformanceReading(this, value);
        }
    }

    /// <summary>
    /// One value of a performance counter.
    /// </summary>
    public class PerformanceReading
    {
        /// <summary>
        /// Creates a reading.
        /// </summary>
        public PerformanceReading(PerformanceCounter counter, int value)
        {
            if (counter == null)
            {
                throw new ArgumentNullException("counter");
            }

            this.Counter = counter;
            this.Value = value;
        }

        /// <summary>The counter read.</summary>
        public PerformanceCounter Counter { get; private set; }

        /// <summary>The value read.</summary>
        public int Value { get; private set; }
    }
}
