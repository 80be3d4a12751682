// Stand-in for the robot's controller (a device): the machine objects, descriptions and catalogue entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.PalPlusObjects;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// A machine object of the stand-in workspace: id, name, description, parent, children and parameters.
    /// </summary>
    public sealed class MachineObject : IMachineObjectData
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private readonly List<MachineObject> children = new List<MachineObject>();
        private readonly object syncObject = new object();
        private readonly Action<MachineObject> changed;

        internal MachineObject(string name, MachineObjectDescription description, MachineObject parent, Action<MachineObject> changed)
        {
            this.ObjectId = Guid.NewGuid();
            this.Name = name;
            this.Description = description;
            this.Parent = parent;
            this.changed = changed;
        }

        /// <summary>The object id.</summary>
        public Guid ObjectId { get; private set; }

        /// <summary>The object name.</summary>
        public string Name { get; private set; }

        /// <summary>The name of the object's description.</summary>
        public string DescriptionName
        {
            get { return this.Description.Name; }
        }

        /// <summary>The object's description.</summary>
        public MachineObjectDescription Description { get; private set; }

        /// <summary>The parent object, null at the top level.</summary>
        public MachineObject Parent { get; private set; }

        /// <summary>The child objects.</summary>
        public IList<MachineObject> Children
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.children.ToList();
                }
            }
        }

        /// <summary>True when the object's description has the capability.</summary>
        public bool HasCapability(string capabilityName)
        {
            return this.Description.HasCapability(capabilityName);
        }

        /// <summary>A reference to this object by id.</summary>
        public MachineObjectReference GetReference()
        {
            return MachineObjectReference.FromId(this.ObjectId);
        }

        /// <summary>The parameter's value, or null when it is not set.</summary>
        public object GetValue(string name)
        {
            lock (this.syncObject)
            {
                object value;
                return this.parameters.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>Sets a parameter and reports the object as modified.</summary>
        public void SetValue(string name, object value)
        {
            this.SetValueSilently(name, value);
            if (this.changed != null)
            {
                this.changed(this);
            }
        }

        internal void SetValueSilently(string name, object value)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (this.syncObject)
            {
                this.parameters[name] = value;
            }
        }

        internal void AddChild(MachineObject child)
        {
            lock (this.syncObject)
            {
                this.children.Add(child);
            }
        }

        /// <summary>The object's name.</summary>
        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// A machine object description with its capabilities.
    /// </summary>
    public sealed class MachineObjectDescription : IMachineObjectDescriptionData
    {
        private readonly List<string> capabilities;

        internal MachineObjectDescription(string name, IEnumerable<string> capabilities)
        {
            this.Name = name;
            this.capabilities = capabilities.ToList();
        }

        /// <summary>The description name.</summary>
        public string Name { get; private set; }

        /// <summary>True when the description has the capability.</summary>
        public bool HasCapability(string capabilityName)
        {
            return this.capabilities.Contains(capabilityName);
        }
    }

    /// <summary>
    /// A capability of the catalogue.
    /// </summary>
    public sealed class CapabilityDescription : ICapabilityDescriptionData
    {
        internal CapabilityDescription(string name)
        {
            this.Name = name;
        }

        /// <summary>The capability name.</summary>
        public string Name { get; private set; }
    }

    /// <summary>
    /// An activity the stand-in machine knows; Create gives a new activity of that name.
    /// </summary>
    public sealed class ActivityDescription : IActivityDescriptionData
    {
        internal ActivityDescription(string name)
        {
            this.Name = name;
        }

        /// <summary>The activity name.</summary>
        public string Name { get; private set; }

        /// <summary>A new activity of this name with no parameters set.</summary>
        public IActivityData Create()
        {
            return new ActivityData(this.Name);
        }
    }

    /// <summary>
    /// The result of an executed activity.
    /// </summary>
    public sealed class ActivityResult : IActivityResultData
    {
        internal ActivityResult(string activityName)
        {
            this.ActivityName = activityName;
        }

        /// <summary>The activity name.</summary>
        public string ActivityName { get; private set; }
    }

    /// <summary>
    /// System information of the stand-in machine.
    /// </summary>
    public sealed class SystemInformation : ISystemInformation
    {
        internal SystemInformation(IEnumerable<MachineObject> topLevelObjects, int activityCount)
        {
            var text = new StringBuilder();
            text.AppendLine("Stand-in machine (no device)");
            foreach (var machineObject in topLevelObjects)
            {
                Append(text, machineObject, 1);
            }

            text.Append(string.Format(CultureInfo.InvariantCulture, "Activities: {0}", activityCount));
            this.Text = text.ToString();
        }

        /// <summary>The readable text.</summary>
        public string Text { get; private set; }

        /// <summary>The readable text.</summary>
        public override string ToString()
        {
            return this.Text;
        }

        private static void Append(StringBuilder text, MachineObject machineObject, int depth)
        {
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}{1} ({2})", new string(' ', 2 * depth), machineObject.Name, machineObject.DescriptionName));
            foreach (var child in machineObject.Children)
            {
                Append(text, child, depth + 1);
            }
        }
    }
}
