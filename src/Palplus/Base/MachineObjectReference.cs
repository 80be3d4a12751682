using System;
using System.Globalization;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// Names one machine object by id or by name, or a class of machine objects by capability or
    /// by description.
    /// </summary>
    public class MachineObjectReference
    {
        private MachineObjectReference(Guid objectId, string objectName, string capabilityName, string descriptionName)
        {
            this.ObjectId = objectId;
            this.ObjectName = objectName;
            this.CapabilityName = capabilityName;
            this.DescriptionName = descriptionName;
        }

        /// <summary>Id of the object; Guid.Empty when the reference is not by id.</summary>
        public Guid ObjectId { get; private set; }

        /// <summary>Name of the object; null when the reference is not by name.</summary>
        public string ObjectName { get; private set; }

        /// <summary>Name of the capability; null when the reference is not by capability.</summary>
        public string CapabilityName { get; private set; }

        /// <summary>Name of the description; null when the reference is not by description.</summary>
        public string DescriptionName { get; private set; }

        /// <summary>A reference to the object with that id.</summary>
        public static MachineObjectReference FromId(Guid objectId)
        {
            return new MachineObjectReference(objectId, null, null, null);
        }

        /// <summary>A reference to the objects with that capability.</summary>
        public static MachineObjectReference FromCapability(string capabilityName)
        {
            if (string.IsNullOrEmpty(capabilityName))
            {
                throw new ArgumentNullException("capabilityName");
            }

            return new MachineObjectReference(Guid.Empty, null, capabilityName, null);
        }

        /// <summary>A reference to the objects of that description.</summary>
        public static MachineObjectReference FromDescription(string descriptionName)
        {
            if (string.IsNullOrEmpty(descriptionName))
            {
                throw new ArgumentNullException("descriptionName");
            }

            return new MachineObjectReference(Guid.Empty, null, null, descriptionName);
        }

        /// <summary>
        /// The object name, capability or description name, or else the id.
        /// </summary>
        public override string ToString()
        {
            return this.ObjectName ?? this.CapabilityName ?? this.DescriptionName
                ?? this.ObjectId.ToString("D", CultureInfo.InvariantCulture);
        }
    }
}
