using Telbezo.Palplus.PalPlusApi;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// Class for access to CapabilityDescription on the machine
    /// </summary>
    public class CapabilityDescriptionDataCache
    {
        /// <summary>
        /// Adds the specified capability description if a description with the same name does not already exist.
        /// </summary>
        /// <param name="capabilityName">The capability name.</param>
        /// <param name="capabilityDescription">The capability description to be added.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="capabilityDescription"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.InvalidOperationException">If a different capability with the same name already exists.</exception>
        public void Add(string capabilityName, ICapabilityDescriptionData capabilityDescription)
        {
            if (capabilityDescription == null)
            {
                throw new ArgumentNullException("capabilityDescription");
            }

            // Adding the same instance again does nothing. A different instance under an existing
            // name throws, even with equal data, because != on an interface type compares
            // references.
            if (!Contains(capabilityName))
            {
                cache.Add(capabilityName, capabilityDescription);
            }
            else if (capabilityDescription != cache[capabilityName])
            {
                // caution: same name but different data! --> could happen if definitions change on the machine
                throw new InvalidOperationException("Capability with the same name already exists.");
            }
        }

        public void AddRange(IEnumerable<ICapabilityDescriptionData> capabilityDescriptions)
        {
            if (capabilityDescriptions == null)
            {
                throw new ArgumentNullException("capabilityDescriptions");
            }

            foreach (var description in capabilityDescriptions)
            {
                // Entries are keyed by each description's own Name. If one of them clashes, the
                // loop stops there and the descriptions added before it stay in the cache.
                Add(description.Name, description);
            }
        }

        public bool Contains(string capabilityName)
        {
            return cache.ContainsKey(capabilityName);
        }

        public ICapabilityDescriptionData GetCapabilityDescription(string capabilityName)
        {
            // Unknown names give null rather than an exception. A null name throws
            // ArgumentNullException from the dictionary.
            if (!Contains(capabilityName)) { return null; }
            return cache[capabilityName];
        }

        public IEnumerable<ICapabilityDescriptionData> GetCapabilityDescriptions()
        {
            // Returns a copy, so callers can enumerate it while the cache is added to or cleared.
            return cache.Values.ToList();
        }

        public void Clear()
        {
            // IsComplete keeps its value; callers must reset it themselves.
            cache.Clear();
        }

        /// <summary>
        /// Indicates whether the cache is the complete catalogue of capability descriptions.
        /// </summary>
        public bool IsComplete { get; set; }

        private readonly IDictionary<string, ICapabilityDescriptionData> cache = new Dictionary<string, ICapabilityDescriptionData>();
    }
}
