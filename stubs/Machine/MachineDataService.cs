// Stand-in for the robot's controller (a device): the workspace tree and the catalogues.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.PalPlusApi;
using NLog;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// Machine data of the stand-in: machine objects, object descriptions, capabilities and activity descriptions.
    /// </summary>
    public sealed class MachineDataService : IMachineDataService
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(MachineDataService).FullName);
        private readonly object syncObject = new object();
        private readonly List<MachineObject> topLevelObjects = new List<MachineObject>();
        private readonly Dictionary<string, MachineObjectDescription> objectDescriptions = new Dictionary<string, MachineObjectDescription>();
        private readonly Dictionary<string, CapabilityDescription> capabilityDescriptions = new Dictionary<string, CapabilityDescription>();
        private readonly Dictionary<string, ActivityDescription> activityDescriptions = new Dictionary<string, ActivityDescription>();

        /// <summary>Raised when a machine object is added or one of its parameters changes.</summary>
        public event EventHandler<MachineObjectEventArgs> MachineObjectChanged;

        /// <summary>Adds an object description with its capabilities (capabilities join the catalogue).</summary>
        public void AddObjectDescription(string name, params string[] capabilities)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (this.syncObject)
            {
                this.objectDescriptions.Add(name, new MachineObjectDescription(name, capabilities));
                foreach (var capability in capabilities.Where(c => !this.capabilityDescriptions.ContainsKey(c)))
                {
                    this.capabilityDescriptions.Add(capability, new CapabilityDescription(capability));
                }
            }
        }

        /// <summary>Adds an activity description to the catalogue.</summary>
        public void AddActivityDescription(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (this.syncObject)
            {
                this.activityDescriptions.Add(name, new ActivityDescription(name));
            }
        }

        /// <summary>Adds a machine object below parent (null: top level) and reports it as added.</summary>
        public MachineObject AddMachineObject(MachineObject parent, string name, string descriptionName)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            MachineObject machineObject;
            lock (this.syncObject)
            {
                MachineObjectDescription description;
                if (descriptionName == null || !this.objectDescriptions.TryGetValue(descriptionName, out description))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unknown description '{0}'.", descriptionName), "descriptionName");
                }

                machineObject = new MachineObject(name, description, parent, this.OnModified);
                if (parent == null)
                {
                    this.topLevelObjects.Add(machineObject);
                }
                else
                {
                    parent.AddChild(machineObject);
                }
            }

            this.RaiseMachineObjectChanged(machineObject, MachineObjectChangeType.Added);
            return machineObject;
        }

        /// <summary>The top-level machine objects.</summary>
        public IList<MachineObject> TopLevelObjects
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.topLevelObjects.ToList();
                }
            }
        }

        /// <summary>Every machine object, depth first.</summary>
        public IList<MachineObject> AllObjects
        {
            get { return Flatten(this.TopLevelObjects).ToList(); }
        }

        /// <summary>The object named by the reference, or null.</summary>
        public IMachineObjectData GetMachineObject(MachineObjectReference reference, ParameterFragment parameterFragment)
        {
            return this.Find(reference);
        }

        /// <summary>Every object with that name.</summary>
        public IEnumerable<IMachineObjectData> GetMachineObjectByName(string name)
        {
            return this.AllObjects.Where(o => o.Name == name).Cast<IMachineObjectData>().ToList();
        }

        /// <summary>The objects matching the reference; top-level ones only unless recurse.</summary>
        public IEnumerable<IMachineObjectData> GetMachineObjects(MachineObjectReference reference, ParameterFragment parameterFragment, bool recurse)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            var candidates = recurse ? this.AllObjects : this.TopLevelObjects;
            return candidates.Where(o => Matches(o, reference)).Cast<IMachineObjectData>().ToList();
        }

        /// <summary>The names from the top level down to the object.</summary>
        public IEnumerable<string> GetMachineObjectPath(MachineObjectReference reference)
        {
            var machineObject = this.Find(reference);
            if (machineObject == null)
            {
                throw new PalResourceNotAvailableException(string.Format(CultureInfo.InvariantCulture, "No machine object '{0}'.", reference));
            }

            var path = new List<string>();
            for (var current = machineObject; current != null; current = current.Parent)
            {
                path.Insert(0, current.Name);
            }

            return path;
        }

        /// <summary>The object description of that name.</summary>
        public IMachineObjectDescriptionData GetMachineObjectDescription(string name)
        {
            lock (this.syncObject)
            {
                MachineObjectDescription description;
                if (name == null || !this.objectDescriptions.TryGetValue(name, out description))
                {
                    throw new PalResourceNotAvailableException(string.Format(CultureInfo.InvariantCulture, "No machine object description '{0}'.", name));
                }

                return description;
            }
        }

        /// <summary>The object description catalogue.</summary>
        public IEnumerable<IMachineObjectDescriptionData> GetMachineObjectDescriptions()
        {
            lock (this.syncObject)
            {
                return this.objectDescriptions.Values.Cast<IMachineObjectDescriptionData>().ToList();
            }
        }

        /// <summary>The activity description of that name.</summary>
        public IActivityDescriptionData GetActivityDescription(string name)
        {
            return this.GetActivityDescription(name, false);
        }

        /// <summary>The activity description of that name.</summary>
        public IActivityDescriptionData GetActivityDescription(string name, bool includeUnavailable)
        {
            lock (this.syncObject)
            {
                ActivityDescription description;
                if (name == null || !this.activityDescriptions.TryGetValue(name, out description))
                {
                    throw new PalInvalidResourceException(string.Format(CultureInfo.InvariantCulture, "Activity '{0}' is not available.", name));
                }

                return description;
            }
        }

        /// <summary>True when the machine knows the activity.</summary>
        public bool HasActivity(string name)
        {
            lock (this.syncObject)
            {
                return name != null && this.activityDescriptions.ContainsKey(name);
            }
        }

        /// <summary>The capability catalogue.</summary>
        public IEnumerable<ICapabilityDescriptionData> GetCapabilityDescriptions()
        {
            lock (this.syncObject)
            {
                return this.capabilityDescriptions.Values.Cast<ICapabilityDescriptionData>().ToList();
            }
        }

        /// <summary>The capability of that name.</summary>
        public ICapabilityDescriptionData GetCapabilityDescription(string name)
        {
            lock (this.syncObject)
            {
                CapabilityDescription description;
                if (name == null || !this.capabilityDescriptions.TryGetValue(name, out description))
                {
                    throw new PalResourceNotAvailableException(string.Format(CultureInfo.InvariantCulture, "No capability '{0}'.", name));
                }

                return description;
            }
        }

        /// <summary>A readable description of the workspace.</summary>
        public ISystemInformation GetSystemInformation()
        {
            int activityCount;
            lock (this.syncObject)
            {
                activityCount = this.activityDescriptions.Count;
            }

            return new SystemInformation(this.TopLevelObjects, activityCount);
        }

        /// <summary>The object named by the reference (by id, capability or description), or null.</summary>
        public MachineObject Find(MachineObjectReference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            return this.AllObjects.FirstOrDefault(o => Matches(o, reference));
        }

        /// <summary>The single object of that name, or null.</summary>
        public MachineObject FindByName(string name)
        {
            return this.AllObjects.FirstOrDefault(o => o.Name == name);
        }

        /// <summary>
        /// Tells every subscriber; a subscriber's failure is logged and does not reach the device.
        /// </summary>
        internal void RaiseMachineObjectChanged(MachineObject machineObject, MachineObjectChangeType changeType)
        {
            var handler = this.MachineObjectChanged;
            if (handler == null)
            {
                return;
            }

            var args = new MachineObjectEventArgs(machineObject, changeType);
            foreach (EventHandler<MachineObjectEventArgs> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(this, args);
                }
                catch (Exception exception)
                {
                    logger.Warn(string.Format(CultureInfo.InvariantCulture, "MachineObjectChanged subscriber failed for '{0}': {1}", machineObject.Name, exception.Message));
                }
            }
        }

        private void OnModified(MachineObject machineObject)
        {
            this.RaiseMachineObjectChanged(machineObject, MachineObjectChangeType.Modified);
        }

        private static bool Matches(MachineObject machineObject, MachineObjectReference reference)
        {
            if (reference.ObjectId != Guid.Empty)
            {
                return machineObject.ObjectId == reference.ObjectId;
            }

            if (!string.IsNullOrEmpty(reference.CapabilityName))
            {
                return machineObject.HasCapability(reference.CapabilityName);
            }

            if (!string.IsNullOrEmpty(reference.DescriptionName))
            {
                return machineObject.DescriptionName == reference.DescriptionName;
            }

            return false;
        }

        private static IEnumerable<MachineObject> Flatten(IEnumerable<MachineObject> machineObjects)
        {
            foreach (var machineObject in machineObjects)
            {
                yield return machineObject;
                foreach (var descendant in Flatten(machineObject.Children))
                {
                    yield return descendant;
                }
            }
        }
    }
}
