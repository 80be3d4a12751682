using System;
using System.Collections.Generic;
using System.Linq;

using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// Machine objects by object id; safe to use from several threads.
    /// </summary>
    public class MachineObjectDataCache
    {
        private readonly object syncObject = new object();
        private readonly Dictionary<Guid, IMachineObjectData> cache = new Dictionary<Guid, IMachineObjectData>();

        /// <summary>
        /// Adds the machine object; an entry already there for the id is kept.
        /// </summary>
        public void Add(Guid objectId, IMachineObjectData machineObject)
        {
            if (machineObject == null)
            {
                throw new ArgumentNullException("machineObject");
            }

            lock (this.syncObject)
            {
                if (!this.cache.ContainsKey(objectId))
                {
                    this.cache.Add(objectId, machineObject);
                }
            }
        }

        /// <summary>True when the id is cached.</summary>
        public bool Contains(Guid objectId)
        {
            lock (this.syncObject)
            {
                return this.cache.ContainsKey(objectId);
            }
        }

        /// <summary>The machine object of that id, or null.</summary>
        public IMachineObjectData GetMachineObject(Guid objectId)
        {
            lock (this.syncObject)
            {
                IMachineObjectData machineObject;
                return this.cache.TryGetValue(objectId, out machineObject) ? machineObject : null;
            }
        }

        /// <summary>The cached machine objects of that name; empty when none.</summary>
        public IEnumerable<IMachineObjectData> GetMachineObjects(string name)
        {
            lock (this.syncObject)
            {
                return this.cache.Values.Where(machineObject => machineObject.Name == name).ToList();
            }
        }

        /// <summary>Removes the entry of that id, if there is one.</summary>
        public void Remove(Guid objectId)
        {
            lock (this.syncObject)
            {
                this.cache.Remove(objectId);
            }
        }

        /// <summary>Removes all entries.</summary>
        public void Clear()
        {
            lock (this.syncObject)
            {
                this.cache.Clear();
            }
        }
    }
}
