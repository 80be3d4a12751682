using Telbezo.Palplus.PalPlusApi;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// Class for access to MachineObjectDescriptions on the machine
    /// </summary>
    public class MachineObjectDescriptionDataCache
    {
        /// <summary>
        /// Adds the specified machine object description if a description with the same name does not already exist.
        /// </summary>
        /// <param name="descriptionName">The machine object description name.</param>
        /// <param name="machineObjectDescription">The machine object description to be added.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="machineObjectDescription"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.InvalidOperationException">If a different machine object description with the same name already exists.</exception>
        public void Add(string descriptionName, IMachineObjectDescriptionData machineObjectDescription)
        {
            if (machineObjectDescription == null)
            {
                throw new ArgumentNullException("machineObjectDescription");
            }

            // Same rule as the capability cache: the same instance is ignored, and a different
            // instance under the same name throws, even with equal content.
            if (!cache.ContainsKey(descriptionName))
            {
                cache.Add(descriptionName, machineObjectDescription);
            }
            else if (machineObjectDescription != cache[descriptionName])
            {
                // caution: same name but different data! --> could happen if definitions change on the machine
                throw new InvalidOperationException("MachineObjectDescription with the same name already exists.");
            }
        }

        public void AddRange(IEnumerable<IMachineObjectDescriptionData> machineObjectDescriptions)
        {
            if (machineObjectDescriptions == null)
            {
                throw new ArgumentNullException("machineObjectDescriptions");
            }

            foreach (var description in machineObjectDescriptions)
            {
                // Keyed by each description's Name. On a clash, the loop stops there and the
                // earlier items remain added.
                Add(description.Name, description);
            }
        }

        public IMachineObjectDescriptionData GetMachineObjectDescription(string descriptionName)
        {
            // Unknown names give null. A null name throws ArgumentNullException from the
            // dictionary.
            if (!cache.ContainsKey(descriptionName)) { return null; }
            return cache[descriptionName];
        }

        public IEnumerable<IMachineObjectDescriptionData> GetMachineObjectDescriptions()
        {
            // Returns a copy, so it is safe to enumerate while the cache changes.
            return cache.Values.ToList();
        }

        public bool Contains(string descriptionName)
        {
            return cache.ContainsKey(descriptionName);
        }

        public void Clear()
        {
            // IsComplete is left as it was; callers must reset it.
            cache.Clear();
        }

        /// <summary>
        /// Indicates whether the cache is the complete catalogue of machine object descriptions.
        /// </summary>
        public bool IsComplete { get; set; }

        private readonly IDictionary<string, IMachineObjectDescriptionData> cache = new Dictionary<string, IMachineObjectDescriptionData>();
    }
}
