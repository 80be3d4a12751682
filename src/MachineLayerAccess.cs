/*
 * Stands between the scheduler and four machine services. The data service supplies machine
 * objects, descriptions and capabilities, the execution service runs activity sessions, the status
 * service takes status messages and logging subscriptions, and the local service decrypts data.
 * Machine objects are cached by ObjectId as they are looked up, and a MachineObjectChanged event
 * from the data service evicts the entry and then notifies the registered observers. Full lists of
 * object descriptions and capability descriptions are cached on their first request and served
 * from the cache until ClearCache resets their IsComplete flags.
 */
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.PalPlusObjects;
using Telbezo.Palplus.SampleLibrary;

using NLog;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ILogger = Telbezo.Palplus.SampleLibrary.ILogger;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// Class encapsulating access to the machine layer
    /// </summary>
    internal class MachineLayerAccess : IMachineLayerAccess
    {
        public MachineLayerAccess(IMachineDataService machineDataService, IMachineExecutionService machineExecutionService,
            IMachineStatusService machineStatusService, IMachineLocalService machineLocalService)
        {
            // The services are stored as given without null checks; only localService is later
            // tested for null, in DecryptData.
            dataService = machineDataService;
            executionService = machineExecutionService;
            statusService = machineStatusService;
            localService = machineLocalService;


            machineObjectObservers = new List<IMachineObjectObserver>();
            machineObjectDataCache = new MachineObjectDataCache();
            machineObjectDescriptionDataCache = new MachineObjectDescriptionDataCache();
            capabilityDescriptionDataCache = new CapabilityDescriptionDataCache();

            // The factory gets the same data service, so activities from CreateActivity and the
            // generic ExecuteActivity are built against it.
            activityFactory = new ActivityFactory(dataService);

            // Subscribing in the constructor means cache eviction and observer notification start
            // before any lookup can fill the cache.
            dataService.MachineObjectChanged += HandleMachineObjectChanged;
        }

        public MachineObjectDataCache MachineObjectCache
        {
            get { return machineObjectDataCache; }
        }
        public CapabilityDescriptionDataCache CapabilityDescriptionCache
        {
            get { return capabilityDescriptionDataCache; }
        }
        public MachineObjectDescriptionDataCache MachineObjectDescriptionCache
        {
            get { return machineObjectDescriptionDataCache; }
        }

        /// <summary>
        /// Empties all three caches, so every following lookup goes to the data service again.
        /// </summary>
        public void ClearCache()
        {
            CapabilityDescriptionCache.Clear();
            // We must set IsComplete explictly because after Clear it is not reset to false
            CapabilityDescriptionCache.IsComplete = false;

            MachineObjectDescriptionCache.Clear();
            // We must set IsComplete explictly because after Clear it is not reset to false
            MachineObjectDescriptionCache.IsComplete = false;

            // The machine object cache has no completeness flag here; clearing it is enough
            // because entries are only added one by one on lookup.
            MachineObjectCache.Clear();
        }

        public IMachineObjectData GetMachineObject(MachineObjectReference machineObjectReference)
        {
            // Defaults to using the cache.
            return GetMachineObject(machineObjectReference, false);
        }

        public IMachineObjectData GetMachineObject(MachineObjectReference machineObjectReference, bool bypassCache)
        {
            IMachineObjectData machineObject = null;
            // With bypassCache the cache is not read, but the fetched object can still be written
            // to it below.
            if (!bypassCache)
            {
                // The bool result is ignored; a cache miss leaves machineObject null, which sends
                // the lookup to the data service.
                CheckCache(machineObjectReference.ObjectId, out machineObject);
            }

            if (machineObject == null)
            {
                machineObject = dataService.GetMachineObject(machineObjectReference, ParameterFragment.BaseAndParameters);
                // An object is added only if its id is not cached yet, so a bypassing read never
                // replaces an existing entry; a null result from the service is never cached.
                if (machineObject != null && !machineObjectDataCache.Contains(machineObjectReference.ObjectId))
                {
                    machineObjectDataCache.Add(machineObjectReference.ObjectId, machineObject);
                }
            }

            return machineObject;
        }

        public IMachineObjectData GetMachineObjectByName(string name)
        {
            var machineObjects = dataService.GetMachineObjectByName(name);
            // Every match is cached before the ambiguity check, so the matches stay cached even
            // when the exception below is thrown.
            foreach(var machineObject in machineObjects)
            {
                if (!machineObjectDataCache.Contains(machineObject.ObjectId))
                {
                    machineObjectDataCache.Add(machineObject.ObjectId, machineObject);
                }
            }
            // Two objects with the same name throw PalAmbiguousResourceException; no match returns
            // null from SingleOrDefault; exactly one match returns that object.
            if(machineObjects.Count() > 1)
            {
                throw new PalAmbiguousResourceException(string.Format(CultureInfo.InvariantCulture, "Found more than one machine objects with the name '{0}'!", name));
            }
            return machineObjects.SingleOrDefault();
        }

        /// <summary>
        /// Goes straight to the data service and does not touch the machine object cache.
        /// </summary>
        public IEnumerable<IMachineObjectData> GetMachineObjects(MachineObjectReference descriptionReference, ParameterFragment parameterFragment, bool recurse)
        {
            return dataService.GetMachineObjects(descriptionReference, parameterFragment, recurse);
        }

        public IEnumerable<string> GetMachineObjectPath(MachineObjectReference reference)
        {
            return dataService.GetMachineObjectPath(reference);
        }

        public IMachineObjectDescriptionData GetMachineObjectDescription(string descriptionName)
        {
            return dataService.GetMachineObjectDescription(descriptionName);
        }

        /// <summary>
        /// The first call fetches every description and sets IsComplete; later calls get a new list
        /// copied from the cache until ClearCache.
        /// </summary>
        public IEnumerable<IMachineObjectDescriptionData> GetMachineObjectDescriptions()
        {
            if (MachineObjectDescriptionCache.IsComplete)
            {
                return MachineObjectDescriptionCache.GetMachineObjectDescriptions();
            }
            else
            {
                var machineObjectDescriptions = dataService.GetMachineObjectDescriptions();
                // If the cache already holds a name bound to a different instance, AddRange throws
                // InvalidOperationException and IsComplete stays false, so the next call tries the
                // service again.
                MachineObjectDescriptionCache.AddRange(machineObjectDescriptions);
                MachineObjectDescriptionCache.IsComplete = true;
                // The first call returns the service's own sequence, not the cached copy.
                return machineObjectDescriptions;
            }
        }

        public IEnumerable<IMachineObjectData> GetRobotArms()
        {
            // we do not want to cache robot arms, especially not if the workspace changes dynamically
            return dataService.GetMachineObjects(MachineObjectReference.FromCapability("IRobotArm"), ParameterFragment.BaseAndParameters, false);
        }

        /// <summary>
        /// Registers a machine object observer object
        /// </summary>
        /// <param name="machineObjectObserver">machine object observer to register</param>
        public void RegisterMachineObjectObserver(IMachineObjectObserver machineObjectObserver)
        {
            // An observer registered twice is kept only once, so Update reaches it once per
            // change.
            if (!machineObjectObservers.Contains(machineObjectObserver))
            {
                machineObjectObservers.Add(machineObjectObserver);
            }
        }

        /// <summary>
        /// Unregisters a machine object observer object
        /// </summary>
        /// <param name="machineObjectObserver">machine object observer to unregister</param>
        public void UnregisterMachineObjectObserver(IMachineObjectObserver machineObjectObserver)
        {
            // Removing an observer that was never registered does nothing.
            machineObjectObservers.Remove(machineObjectObserver);
        }

        /// <summary>
        /// Handles the machine object changed event (PalPlus MachineDataservice)
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="args">machine object changed event arguments</param>
        private void HandleMachineObjectChanged(object sender, MachineObjectEventArgs args)
        {
            // The changed object is dropped from the cache, so the next lookup reads it anew.
            machineObjectDataCache.Remove(args.ModifiedMachineObject.ObjectId);

            // Observers run after eviction, so an observer that calls GetMachineObject reads fresh
            // data; registering or unregistering from inside Update would change the list during
            // this foreach and make the enumeration throw.
            foreach (var observer in machineObjectObservers)
            {
                observer.Update(args.ModifiedMachineObject, args.ChangedType);
            }
        }

        #region machine method

        public IActivityDescriptionData GetActivityDescription(string activityName)
        {
            return dataService.GetActivityDescription(activityName);
        }

        public IActivityDescriptionData GetActivityDescription(string activityName, bool includeUnavailable)
        {
            return dataService.GetActivityDescription(activityName, includeUnavailable);
        }

        /// <summary>
        /// Same pattern as GetMachineObjectDescriptions: one full fetch marks the capability cache
        /// complete, and a name bound to a different instance makes AddRange throw before
        /// IsComplete is set.
        /// </summary>
        public IEnumerable<ICapabilityDescriptionData> GetCapabilityDescriptions()
        {
            if (CapabilityDescriptionCache.IsComplete)
            {
                return CapabilityDescriptionCache.GetCapabilityDescriptions();
            }
            var capabilityDescriptions = dataService.GetCapabilityDescriptions();
            CapabilityDescriptionCache.AddRange(capabilityDescriptions);
            CapabilityDescriptionCache.IsComplete = true;

            return capabilityDescriptions;
        }

        /// <summary>
        /// Single capability lookups always go to the data service and neither read nor fill the
        /// capability cache.
        /// </summary>
        public ICapabilityDescriptionData GetCapabilityDescription(string capabilityName)
        {
            return dataService.GetCapabilityDescription(capabilityName);
        }

        public IActivitySession BeginActivitySession(Guid clientId, RobotResources resource, string scopeName)
        {
            return executionService.BeginActivitySession(clientId, resource, scopeName);
        }

        public TActivity CreateActivity<TActivity>() where TActivity : ActivityData, new()
        {
            return activityFactory.Create<TActivity>();
        }

        public void AbortActivity(Guid clientId)
        {
            executionService.AbortActivity(clientId);
        }

        /// <summary>
        /// Uses the internal interface of the execution service, which offers the error-specific
        /// abort.
        /// </summary>
        public void AbortActivityOnError(Guid clientId)
        {
            (executionService as IMachineExecutionServiceInternal).AbortActivityOnError(clientId);
        }

        /// <summary>
        /// Runs an activity synchronously and returns its result data.
        /// </summary>
        public IActivityResultData ExecuteActivity(IActivitySession activitySession, IActivityData activityData)
        {
            if (activitySession == null)
            {
                throw new ArgumentNullException("activitySession");
            }

            if (activityData == null)
            {
                throw new ArgumentNullException("activityData");
            }

            logger.Trace(String.Format("Execute activity '{0}' Begin", activityData.ActivityName));
            // Begin is called with no callback and End is called at once, so this call blocks
            // until the activity has finished in the session.
            var status = activitySession.BeginExecuteActivity(activityData, null);
            var activityResult = activitySession.EndExecuteActivity(status);
            logger.Trace(String.Format("Execute activity '{0}' End", activityData.ActivityName));

            return activityResult;
        }

        public IActivityResultData ExecuteActivity<TActivity>(IActivitySession activitySession) where TActivity : ActivityData, new()
        {
            var activity = activityFactory.Create<TActivity>();
            return ExecuteActivity(activitySession, activity);
        }

        /// <summary>
        /// Starts the activity and returns without waiting; the caller passes the returned
        /// IAsyncResult to the session's EndExecuteActivity to get the result, as ExecuteActivity
        /// does.
        /// </summary>
        public IAsyncResult ExecuteActivityAsync(IActivitySession activitySession, IActivityData activityData)
        {
            if (activitySession == null)
            {
                throw new ArgumentNullException("activitySession");
            }

            if (activityData == null)
            {
                throw new ArgumentNullException("activityData");
            }
            logger.Trace(String.Format("Execute activity '{0}' asynchronously", activityData.ActivityName));
            return activitySession.BeginExecuteActivity(activityData, null);
        }

        /// <summary>
        /// When true, both EmitStatusMessage paths return without sending anything.
        /// </summary>
        public bool SuppressStatusMessages
        {
            get;
            set;
        }

        public void EmitStatusMessage(StatusMessage message)
        {
            if (SuppressStatusMessages)
            {
                return;
            }

            statusService.EmitStatusMessage(0, message);
        }

        /// <summary>
        /// Sends with no client, which becomes Guid.Empty, and writes no execution log entry.
        /// </summary>
        public void EmitStatusMessage(string messageKey)
        {
            EmitStatusMessage(messageKey, String.Empty, null);
        }

        public void EmitStatusMessage(string messageKey, string clientId, ILogger executionLog, params object[] args)
        {
            // The suppression check runs before validation, so while messages are suppressed even
            // a null or empty key returns without an exception.
            if (SuppressStatusMessages)
            {
                return;
            }

            if (String.IsNullOrEmpty(messageKey))
            {
                throw new ArgumentNullException("messageKey");
            }

            // The key and args are formatted into the message text.
            var text = ModelTranslations.FormatMessage(messageKey, args);
            var guidClient = Guid.Empty;
            if (!String.IsNullOrEmpty(clientId))
            {
                // A clientId that is not in Guid format makes the Guid constructor throw
                // FormatException before anything is sent.
                guidClient = new Guid(clientId);
            }


            var statusMessage = new StatusMessage(guidClient, messageKey, text, args);
            // This overload checks SuppressStatusMessages again; the flag could change between the
            // two checks only if another caller set it in between.
            EmitStatusMessage(statusMessage);
            var messageInLocalLanuage = statusMessage.GetLocalizedMessage();
            // The localized text is logged only when an execution log is given; the status message
            // is sent either way.
            if (executionLog != null)
            {
                executionLog.Info(messageInLocalLanuage);
            }
        }

        public int AddDataLoggingSubscription(Guid client, StatusSubscriptionData subscription)
        {
            return statusService.AddDataLoggingSubscription(client, subscription);
        }

        public void RemoveDataLoggingSubscription(int subscriptionId)
        {
            statusService.RemoveDataLoggingSubscription(subscriptionId);
        }

        public ISystemInformation GetSystemInformation()
        {
            return dataService.GetSystemInformation();
        }

        /// <summary>
        /// Decryption needs the local service; without it the call throws
        /// PalInvalidOperationException with a NullReferenceException as inner exception.
        /// </summary>
        public byte[] DecryptData(EncryptedData encryptedData)
        {
            if (localService == null)
            {
                throw new PalInvalidOperationException("Decryption is only available on the instrument.", new NullReferenceException("MachineLocalService not set."));
            }
            else
            {
                return localService.DecryptData(encryptedData);
            }
        }
        #endregion

        #region private

        /// <summary>
        /// Check if a machine object is contained in the cache and returns its data.
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="machineObject"></param>
        /// <returns></returns>
        private bool CheckCache(Guid objectId, out IMachineObjectData machineObject)
        {
            // Sets the out value to null first, so a miss always yields null together with false.
            machineObject = null;
            if (machineObjectDataCache.Contains(objectId))
            {
                machineObject = machineObjectDataCache.GetMachineObject(objectId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if a machine object namis contained in the cache and returns its data.
        /// </summary>
        /// <param name="machineObjectName"></param>
        /// <param name="machineObjects"></param>
        private bool CheckCache(string machineObjectName, out IEnumerable<IMachineObjectData> machineObjects)
        {
            // Returns true when at least one cached object matches the name.
            machineObjects = machineObjectDataCache.GetMachineObjects(machineObjectName);
            return machineObjects.Any();
        }
        #endregion

        #region private fields

        /// <summary>
        /// The logger is fetched under a fixed name, so log configuration targets this class by
        /// that name.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("Telbezo.Palplus.Scheduler.MachineLayerAccess");

        private readonly ActivityFactory activityFactory;

        private readonly IMachineLocalService localService;
        private readonly IMachineDataService dataService;
        private readonly IMachineExecutionService executionService;
        private readonly IMachineStatusService statusService;
        /// <summary>
        /// Keyed by machine object ObjectId; entries are added by the lookup methods and removed by
        /// HandleMachineObjectChanged and ClearCache.
        /// </summary>
        private readonly MachineObjectDataCache machineObjectDataCache;
        private readonly CapabilityDescriptionDataCache capabilityDescriptionDataCache;
        private readonly MachineObjectDescriptionDataCache machineObjectDescriptionDataCache;
        /// <summary>
        /// Holds each observer at most once and is walked in registration order on each change
        /// event.
        /// </summary>
        private readonly List<IMachineObjectObserver> machineObjectObservers;
        #endregion
    }
}
