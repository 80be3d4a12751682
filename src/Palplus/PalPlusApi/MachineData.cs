using System;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.ParameterFramework;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// A machine object with its parameters.
    /// </summary>
    public interface IMachineObjectData : IParameterContainer
    {
        /// <summary>Id of the object.</summary>
        Guid ObjectId { get; }

        /// <summary>Name of the object.</summary>
        string Name { get; }

        /// <summary>Name of the object's description.</summary>
        string DescriptionName { get; }

        /// <summary>A reference to this object.</summary>
        MachineObjectReference GetReference();
    }

    /// <summary>
    /// Description of a kind of machine object.
    /// </summary>
    public interface IMachineObjectDescriptionData
    {
        /// <summary>Name of the description.</summary>
        string Name { get; }

        /// <summary>True when objects of this description have the capability.</summary>
        bool HasCapability(string capabilityName);
    }

    /// <summary>
    /// Description of a capability.
    /// </summary>
    public interface ICapabilityDescriptionData
    {
        /// <summary>Name of the capability.</summary>
        string Name { get; }
    }

    /// <summary>
    /// Information on the machine system.
    /// </summary>
    public interface ISystemInformation
    {
    }

    /// <summary>
    /// Kind of change of a machine object.
    /// </summary>
    public enum MachineObjectChangeType
    {
        /// <summary>The object was added.</summary>
        Added,

        /// <summary>The object was modified.</summary>
        Modified,

        /// <summary>The object was removed.</summary>
        Removed
    }

    /// <summary>
    /// Event data of a machine object change.
    /// </summary>
    public class MachineObjectEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        public MachineObjectEventArgs(IMachineObjectData modifiedMachineObject, MachineObjectChangeType changedType)
        {
            if (modifiedMachineObject == null)
            {
                throw new ArgumentNullException("modifiedMachineObject");
            }

            this.ModifiedMachineObject = modifiedMachineObject;
            this.ChangedType = changedType;
        }

        /// <summary>The object that changed.</summary>
        public IMachineObjectData ModifiedMachineObject { get; private set; }

        /// <summary>The kind of change.</summary>
        public MachineObjectChangeType ChangedType { get; private set; }
    }

    /// <summary>
    /// Is told about machine object changes.
    /// </summary>
    public interface IMachineObjectObserver
    {
        /// <summary>Called when a machine object changed.</summary>
        void Update(IMachineObjectData modifiedMachineObject, MachineObjectChangeType changedType);
    }

    /// <summary>
    /// Encrypted data, for example a protected script.
    /// </summary>
    public class EncryptedData
    {
        /// <summary>
        /// Creates the data from the encrypted bytes.
        /// </summary>
        public EncryptedData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            this.Data = data;
        }

        /// <summary>The encrypted bytes.</summary>
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// A data logging subscription of a client; passed through to the status service.
    /// </summary>
    public class StatusSubscriptionData
    {
    }
}
