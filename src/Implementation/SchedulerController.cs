using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.Performance;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.DtoImplementation;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.SampleLibrary.Implementation.ErrorReactionStrategies;
using Telbezo.Palplus.Scheduler.Configuration;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Execution;
using Telbezo.Palplus.Scheduler.Resources;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// The PP Scheduler
    /// </summary>
    public sealed class SchedulerController : IDisposable, IApplicationService, IService, IScheduleEventNotifier, ISchedulerController
    {
        private readonly IMachineDataService machineDataService;
        private readonly IMachineExecutionService machineExecutionService;
        private readonly IMachineStatusService machineStatusService;
        private readonly IMachineControlService machineControlService;
        private readonly IMachineLocalService machineLocalService;

        /// <summary>
        /// The serviceState
        /// </summary>
        private ServiceState serviceState = ServiceState.Stopped;

        /// <summary>
        /// These are process-wide instances shared with any other SchedulerController.
        /// </summary>
        private readonly SchedulerConfiguration schedulerConfiguration = SchedulerConfiguration.Instance;
        private readonly MachineObjectDataCache machineObjectDataCache = new MachineObjectDataCache();
        private readonly TimingInformationStore timingInformationStore = TimingInformationStore.Instance;

        /// <summary>
        /// Samples held back while the other scheduler kind holds the robot lock. They are drained
        /// by OnRobotLockReturned, overlapping first.
        /// </summary>
        private readonly List<ISample> queuedOverlappingSamples = new List<ISample>();
        private readonly List<ISample> queuedStandardSamples = new List<ISample>();

        public const int RecalculationThreshold = 5;
        /// <summary>
        /// Shared by all instances. It goes up in Start and down in Stop.
        /// </summary>
        private static volatile int numberOfActiveSchedulers;

        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger(typeof(SchedulerController).FullName);
        private bool disposed;

        /// <summary>
        /// sampleListExecutor and batchProcessor stay null until Start. Members that use them
        /// without a null check require a started scheduler.
        /// </summary>
        private SampleListExecutor sampleListExecutor;
        /// <summary>
        /// Created in the constructor, so it is available before Start, unlike the batch processor.
        /// </summary>
        private readonly LocalSampleList localSampleList;
        private readonly LockAndRoleManager lockAndRoleManager;
        private readonly SchedulerPerformanceProvider schedulerPerformanceProvider;
        private BatchProcessor batchProcessor;

        /// <summary>
        /// Initializes a new instance of the <see cref="SchedulerController"/> class.
        /// </summary>
        internal SchedulerController(IMachineDataService machineDataService,
                                     IMachineExecutionService machineExecutionService,
                                     IMachineStatusService machineStatusService,
                                     IMachineControlService machineControlService,
                                     IMachineMaintenanceService machineMaintenanceService,
                                     IMachineLocalService machineLocalService)
        {
            // Guards
            if (machineDataService == null)
            {
                throw new ArgumentNullException("machineDataService");
            }

            if (machineExecutionService == null)
            {
                throw new ArgumentNullException("machineExecutionService");
            }

            if (machineStatusService == null)
            {
                throw new ArgumentNullException("machineStatusService");
            }

            if (machineControlService == null)
            {
                throw new ArgumentNullException("machineControlService");
            }

            if (machineMaintenanceService == null)
            {
                throw new ArgumentNullException("machineMaintenanceService");
            }

            if (machineLocalService == null)
            {
                throw new ArgumentNullException("machineLocalService");
            }

            // Machine layer access
            this.machineDataService = machineDataService;
            this.machineControlService = machineControlService;
            this.machineExecutionService = machineExecutionService;
            this.machineStatusService = machineStatusService;
            this.machineLocalService = machineLocalService;
            // MachineAccess must exist before the accessors below, which are all built from it.
            // FakeInjection also needs ResourceAccess first.
            MachineAccess = new MachineLayerAccess(this.machineDataService,
                                                   this.machineExecutionService,
                                                   this.machineStatusService,
                                                   this.machineLocalService);

            // Scheduler stuff
            this.lockAndRoleManager = new LockAndRoleManager(this.schedulerConfiguration.MaxNumberOfConnectedCds,
                                                             this.machineControlService);
            this.localSampleList = new LocalSampleList(this.machineStatusService);

            // Register for events
            this.machineStatusService.NotificationReceived += this.OnNewNotificationReceived;
            this.machineLocalService.ClientStateChanged += this.HandleClientStateChanged;

            // Scheduler access subcomponents, see SampleLibrary
            this.ResourceAccess = new ResourceAccess(this.MachineAccess);
            this.Configuration = new ConfigurationAccess(this.MachineAccess, this.lockAndRoleManager);
            this.Cleanup = new CleanupController(this.MachineAccess);
            this.FakeInjection = new FakeInjectionController(this.MachineAccess, this.ResourceAccess);
            this.Locking = new RobotResoureLockController(this.machineControlService);

            // Open local client session for myself
            this.machineLocalService.OpenClientSession(MachineAccessHelper.SchedulerClientId,
                                                       Base.Session.ClientLocation.Local,
                                                       string.Empty,
                                                       "Scheduler Component");

            // Registered with the process-wide collector. It reads localSampleList, which already
            // exists at this point.
            schedulerPerformanceProvider = new SchedulerPerformanceProvider(this);
            PerformanceDataCollector.Instance.AddPerformanceProvider(schedulerPerformanceProvider);

            // Loads the estimates that OnBatchFinished saves after each batch.
            timingInformationStore.LoadActivityDurationEstimates();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeat calls do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if(this.sampleListExecutor != null)
                        this.sampleListExecutor.Dispose();

                    if(this.machineLocalService != null)
                        this.machineLocalService.ClientStateChanged -= HandleClientStateChanged;

                    if(this.machineStatusService != null)
                        this.machineStatusService.NotificationReceived -= this.OnNewNotificationReceived;
                }

                this.disposed = true;
            }
        }

        #region ISchedulerController interface

        /// <summary>
        /// Accessor object for the PalPlusApi layer.
        /// </summary>
        public IMachineLayerAccess MachineAccess { get; private set; }

        /// <summary>
        /// Accessor object to the resource manager.
        /// </summary>
        public IResourceAccess ResourceAccess { get; private set; }

        /// <summary>
        /// Accessor for configuration data.
        /// </summary>
        public IConfigurationAccess Configuration { get; private set; }

        public ICleanupControl Cleanup { get; private set; }

        public IFakeInjectionControl FakeInjection { get; private set; }

        public IResourceLocking Locking { get; private set; }

        public event EventHandler ScheduleUpdated;

        public event EventHandler<ScheduleEventArgs> ScheduleExecutionEvent;

        public event EventHandler<SampleStateChangedEventArgs> SampleStateChanged;

        public event EventHandler SequenceAborted;

        public event EventHandler<StoppedAtNextActivityEventArgs> StoppedAtNextActivity;

        public event EventHandler<SequenceEventArgs> SequenceStarted;

        public event EventHandler<SequenceEventArgs> SequenceFinished;

        #endregion

        #region SchedulerController internal methods

        /// <summary>
        /// Method triggered when a notification arrives.
        /// </summary>
        /// <param name="sender">notification sender</param>
        /// <param name="notificationEvent">notification event</param>
        private void OnNewNotificationReceived(object sender, NotificationEventArgs notificationEvent)
        {
            // Only Terminal notifications are acted on. They abort all work with origin Terminal.
            if (notificationEvent.NotificationEvent == Notification.Terminal)
            {
                // terminate, stop everything SSync
                logger.Info("Notification received: {0}", notificationEvent.NotificationEvent);
                this.AbortAllSamples(AbortOrigin.Terminal);
            }
        }

        private void HandleClientStateChanged(object sender, Base.Session.ClientSessionEventArgs e)
        {
            // Lock and role bookkeeping follows client session state changes.
            this.lockAndRoleManager.OnClientStateChanged(e.Client, e.State);
        }

        #endregion

        #region ISchedulerController interface

        /// <summary>
        /// Removes schedule.
        /// </summary>
        [Obsolete("Schedule cannot be deleted any more since v.2.4")]
        public void DeleteSchedule()
        {
            // Always throws. The member stays only to satisfy the interface.
            throw new PalInvalidOperationException("DeleteSchedule() is obsolete.");
        }

        public void CalculateSchedule(string clientId, IEnumerable<ISample> samples)
        {
            // batchProcessor only exists after Start, so this method requires a started scheduler.
            // The processing check comes before the lock check, so a client without a lock sees
            // the processing error first.
            if(this.batchProcessor.IsProcessingSamples)
            {
                logger.Warn("Cannot calculate schedule while other samples are processed.");
                throw new PalOperationFailedException("Cannot calculate schedule while other samples are processed.");
            }
            // throws exception on failure
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);

            // samples is enumerated here and again by Batch, so it must yield the same objects
            // both times. These samples are not subscribed to OnSampleStateChanged, so their state
            // changes reach no error reaction or event.
            foreach (var sample in samples)
            {
                sample.Context.ClientId = clientId;
                sample.Context.ClientRoleName = this.lockAndRoleManager.GetAssignedRole(clientId);
                sample.Context.SchedulerController = this;
                sample.Context.SchedulerSettings = this.Configuration.ReadSchedulerSettings();
                sample.Status.Enqueue();
            }

            var batch = new Batch(clientId, samples, ExecutionMode.CalculateSchedule);
            this.batchProcessor.AddBatch(batch);
        }

        public ITimingInformation ReadEntireSchedule()
        {
            var resultTiminginformation = new TimingInformation();
            var actionBlockTimingInfos = new List<IActionBlockTimingInformation>();
            resultTiminginformation.ActionBlockTimings = actionBlockTimingInfos;

            var jobs = this.batchProcessor.ReadSchedule().ToList();
            // With no jobs, the result has an empty action block list and AllocatedResources is
            // never assigned.
            if (jobs.Count == 0)
            {
                return resultTiminginformation;
            }

            int actionBlockTimingInfoId = 0;
            resultTiminginformation.AllocatedResources = GetAvailableResourceDescriptions();

            // Samples without action blocks are left out of the result entirely.
            foreach (var sampleTimingInfo in jobs.Where(job => job.ActionBlocks.Any()))
            {
                var actionBlockTimingInfoReferences = new List<IActionBlockTimingInformation>();
                // Iterates over a copy of the action blocks taken at this point.
                foreach (var actionBlockTiminginfo in sampleTimingInfo.ActionBlocks.ToArray())
                {
                    var newActionBlockTimingInfo = new ActionBlockTimingInformation(actionBlockTimingInfoId,
                                                                                    actionBlockTiminginfo.Type,
                                                                                    actionBlockTiminginfo.AssignedResource
                                                                                                         .ResourceType,
                                                                                    actionBlockTiminginfo.AssignedResource
                                                                                                         .Identifier,
                                                                                    actionBlockTiminginfo.AssignedResourceIndex,
                                                                                    actionBlockTiminginfo.StartTime,
                                                                                    actionBlockTiminginfo.Duration,
                                                                                    actionBlockTiminginfo.State);
                    // Entries from different samples merge when type, resource id, resource index,
                    // start time and duration all match. State is not compared, so the state of
                    // the first entry wins. For example, if samples A and B each have a block on
                    // the same resource and index, starting at 10 and lasting 5, one entry with id
                    // 0 is stored and both samples point to it.
                    var existingActionBlockTimingInfo = actionBlockTimingInfos.Find(ti =>
                        ti.Type == newActionBlockTimingInfo.Type &&
                        ti.AssignedResourceId == newActionBlockTimingInfo.AssignedResourceId &&
                        ti.AssignedResourceIndex == newActionBlockTimingInfo.AssignedResourceIndex &&
                        ti.StartTime == newActionBlockTimingInfo.StartTime &&
                        ti.Duration == newActionBlockTimingInfo.Duration);

                    if (existingActionBlockTimingInfo == null)
                    {
                        actionBlockTimingInfos.Add(newActionBlockTimingInfo);
                        existingActionBlockTimingInfo = newActionBlockTimingInfo;
                        ++actionBlockTimingInfoId;
                    }

                    // Each reference keeps the sample's own action block id and points at the
                    // shared entry. Shared entry ids run 0, 1, 2, … in order of first appearance.
                    actionBlockTimingInfoReferences.Add(
                        new ActionBlockTimingInformationReference(actionBlockTiminginfo.Id,
                                                                  existingActionBlockTimingInfo));
                }

                var sampleTimingInfoDto = new SampleTimingInformation(sampleTimingInfo.Id,
                                                                      sampleTimingInfo.StartTime,
                                                                      actionBlockTimingInfoReferences);
                resultTiminginformation.AddSampleTimingInfo(sampleTimingInfoDto);
            }

            return resultTiminginformation;
        }

        /// <summary>
        /// Gets the sample execution status.
        /// </summary>
        /// <param name="clientId">The client id</param>
        /// <returns>status data transfer object</returns>
        public SampleExecutionStatus GetSampleExecutionStatus(string clientId)
        {
            // A null client id is treated as the empty string.
            if (clientId == null)
            {
                clientId = string.Empty;
            }

            SampleExecutionStatus status = SampleExecutionStatus.Empty;
            // After Start the batch processor gives the status of a running batch. When it reports
            // none, the local list gives its running single sample and the samples queued behind it.
            if (this.batchProcessor != null)
            {
                status = this.batchProcessor.GetExecutionStatus(clientId);
            }
            if (!status.IsRunning && this.localSampleList != null && this.localSampleList.RunningSampleCount > 0)
            {
                status.IsRunning = true;
                var sampleStates = new List<SampleStateInfo>();
                foreach (var sample in new[] { this.localSampleList.RunningSample }.Concat(this.localSampleList.FindAll(clientId))
                                       .Where(s => s != null && (clientId.Length == 0 || s.Context.ClientId == clientId)))
                {
                    sampleStates.Add(new SampleStateInfo(clientId, sample.SampleId, sample.State));
                }

                status.SampleStates = sampleStates;
            }

            return status;
        }

        /// <summary>
        /// Returns sequence status data transfer object that contains information about samples
        /// queued or executing for client 'clientId'
        /// </summary>
        /// <param name="clientId">The client ID</param>
        /// <returns>status data transfer object</returns>
        public SequenceStatus GetSequenceStatus(string clientId)
        {
            // A null client id is treated as the empty string.
            if (clientId == null)
            {
                clientId = string.Empty;
            }

            // Returns null before Start.
            SequenceStatus status = null;
            if (this.batchProcessor != null)
            {
                status = this.batchProcessor.GetSequenceStatus(clientId);
            }

            return status;
        }

        private IEnumerable<IResourceDescription> GetAvailableResourceDescriptions()
        {
            var resourceList = new List<IResourceDescription>();
            foreach (var resource in this.ResourceAccess.GetAvailableResources())
            {
                resourceList.Add(new ResourceDescription(resource.Identifier,
                                                         resource.ResourceType,
                                                         resource.PositionCount));
            }

            return resourceList;
        }

        /// <summary>
        /// Returns a listing of the cds instances that are
        /// currently connected to this Scheduler.
        /// </summary>
        /// <returns>list of connected cds machine user profiles</returns>
        public IEnumerable<string> GetConnectedCds()
        {
            return this.lockAndRoleManager.GetConnectedClientsDescription();
        }

        /// <summary>
        /// Tries to lock to particular client 
        /// </summary>
        /// <param name="clientId">The client id</param>
        /// <param name="cdsDescription">Client description</param>
        /// <returns><b>true</b> if client was locked, otherwise <b>false</b></returns>
        public bool Lock(string clientId, string cdsDescription)
        {
            bool isReservedLock;
            var didLock = this.lockAndRoleManager.Lock(clientId, cdsDescription, out isReservedLock);

            // Other clients are notified only for reserved locks.
            if (didLock && isReservedLock)
            {
                this.NotifyLockingStateChanged();
            }

            return didLock;
        }

        /// <summary>
        /// Unlocks the client
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        public void Unlock(string clientId)
        {
            // Notifies only when the lock manager reports an actual unlock.
            if (this.lockAndRoleManager.Unlock(clientId))
            {
                this.NotifyLockingStateChanged();
            }
        }

        /// <summary>
        /// Checks is client using valid cds description has lock
        /// </summary>
        /// <param name="clientId"> Client identifier</param>
        /// <returns><b>true</b> if client has lock, otherwise <b>false</b></returns>
        public bool CanLock(string clientId)
        {
            return this.lockAndRoleManager.CanLock(clientId);
        }

        /// <summary>
        /// Checks whether the samples can be executed directly.
        /// </summary>
        /// <param name="clientId">The client id</param>
        /// <returns><c>true</c>, if samples can be executed.</returns>
        public bool CanExecuteSample(string clientId)
        {
            // Only strings the Guid constructor accepts count as client ids. Null, empty and
            // unparsable strings give false.
            if (!IsValidClientId(clientId))
                return false;

            if (!this.lockAndRoleManager.CanLock(clientId))
                return false;
            
            var anyMode = this.Configuration.GetAccessMode() == SchedulerAccessMode.AnyMode;
            var serviceModeExclusive = this.Configuration.GetAccessMode() == SchedulerAccessMode.ServiceMode && this.lockAndRoleManager.NumberOfReservedLocks == 0;
            var schedulerHoldsRobotLock = Locking.HasAnyLock();
            var schedulerClientIsFree = this.machineControlService.CanLockResource(MachineAccessHelper.SchedulerClientId, Base.RobotResources.Robot1);
            // The client needs authority (its own lock, AnyMode, or ServiceMode with no reserved
            // locks) and a free robot path (the scheduler's own client can lock Robot1, or Locking
            // already holds a lock). For example, AnyMode with Robot1 taken and no lock held in
            // Locking gives false.
            return (this.lockAndRoleManager.HasLock(clientId) || anyMode || serviceModeExclusive) && (schedulerClientIsFree || schedulerHoldsRobotLock);
        }

        private static bool IsValidClientId(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
                return false;

            try
            {
                var guidTest = new Guid(clientId);
            }
            catch (FormatException)
            {
                return false;
            }
            catch(OverflowException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs execution of a sample.
        /// </summary>
        /// <param name="clientId">The client who wants to process this sample</param>
        /// <param name="sample">The sample</param>
        public void ExecuteSample(string clientId, ISample sample)
        {
            // consume the stepwise flag; but note the limitation of the current code changes:
            // the original code rested the stepwise-mode to the defaultForExecution when the
            // batchprocessor finished; hence there could be at most one "stepping"-batch in the 
            // execution queue. The new code keeps the stepwise mode during the complete live time
            // of the batch. The original code even allowed to alternate stepwise and non-stepwise
            // samples... Now there can only occur alternating complete batches, but no single
            // samples executed when those two batches are mixed.
            DisableStepwiseExecution();

            sample.Context.ClientId = clientId;
            sample.Context.ClientRoleName = this.lockAndRoleManager.GetAssignedRole(clientId);
            sample.Context.SchedulerController = this;
            sample.Context.SchedulerSettings = this.Configuration.ReadSchedulerSettings();
            // Subscribed before Enqueue so any state change raised from Enqueue onward reaches
            // OnSampleStateChanged.
            sample.SampleStateChanged += OnSampleStateChanged;
            sample.Status.Enqueue();
            // This single sample belongs to no batch. It is prepared here and handed straight to
            // the local sample list, bypassing the batch processor.
            sample.Batch = Batch.EmptyBatch;

            var precalc = new PrepareOneSample(clientId,
                                               this,
                                               MachineAccess,
                                               this.schedulerConfiguration,
                                               this.Configuration.ReadSchedulerSettings(),
                                               new SignalEventCollector(MachineAccessHelper.SchedulerClientId,
                                                                        MachineAccess));
            precalc.ProcessSample(sample);

            this.localSampleList.Enqueue(sample);
        }

        /// <summary>
        /// Performs execution of multiple samples.
        /// </summary>
        /// <param name="clientId">The client who wants to process this sample.</param>
        /// <param name="samples">Samples to execute.</param>
        /// <param name="useOverlappableScheduler">if set to <c>true</c> [use overlappable scheduler].</param>
        public void ExecuteSamples(string clientId, IEnumerable<ISample> samples, bool useOverlappableScheduler)
        {
            // consume the stepwise flag; see comment in "ExecuteSample()"
            DisableStepwiseExecution();
            ExecuteSamplesInternal(clientId, samples, useOverlappableScheduler);
        }

        /// <summary>
        /// Performs execution of one sample in test mode.
        /// </summary>
        /// <param name="clientId">The client who wants to process this sample</param>
        /// <param name="sample">The sample to be executed</param>
        /// <param name="executeStepwise">if set to <c>true</c>, stepwise execution is enabled</param>
        /// <param name="suppressAnyCleanupAndReset">
        /// if set to <c>true</c>, no cleanup and no CDS reset (device reset) shall be
        /// executed during the execution of the given sample. Cleanup, FibsDisabled state and Error states
        /// <b>are still</b> executed.
        /// </param>
        public void ExecuteSampleForTesting(string clientId,
                                            ISample sample,
                                            bool executeStepwise,
                                            bool suppressAnyCleanupAndReset)
        {
            // With false this also confirms any pending step (see SetStepwiseExecutionMode).
            SetStepwiseExecutionMode(executeStepwise);

            if (suppressAnyCleanupAndReset)
            {
                sample.SuppressAnyCleanupAndReset = true;
                // these settings still are respected:
                var schedulerSettings = this.Configuration.ReadSchedulerSettings();
                schedulerSettings.TemporarySuppressResetRobot = true;
                // Written to the stored settings before queuing, so QueueSamples reads settings
                // that already carry the flag.
                this.Configuration.WriteSchedulerSettings(clientId, schedulerSettings);
            }

            IList<ISample> sampleList = new List<ISample>() { sample };

            //
            // Execute the other samples according to the passed useOverlappableScheduler parameter...
            // For testing purposes the overlappable flag is always set to standard-mode (i.e., the
            // flag is <c>false</c>). That means that there is either enough device functionality to
            // prevent any overlapping, or the execution test is expeceted to be done in "thumbledrive
            // mode", i.e., there are devices connected to belt positions, so that some attachements
            // are free to use.
            // 
            this.ExecuteSamplesInternal(clientId, sampleList, false);
        }

        /// <summary>
        /// Performs execution of multiple samples.
        /// </summary>
        /// <param name="clientId">The client who wants to process this sample.</param>
        /// <param name="samples">Samples to execute.</param>
        /// <param name="useOverlappingScheduler">
        /// This parameter chooses the scheduler for execution. If it is <c>true</c>, then the overlapping
        /// scheduler is chosen for execution, and the sequence shows a mix of samples from the samples list
        /// and from queued samples from other clients. If the parameter is <c>false</c>, then the standard
        /// scheduler is chosen. That means that the sequence is executed synchronously, and queued samples
        /// of other clients are blocked meanwhile. The sequence can be viewed as a list of step commands
        /// and belt synchronization commands, hence it can be seen completely ``in advance''.
        /// </param>
        private void ExecuteSamplesInternal(string clientId,
                                            IEnumerable<ISample> samples,
                                            bool useOverlappingScheduler)
        {
            // An empty sample list returns before the lock check, so it never throws, even for a
            // client without a lock.
            if (!samples.Any())
                return;

            // throws exception on failure
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);

            SchedulerKind otherKindOfScheduler = useOverlappingScheduler
                ? SchedulerKind.StandardScheduler
                : SchedulerKind.OverlappingScheduler;
            // When Locking reports a robot lock for the other scheduler kind, the samples are parked.
            // They are queued later from OnRobotLockReturned, and no batch or batch id exists
            // until then.
            if(Locking.HasRobotLock(otherKindOfScheduler))
            {
                this.RetryWhenRobotLockFree(clientId, samples, useOverlappingScheduler);
                return;
            }
            var mode = useOverlappingScheduler ? ExecutionMode.UseOverlappedScheduler : ExecutionMode.UseNormalScheduler;

            Batch batch;
            QueueSamples(samples, clientId, mode, out batch);
        }

        /// <summary>
        /// Executes a list of samples sequentially, returning a batch id.
        /// All resulting PalExecutionException will be send back as sample error notifications.
        /// </summary>
        /// <param name="clientId">The id of the 'client' that wants to execute samples.</param>
        /// <param name="samples">The sample batch.</param>
        /// <param name="executeWithSchedule">Flag indicates that all samples have to be scheduled as in one batch</param>
        /// <returns></returns>
        public int ExecuteSampleBatch(string clientId, IEnumerable<ISample> samples, bool? executeWithSchedule)
        {
            // An empty sample list returns 0 before the lock check, so 0 means nothing was queued.
            if (!samples.Any())
                return 0;

            // throws exception on failure
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);

            var executionMode = ExecutionMode.Undefinded;
            // A null flag leaves the mode Undefinded. This path queues directly and never parks
            // samples on a robot lock.
            if (executeWithSchedule != null)
            {
                executionMode = (bool)executeWithSchedule ? ExecutionMode.UseOverlappedScheduler : ExecutionMode.UseNormalScheduler;
            }

            Batch batch;
            QueueSamples(samples, clientId, executionMode, out batch);
            return batch.BatchId;
        }

        private void QueueSamples(IEnumerable<ISample> samples, string clientId, ExecutionMode executionMode,
            out Batch batch)
        {
            // samples is enumerated here and again by Batch, so it must yield the same sample
            // objects each time. Otherwise the batch gets objects without client context.
            foreach (var sample in samples)
            {
                sample.Context.ClientId = clientId;
                sample.Context.ClientRoleName = this.lockAndRoleManager.GetAssignedRole(clientId);
                sample.Context.SchedulerController = this;
                sample.Context.SchedulerSettings = this.Configuration.ReadSchedulerSettings();
                // Subscribed before Enqueue so the controller sees any state change raised from
                // Enqueue onward. A sample passed in twice gets two subscriptions, and its changes
                // are handled twice.
                sample.SampleStateChanged += OnSampleStateChanged;
                sample.Status.Enqueue();
            }

            batch = new Batch(clientId, samples, executionMode);
            this.batchProcessor.AddBatch(batch);
        }

        private void RetryWhenRobotLockFree(string clientId, IEnumerable<ISample> samples, bool useOverlappingScheduler)
        {
            logger.Info(string.Format(CultureInfo.InvariantCulture,
                "Queue samples for later since {0} scheduler is executing samples",
                useOverlappingScheduler ? "standard" : "overlapping"));

            foreach (var sample in samples)
            {
                if (sample.Context != null)
                {
                    sample.Context.ClientId = clientId;
                }
            }

            if (useOverlappingScheduler)
            {
                this.queuedOverlappingSamples.AddRange(samples);
            }
            else
            {
                this.queuedStandardSamples.AddRange(samples);
            }

            // plan execution when robot is free again:
            Locking.RobotLockFree += this.OnRobotLockReturned;
        }

        private void OnRobotLockReturned()
        {
            // Only one list is drained per call, overlapping first. Parked standard samples wait
            // for the next RobotLockFree event.
            if (this.queuedOverlappingSamples.Count > 0)
            {
                // All parked samples in the list run under the client id of the first sample,
                // whichever client queued them.
                string executingClientId = this.queuedOverlappingSamples.ElementAt(0).Context.ClientId;
                logger.Info("Execute queued samples, {0}",
                    string.Format(CultureInfo.InvariantCulture,
                        "clientId={0}, samples.SampleListCount={1}, useOverlapingScheduler={2}", executingClientId,
                        this.queuedOverlappingSamples.Count, true));
                // Without a lock, parked overlapping samples are only logged and then cleared
                // below, so they never run.
                if (!this.lockAndRoleManager.HasLock(executingClientId))
                {
                    logger.Warn(string.Format("Client '{0}' has no lock.", executingClientId));
                }
                else
                {
                    this.ExecuteSamplesInternal(executingClientId, this.queuedOverlappingSamples, true);
                }

                this.queuedOverlappingSamples.Clear();
            }
            else if (this.queuedStandardSamples.Count > 0)
            {
                string executingClientId = this.queuedStandardSamples.ElementAt(0).Context.ClientId;
                logger.Info("Execute queued samples, {0}",
                    string.Format(CultureInfo.InvariantCulture,
                        "clientId={0}, samples.SampleListCount={1}, useOverlapingScheduler={2}", executingClientId,
                        this.queuedStandardSamples.Count, false));
                // Without a lock, parked standard samples are also stopped in the local sample
                // list before being cleared.
                if (!this.lockAndRoleManager.HasLock(executingClientId))
                {
                    logger.Warn(string.Format("Client '{0}' has no lock. Deleting queued samples.", executingClientId));
                    this.localSampleList.StopSpecificSamples(executingClientId);
                }
                else
                {
                    this.ExecuteSamplesInternal(executingClientId, this.queuedStandardSamples, false);
                }

                this.queuedStandardSamples.Clear();
            }

            // Unsubscribes once per call that leaves both lists empty. RetryWhenRobotLockFree adds
            // one subscription per parking call, so two parkings mean two handler runs per event.
            if (this.queuedOverlappingSamples.Count == 0 && this.queuedStandardSamples.Count == 0)
            {
                // remove event when no samples are queued anymore:
                Locking.RobotLockFree -= this.OnRobotLockReturned;
            }
        }

        /// <summary>
        /// Convert seconds to a string that represents the time in the format "hh:mm:ss".
        /// </summary>
        /// <param name="seconds">A number of seconds that should be converted.</param>
        /// <returns>A string with the time format "hh:mm:ss".</returns>
        public static string GetTimeFromSeconds(int seconds)
        {
            // Calculate Time
            TimeSpan timeSpan = TimeSpan.FromSeconds(seconds);
            // Hours are not wrapped at 24: 90061 seconds gives "25:01:01". A negative input gives
            // negative parts, for example -61 gives "00:-01:-01".
            return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}",
            timeSpan.Hours + (timeSpan.Days * 24), timeSpan.Minutes, timeSpan.Seconds);
        }

        private void OnBatchExecuting(object sender, BatchEventArgs batchEventArgs)
        {
            this.NotifySequenceStarted(batchEventArgs.Batch.BatchId);
        }

        private void OnBatchFinished(object sender, BatchEventArgs batchEventArgs)
        {
            this.NotifySequenceFinished(batchEventArgs.Batch.BatchId);
            // Estimates are saved after every finished batch. The constructor loads them again.
            this.timingInformationStore.SaveActivityDurationEstimates();
        }

        /// <summary>
        /// Notifies the schedule updated.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        public void NotifyScheduleUpdated(EventArgs e)
        {
            if (this.ScheduleUpdated != null)
            {
                this.ScheduleUpdated(this, e);
            }
        }

        private void NotifySequenceStarted(int sequenceId)
        {
            if (this.SequenceStarted != null)
            {
                this.SequenceStarted(this, new SequenceEventArgs(sequenceId));
            }
        }

        private void NotifySequenceFinished(int sequenceId)
        {
            if (this.SequenceFinished != null)
            {
                this.SequenceFinished(this, new SequenceEventArgs(sequenceId));
            }
        }

        /// <summary>
        /// Notifies the sequence that the execution was aborted
        /// </summary>
        public void NotifySequenceAborted()
        {
            if (this.SequenceAborted != null)
            {
                this.SequenceAborted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Notifies the action block started.
        /// </summary>
        public void NotifyActionBlockStarted(int actionBlockId, DateTime timeStamp)
        {
            if (this.ScheduleExecutionEvent != null)
            {
                // The start time of an action block is reported with its id.
                this.ScheduleExecutionEvent(this,
                    new ScheduleEventArgs(ScheduleRuntimeEvent.ActionBlockStarted, actionBlockId, timeStamp));
            }
        }

        /// <summary>
        /// Notifies the action block finished.
        /// </summary>
        public void NotifyActionBlockFinished(int actionBlockId, DateTime timeStamp)
        {
            if (this.ScheduleExecutionEvent != null)
            {
                this.ScheduleExecutionEvent(this,
                    new ScheduleEventArgs(ScheduleRuntimeEvent.ActionBlockFinished, actionBlockId, timeStamp));
            }
        }

        /// <summary>
        /// Notifies the action block delayed.
        /// </summary>
        public void NotifyActionBlockDelayed(int actionBlockId, DateTime timeStamp)
        {
            if (this.ScheduleExecutionEvent != null)
            {
                // A delay is reported as ActionBlockJitters.
                this.ScheduleExecutionEvent(this,
                    new ScheduleEventArgs(ScheduleRuntimeEvent.ActionBlockJitters, actionBlockId, timeStamp));
            }
        }

        /// <summary>
        /// Notifies the execution has started.
        /// </summary>
        public void NotifyExecutionStarted(DateTime timeStamp)
        {
            if (this.ScheduleExecutionEvent != null)
            {
                // Execution-wide events carry 0 as the action block id.
                this.ScheduleExecutionEvent(this,
                    new ScheduleEventArgs(ScheduleRuntimeEvent.ExecutionStarted, 0, timeStamp));
            }
        }

        /// <summary>
        /// Notifies the execution has stopped.
        /// </summary>
        public void NotifyExecutionStopped(DateTime timeStamp)
        {
            if (this.ScheduleExecutionEvent != null)
            {
                this.ScheduleExecutionEvent(this,
                    new ScheduleEventArgs(ScheduleRuntimeEvent.ExecutionStopped, 0, timeStamp));
            }
        }

        private void NotifyLockingStateChanged()
        {
            this.machineStatusService.Notify(Notification.LockingStateChanged);
        }

        internal IExecutionLogData GetExecutionLogAsDto(string clientId, string sampleId)
        {
            try
            {
                // A missing file is reported by GetExecutionLog before any stream is opened. A
                // file that disappears after that check fails in OpenRead and is mapped by the
                // IOException handler.
                using (Stream executionLogFile = GetExecutionLog(clientId, sampleId).OpenRead())
                {
                    return ExecutionLogData.ReadFromXmlDocument(new XmlTextReader(executionLogFile));
                }
            }
            catch (UnauthorizedAccessException)
            {
                // The original exception and its message are not passed on.
                throw new PalAccessDeniedException();
            }
            catch (IOException e)
            {
                throw new PalInvalidResourceException(e.Message, e);
            }
        }

        internal FileInfo GetExecutionLog(string clientId, string sampleId)
        {
            string filePathName = SampleExecutionLoggerBase.ExecutionLogFilePathName(
                this.schedulerConfiguration.ExecutionLogStorageDirectory, clientId, sampleId);
            var logFileInfo = new FileInfo(filePathName);
            if (!logFileInfo.Exists)
            {
                throw new PalInvalidResourceException(string.Format(CultureInfo.InvariantCulture,
                    "GetExecutionLog: Execution Log {0} does not exist.", filePathName));
            }

            return logFileInfo;
        }

        public void StopMySamples(string clientId)
        {
            // throws exception on failure
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);
            // Unlike the abort paths, parked samples stay queued if this call throws.
            this.batchProcessor.StopByClientId(clientId);
            this.localSampleList.StopSpecificSamples(clientId);

            // remove queued samples from same client from list:
            this.queuedOverlappingSamples.RemoveAll(sample => sample.Context.ClientId == clientId);
            this.queuedStandardSamples.RemoveAll(sample => sample.Context.ClientId == clientId);
        }

        public void AbortMySamples(string clientId)
        {
            // The finally block drops parked samples and raises SequenceAborted even when the
            // abort throws. The exception still propagates.
            try
            {
                this.batchProcessor.AbortByClientId(clientId);
                this.AbortSingleSampleByClientId(clientId);
            }
            finally
            {
                // remove queued samples from same client from list:
                this.queuedOverlappingSamples.RemoveAll(sample => sample.Context.ClientId == clientId);
                this.queuedStandardSamples.RemoveAll(sample => sample.Context.ClientId == clientId);
                this.NotifySequenceAborted();
            }
        }

        public void AbortTheirSamples(string roleName)
        {
            try
            {
                this.batchProcessor.AbortByRolename(roleName);
                this.AbortSingleSampleByRoleName(roleName);
            }
            finally
            {
                // remove queued samples from same client from list:
                this.queuedOverlappingSamples.RemoveAll(sample => sample.Context.ClientRoleName == roleName);
                this.queuedStandardSamples.RemoveAll(sample => sample.Context.ClientRoleName == roleName);
                this.NotifySequenceAborted();
            }
        }

        public void AbortAllSamples(AbortOrigin origin)
        {
            // remove queued samples from same client from list:
            this.queuedOverlappingSamples.Clear();
            this.queuedStandardSamples.Clear();

            // An error aborts only the current batch. Every other origin, including Terminal,
            // aborts all batches.
            if (origin == AbortOrigin.Error)
            {
                this.batchProcessor.AbortCurrentBatch(origin);
            }
            else
            {
                this.batchProcessor.AbortAll();
            }
            this.AbortSingleSample();
            this.NotifySequenceAborted();
        }

        private void AbortSingleSample()
        {
            // Covers the single-sample path run by the executor, which the batch processor calls
            // do not touch.
            this.localSampleList.ToList().ForEach(sample => sample.Abort());
            ISample runningSample = this.sampleListExecutor.CurrentSample;
            if (runningSample != null)
            {
                this.sampleListExecutor.AbortCurrentlyRunningSample(runningSample);
            }
        }

        private void AbortSingleSampleByRoleName(string roleName)
        {
            this.localSampleList.Where(sample => sample.Context.ClientRoleName == roleName).ToList().ForEach(sample => sample.Abort());
            ISample runningSample = this.sampleListExecutor.CurrentSample;
            if (runningSample != null && runningSample.Context.ClientRoleName == roleName)
            {
                this.sampleListExecutor.AbortCurrentlyRunningSample(runningSample);
            }
        }

        private void AbortSingleSampleByClientId(string clientId)
        {
            this.localSampleList.FindAll(clientId).ToList().ForEach(sample => sample.Abort());
            ISample runningSample = this.sampleListExecutor.CurrentSample;
            if (runningSample != null && runningSample.Context.ClientId == clientId)
            {
                this.sampleListExecutor.AbortCurrentlyRunningSample(runningSample);
            }
        }

        /// <summary>
        /// Reads info about the sample that is currently running.
        /// </summary>
        /// <param name="clientId">The id of the client that has previously locked the scheduler.</param>
        public SampleExecutionInformation CurrentlyRunningSample(string clientId)
        {
            // throws exception on failure
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);

            // Requires the caller to hold the lock.
            return this.sampleListExecutor.CreateSampleExecutionInformation(clientId);
        }

        /// <summary>
        /// Disable stepwise execution.
        /// Can be called without lock and without sample executing.
        /// </summary>
        public void DisableStepwiseExecution()
        {
            SetStepwiseExecutionMode(false);
        }

        /// <summary>
        /// Arms the stepwise execution mode, as specified by <paramref name="enable"/>.
        /// </summary>
        /// <param name="enable">When set to <c>true</c>, stepwise execution is enabled (actually armed),
        /// otherwise the flag is set to <c>false</c>.</param>
        private void SetStepwiseExecutionMode(bool enable)
        {
            // Throws unless Start has run. This makes ExecuteSample and ExecuteSamples fail before
            // Start.
            if (!IsServiceRunning())
            {
                throw new PalInvalidOperationException("Scheduler Service not started");
            }

            this.sampleListExecutor.StepwiseExecutionMode = enable;

            // Turning stepping off also confirms the pending step, so an executor waiting at a
            // step carries on.
            if(!enable)
                StepToNextActivity();
        }

        private bool IsStepwiseExecutionEnabled()
        {
            return this.sampleListExecutor.StepwiseExecutionMode;
        }

        private void HandleWaitForActivityConfirmation()
        {
            // Passed to SampleListExecutor in Start as the callback it runs when it waits for a
            // step confirmation.
            if (this.StoppedAtNextActivity != null)
            {
                this.StoppedAtNextActivity(this,
                                           this.sampleListExecutor.CreateStoppedAtNextActivityEventArgs());
            }
        }

        /// <summary>
        /// Performs a step confirmation when stepping is enable.
        /// </summary>
        public void StepToNextActivity()
        {
            this.sampleListExecutor.ConfirmNextStep();
        }

        /// <summary>
        /// Disables sample excution immediately. Added for Phase 1 demonstration purposes
        /// only and may not be supported in future versions.
        /// </summary>
        public void DisableExecutor()
        {
            this.sampleListExecutor.Disable();
        }

        /// <summary>
        /// Enables sample excution immediately. Added for Phase 1 demonstration purposes
        /// only and may not be supported in future versions.
        /// </summary>
        public void EnableExecutor()
        {
            this.sampleListExecutor.Enable();
        }

        /// <summary>
        /// Count the number of samples in the queue for a client, but not the one which is
        /// currently running.
        /// </summary>
        /// <param name="clientId">The id of the client that has previously locked the scheduler.</param>
        /// <returns></returns>
        public int GetNumberOfQueuedSamples(string clientId)
        {
            // throws exception on failure
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);

            // The per-client count requires the lock. The total below does not.
            return this.localSampleList.Count(clientId);
        }

        /// <summary>
        /// Count the total number of samples in the queue for a client, including the one
        /// which is currently running.
        /// </summary>
        /// <returns></returns>
        public int GetTotalNumberOfQueuedSamples()
        {
            return this.localSampleList.Count();
        }

        /// <summary>
        /// Gets the total number of running samples in queue.
        /// </summary>
        /// <returns></returns>
        public int GetTotalNumberOfRunningSamples()
        {
            return this.localSampleList.RunningSampleCount;
        }

        public ISampleTimingInformation ReadTimingInformationData(string methodName, string methodHash)
        {
            if (string.IsNullOrEmpty(methodName))
                throw new ArgumentException(@"is null or empty", "methodName");

            if (string.IsNullOrEmpty(methodHash))
                throw new ArgumentException(@"is null or empty", "methodHash");

            var timingInformationEntity = TimingInformationStore.Instance
                                                                .ReadTimingInformation(methodName, methodHash);
            // Returns null when nothing is stored for this method name and hash.
            if (timingInformationEntity == null)
                return null;

            return TimingInformationFactory.CreateDtoFromEntity(timingInformationEntity, string.Empty, 0);
        }

        public void WriteTimingInformationData(string methodName,
                                               string methodHash,
                                               ISampleTimingInformation sampleTimingInformationData)
        {
            var sampleTimingInformationEntity =
                TimingInformationFactory.CreateEntityFromDto(sampleTimingInformationData);

            TimingInformationStore.Instance.WriteTimingInformation(methodName, methodHash, sampleTimingInformationEntity);
        }

        public void DeleteTimingInformationData(string methodName, string methodHash)
        {
            this.timingInformationStore.DeleteTimingInformation(methodName, methodHash);
        }

        public void DeleteAllTimingInformationData()
        {
            this.timingInformationStore.DeleteAllTimingInformation();
        }

        public int GetNumberOfStoredTimingInfos()
        {
            return this.timingInformationStore.StoredTimingInformationCount;
        }

        private void OnSampleStateChanged(ISample changedSample,
                                          SampleState oldState,
                                          SampleState newState,
                                          DateTime timestamp)
        {
            // Omitted states skip both the public event and the error reaction.
            if (SampleHelperMethods.OmitNotification(newState))
                return;

            var eventArgs = new SampleStateChangedEventArgs(changedSample.Context.ClientId,
                                                            changedSample.SampleId,
                                                            newState,
                                                            changedSample.Script.InvalidReason,
                                                            timestamp);

            // Subscribers run before the error reaction. An exception thrown by a subscriber skips
            // the abort or stop below.
            if (SampleStateChanged != null)
            {
                this.SampleStateChanged(this, eventArgs);
            }

            var errorStrategy = changedSample.Context.GetErrorReactionStrategy();

            this.AbortOrStopSamplesAccordingCurrentErrorReactionStrategy(changedSample, errorStrategy);
        }

        private void AbortOrStopSamplesAccordingCurrentErrorReactionStrategy(ISample changedSample,
                                                                             ErrorReactionMode errorReactionStrategy)
        {
            try
            {
                // Abort-all takes precedence over stopping only this client's samples.
                if (errorReactionStrategy.HaveToAbortAllSamples(changedSample))
                {
                    this.AbortAllSamples(AbortOrigin.Error);
                }
                else if (errorReactionStrategy.HaveToStopMySamples(changedSample))
                {
                    this.StopMySamples(changedSample.Context.ClientId);
                }
            }
            catch (PalException ex)
            {
                logger.ErrorException("Error while aborting or stopping sample", ex);
            }
        }

        #endregion

        #region IApplicationService interface

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return "Scheduler"; }
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>The state.</value>
        public ServiceState State
        {
            get { return this.serviceState; }
            private set { this.serviceState = value; }
        }

        /// <summary>
        /// Access to the lock and role manager object. For internal use only.
        /// </summary>
        internal LockAndRoleManager LockAndRoleManager
        {
            get { return this.lockAndRoleManager; }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // Locks this instance only, and makes a second Start while running a no-op.
            lock(this)
            {
                // idempotent:
                if(this.State != ServiceState.Stopped)
                    return;

                // A restart after Stop hears client sessions and notifications again and is
                // disposed by the next Stop.
                if (this.disposed)
                {
                    this.machineLocalService.ClientStateChanged += this.HandleClientStateChanged;
                    this.machineStatusService.NotificationReceived += this.OnNewNotificationReceived;
                    this.disposed = false;
                }

                this.sampleListExecutor = new SampleListExecutor(this.localSampleList,
                                                                 this.machineObjectDataCache,
                                                                 this.ResourceAccess,
                                                                 this.Cleanup,
                                                                 this.Locking,
                                                                 this.HandleWaitForActivityConfirmation);

                this.batchProcessor = new BatchProcessor(this,
                                                         this.lockAndRoleManager,
                                                         this.localSampleList,
                                                         this.sampleListExecutor,
                                                         MachineAccess,
                                                         this.ResourceAccess,
                                                         this.schedulerConfiguration,
                                                         this.Configuration.ReadSchedulerSettings());
                this.batchProcessor.Startup();
                // Subscribed after Startup, so batch events raised during Startup are not
                // forwarded.
                this.batchProcessor.BatchExecuting += OnBatchExecuting;
                this.batchProcessor.BatchFinished += OnBatchFinished;

                this.State = ServiceState.Running;
                Interlocked.Increment(ref numberOfActiveSchedulers);
            }

            ScriptFactory.LoadGrammar();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            if(this.State != ServiceState.Running)
                return;

            // Marked stopped first, so SetStepwiseExecutionMode rejects calls while shutdown runs.
            // Stop is not taken under the Start lock.
            this.serviceState = ServiceState.Stopped;

            if (this.batchProcessor != null)
            {
                // Unsubscribed before Shutdown, so batches finishing during shutdown raise no
                // SequenceFinished and save no estimates.
                this.batchProcessor.BatchExecuting -= OnBatchExecuting;
                this.batchProcessor.BatchFinished -= OnBatchFinished;
                // The batch processor is shut down before the executor it was built with.
                this.batchProcessor.Shutdown();
            }
            if (this.sampleListExecutor != null)
            {
                this.sampleListExecutor.ShutDown();
            }

            if (this.MachineAccess != null)
            {
                this.MachineAccess.MachineObjectCache.Clear();
            }

            // After this, the disposed flag is set and ClientStateChanged is no longer handled.
            this.Dispose();
            Interlocked.Decrement(ref numberOfActiveSchedulers);
        }

        /// <summary>
        /// Determines whether the component is running.
        /// </summary>
        /// <returns>
        ///   <c>true</c>, if component is running.
        /// </returns>
        public bool IsServiceRunning()
        {
            return this.serviceState == ServiceState.Running;
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Nested class that implements the IPerformanceDataProvider interface.
        /// </summary>
        private class SchedulerPerformanceProvider : IPerformanceDataProvider
        {
            /// <summary>
            /// Static, so every provider instance reports through the same counter object.
            /// </summary>
            private static readonly PerformanceCounter sampleCountCounter =
                new PerformanceCounter("SampleCount",
                                       PerformanceCounterCategory.Scheduler,
                                       "The number of samples in the queue");

            private static PerformanceCounter[] counters = new PerformanceCounter[]
                                                           {
                                                               sampleCountCounter
                                                           };

            private SchedulerController schedulerController;

            /// <summary>
            /// Initializes a new instance of the <see cref="SchedulerPerformanceProvider"/> class.
            /// </summary>
            /// <param name="controller">The controller.</param>
            public SchedulerPerformanceProvider(SchedulerController controller)
            {
                this.schedulerController = controller;
            }

            #region IPerformanceDataProvider Members

            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name
            {
                get { return "SchedulerInfo"; }
            }

            /// <summary>
            /// Gets the performance counters.
            /// </summary>
            /// <value>The performance counters.</value>
            public IEnumerable<PerformanceCounter> PerformanceCounters
            {
                get { return counters; }
            }

            /// <summary>
            /// Collects the performance data.
            /// </summary>
            /// <param name="readings">The readings.</param>
            /// <param name="category">The category.</param>
            public void CollectPerformanceData(PerformanceData readings, PerformanceCounterCategory category)
            {
                // Only the Scheduler category is answered. Other categories add no reading.
                if (category == PerformanceCounterCategory.Scheduler)
                {
                    int sampleCount = this.schedulerController.localSampleList.Count();
                    readings.AddReading(sampleCountCounter.CreateReading(sampleCount));
                }
            }

            /// <summary>
            /// Resets this instance.
            /// </summary>
            public void Reset()
            {
                // intentionally left blank
            }

            #endregion
        }

        #endregion
    }
}
