using System;
using System.Collections.Generic;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.Base.Session;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Machine objects, their descriptions, capabilities and activity descriptions.
    /// </summary>
    public interface IMachineDataService
    {
        /// <summary>Raised when a machine object is added, modified or removed.</summary>
        event EventHandler<MachineObjectEventArgs> MachineObjectChanged;

        /// <summary>The object the reference names, or null.</summary>
        IMachineObjectData GetMachineObject(MachineObjectReference reference, ParameterFragment parameterFragment);

        /// <summary>Every object with that name.</summary>
        IEnumerable<IMachineObjectData> GetMachineObjectByName(string name);

        /// <summary>The objects matching the reference; with recurse their descendants too. Empty when none.</summary>
        IEnumerable<IMachineObjectData> GetMachineObjects(MachineObjectReference reference, ParameterFragment parameterFragment, bool recurse);

        /// <summary>The names of the objects from the root down to the referenced object.</summary>
        IEnumerable<string> GetMachineObjectPath(MachineObjectReference reference);

        /// <summary>The machine object description of that name.</summary>
        IMachineObjectDescriptionData GetMachineObjectDescription(string name);

        /// <summary>All machine object descriptions.</summary>
        IEnumerable<IMachineObjectDescriptionData> GetMachineObjectDescriptions();

        /// <summary>The description of the available activity of that name.</summary>
        IActivityDescriptionData GetActivityDescription(string name);

        /// <summary>The description of the activity of that name, also when it is not available if asked to.</summary>
        IActivityDescriptionData GetActivityDescription(string name, bool includeUnavailable);

        /// <summary>All capability descriptions.</summary>
        IEnumerable<ICapabilityDescriptionData> GetCapabilityDescriptions();

        /// <summary>The capability description of that name.</summary>
        ICapabilityDescriptionData GetCapabilityDescription(string name);

        /// <summary>Information on the system.</summary>
        ISystemInformation GetSystemInformation();
    }

    /// <summary>
    /// Runs activities on the machine.
    /// </summary>
    public interface IMachineExecutionService
    {
        /// <summary>Opens a session in which the client runs activities on the resource.</summary>
        IActivitySession BeginActivitySession(Guid clientId, RobotResources resource, string scopeName);

        /// <summary>Aborts the running activity of the client on the user's request.</summary>
        void AbortActivity(Guid clientId);
    }

    /// <summary>
    /// Execution service members for components of the product.
    /// </summary>
    public interface IMachineExecutionServiceInternal : IMachineExecutionService
    {
        /// <summary>Aborts the running activity of the client because of an error.</summary>
        void AbortActivityOnError(Guid clientId);
    }

    /// <summary>
    /// Notifications, status messages and data logging.
    /// </summary>
    public interface IMachineStatusService
    {
        /// <summary>Raised when the machine sends a notification.</summary>
        event EventHandler<NotificationEventArgs> NotificationReceived;

        /// <summary>Sends a notification to the clients.</summary>
        void Notify(Notification notification);

        /// <summary>Shows or logs a status message.</summary>
        void EmitStatusMessage(int level, StatusMessage message);

        /// <summary>Adds a data logging subscription of the client and returns its id.</summary>
        int AddDataLoggingSubscription(Guid clientId, StatusSubscriptionData subscription);

        /// <summary>Removes the data logging subscription.</summary>
        void RemoveDataLoggingSubscription(int subscriptionId);
    }

    /// <summary>
    /// Resource locks and the machine mode.
    /// </summary>
    public interface IMachineControlService
    {
        /// <summary>True when every requested resource is free or held by the client.</summary>
        bool CanLockResource(Guid clientId, RobotResources resources);

        /// <summary>Locks the resources for the client; true on success.</summary>
        bool LockResource(Guid clientId, RobotResources resources);

        /// <summary>Releases the client's locks of the resources.</summary>
        void UnlockResource(Guid clientId, RobotResources resources);

        /// <summary>Switches the machine into activity execution mode; throws a PalException on failure.</summary>
        void EnterActivityExecutionMode(Guid clientId);
    }

    /// <summary>
    /// Maintenance of the machine.
    /// </summary>
    public interface IMachineMaintenanceService
    {
    }

    /// <summary>
    /// Client sessions and services only available on the instrument.
    /// </summary>
    public interface IMachineLocalService
    {
        /// <summary>Raised when a client session is initialized, times out or is closed.</summary>
        event EventHandler<ClientSessionEventArgs> ClientStateChanged;

        /// <summary>Opens a client session.</summary>
        IClient OpenClientSession(Guid clientId, ClientLocation location, string role, string description);

        /// <summary>The plain bytes of the encrypted data.</summary>
        byte[] DecryptData(EncryptedData data);
    }
}
