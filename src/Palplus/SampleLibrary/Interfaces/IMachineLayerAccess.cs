using System;
using System.Collections.Generic;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.PalPlusObjects;
using Telbezo.Palplus.Scheduler;

namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// Access to the machine layer: machine objects, descriptions, activities, status messages.
    /// </summary>
    public interface IMachineLayerAccess
    {
        /// <summary>Cache of machine objects.</summary>
        MachineObjectDataCache MachineObjectCache { get; }

        /// <summary>Cache of capability descriptions.</summary>
        CapabilityDescriptionDataCache CapabilityDescriptionCache { get; }

        /// <summary>Cache of machine object descriptions.</summary>
        MachineObjectDescriptionDataCache MachineObjectDescriptionCache { get; }

        /// <summary>Suppresses status messages while set.</summary>
        bool SuppressStatusMessages { get; set; }

        /// <summary>Clears all caches.</summary>
        void ClearCache();

        /// <summary>The machine object, from the cache when there.</summary>
        IMachineObjectData GetMachineObject(MachineObjectReference machineObjectReference);

        /// <summary>The machine object; bypassCache asks the machine.</summary>
        IMachineObjectData GetMachineObject(MachineObjectReference machineObjectReference, bool bypassCache);

        /// <summary>The machine object of that name, or null.</summary>
        IMachineObjectData GetMachineObjectByName(string name);

        /// <summary>The machine objects matching the reference.</summary>
        IEnumerable<IMachineObjectData> GetMachineObjects(MachineObjectReference descriptionReference, ParameterFragment parameterFragment, bool recurse);

        /// <summary>The path of the machine object.</summary>
        IEnumerable<string> GetMachineObjectPath(MachineObjectReference reference);

        /// <summary>The machine object description of that name.</summary>
        IMachineObjectDescriptionData GetMachineObjectDescription(string descriptionName);

        /// <summary>All machine object descriptions.</summary>
        IEnumerable<IMachineObjectDescriptionData> GetMachineObjectDescriptions();

        /// <summary>The robot arms.</summary>
        IEnumerable<IMachineObjectData> GetRobotArms();

        /// <summary>Registers an observer of machine object changes.</summary>
        void RegisterMachineObjectObserver(IMachineObjectObserver machineObjectObserver);

        /// <summary>Unregisters an observer of machine object changes.</summary>
        void UnregisterMachineObjectObserver(IMachineObjectObserver machineObjectObserver);

        /// <summary>The activity description of that name.</summary>
        IActivityDescriptionData GetActivityDescription(string activityName);

        /// <summary>The activity description of that name, also when unavailable if asked.</summary>
        IActivityDescriptionData GetActivityDescription(string activityName, bool includeUnavailable);

        /// <summary>All capability descriptions.</summary>
        IEnumerable<ICapabilityDescriptionData> GetCapabilityDescriptions();

        /// <summary>The capability description of that name.</summary>
        ICapabilityDescriptionData GetCapabilityDescription(string capabilityName);

        /// <summary>Opens an activity session.</summary>
        IActivitySession BeginActivitySession(Guid clientId, RobotResources resource, string scopeName);

        /// <summary>Creates a typed activity.</summary>
        TActivity CreateActivity<TActivity>() where TActivity : ActivityData, new();

        /// <summary>Aborts the client's running activity.</summary>
        void AbortActivity(Guid clientId);

        /// <summary>Aborts the client's running activity because of an error.</summary>
        void AbortActivityOnError(Guid clientId);

        /// <summary>Runs the activity and waits for its end.</summary>
        IActivityResultData ExecuteActivity(IActivitySession activitySession, IActivityData activityData);

        /// <summary>Runs a typed activity and waits for its end.</summary>
        IActivityResultData ExecuteActivity<TActivity>(IActivitySession activitySession) where TActivity : ActivityData, new();

        /// <summary>Starts the activity.</summary>
        IAsyncResult ExecuteActivityAsync(IActivitySession activitySession, IActivityData activityData);

        /// <summary>Emits the status message.</summary>
        void EmitStatusMessage(StatusMessage message);

        /// <summary>Emits the status message of that key.</summary>
        void EmitStatusMessage(string messageKey);

        /// <summary>Emits the status message of that key for the client, also into the execution log.</summary>
        void EmitStatusMessage(string messageKey, string clientId, ILogger executionLog, params object[] args);

        /// <summary>Adds a data logging subscription.</summary>
        int AddDataLoggingSubscription(Guid client, StatusSubscriptionData subscription);

        /// <summary>Removes a data logging subscription.</summary>
        void RemoveDataLoggingSubscription(int subscriptionId);

        /// <summary>The machine's system information.</summary>
        ISystemInformation GetSystemInformation();

        /// <summary>Decrypts the data.</summary>
        byte[] DecryptData(EncryptedData encryptedData);
    }
}
