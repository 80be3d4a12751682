using System;
using System.Globalization;
using NLog;

using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A target where samples wait while others run (a machine object with the IOverlappingTarget capability).
    /// </summary>
    public interface IOverlappingResource
    {
    }

    /// <summary>
    /// An overlapping target that follows its machine object.
    /// </summary>
    public class OverlappingResource : Resource, IOverlappingResource, IMachineObjectObserver
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(OverlappingResource).FullName);

        private readonly object syncObject = new object();
        private IMachineObjectData machineObject;

        /// <summary>
        /// Creates the resource for the machine object.
        /// </summary>
        public OverlappingResource(IMachineObjectData machineObject)
            : base(GetName(machineObject), ResourceType.Main, GetPositionCount(machineObject))
        {
            this.machineObject = machineObject;
            this.ObjectId = machineObject.ObjectId;
        }

        /// <summary>Id of the machine object.</summary>
        public Guid ObjectId { get; private set; }

        /// <summary>Current name of the machine object.</summary>
        public string Name
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.machineObject.Name;
                }
            }
        }

        /// <summary>
        /// Takes the new data when the change concerns this resource's machine object.
        /// </summary>
        public void Update(IMachineObjectData modifiedMachineObject, MachineObjectChangeType changedType)
        {
            if (modifiedMachineObject == null || modifiedMachineObject.ObjectId != this.ObjectId)
            {
                return;
            }

            if (changedType == MachineObjectChangeType.Removed)
            {
                logger.Info(string.Format(CultureInfo.InvariantCulture, "Overlapping target '{0}' was removed from the machine.", this.Name));
                return;
            }

            lock (this.syncObject)
            {
                this.machineObject = modifiedMachineObject;
            }
        }

        private static string GetName(IMachineObjectData machineObject)
        {
            if (machineObject == null)
            {
                throw new ArgumentNullException("machineObject");
            }

            return machineObject.Name;
        }

        private static int GetPositionCount(IMachineObjectData machineObject)
        {
            var positionCount = machineObject.GetValue("PositionCount");
            return positionCount is int ? (int)positionCount : 1;
        }
    }
}
