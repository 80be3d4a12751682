/*
 * Exposes a SchedulerController to in-process callers through several scheduler service
 * interfaces. Most public methods follow the same path: check that the scheduler is running (and,
 * where a client id is taken, that it is not null), check the arguments, log the call, forward to
 * the controller, then translate failures. Selected PalException types pass through unchanged, and
 * any other PalException is logged and rethrown as a PalOperationFailedException. The constructor
 * subscribes to the controller's events, and this service raises them again to its own
 * subscribers. Overloads without a client id always throw InvalidOperationException, because local
 * callers must identify themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;

using NLog;

namespace Telbezo.Palplus.Scheduler.Local
{
    /// <summary>
    /// Holds no scheduling state of its own apart from the controller reference and a per-instance
    /// client id, so every query reads the controller's current state at the time of the call.
    /// </summary>
    internal class LocalSchedulerService : ISchedulerAdministrationService, IService, ISampleCreationService, ISampleExecutionService, ISchedulerTestingService
    {
        /// <summary>
        /// The subscriptions are made once, here, so events raised by the controller before this
        /// constructor runs are never forwarded. The controller's events keep a reference to this
        /// instance.
        /// </summary>
        public LocalSchedulerService (SchedulerController schedulerController)
        {
            // Rejecting null here guarantees that every later member can dereference
            // schedulerController without checking it again.
            if (schedulerController == null)
                throw new ArgumentNullException ("schedulerController");
            this.schedulerController = schedulerController;

            // These handlers are the only bridge between controller events and this class's public
            // events. A public event with no handler attached here would never fire.
            this.schedulerController.SampleStateChanged += OnSampleStateChanged;
            this.schedulerController.SequenceAborted += OnSequenceAborted;
            this.schedulerController.ScheduleUpdated += OnScheduleUpdated;
            this.schedulerController.ScheduleExecutionEvent += OnScheduleExecutionEvent;
            this.schedulerController.StoppedAtNextActivity += OnStoppedAtNextActivity;
            this.schedulerController.SequenceStarted += OnSequenceStarted;
            this.schedulerController.SequenceFinished += OnSequenceFinished;
        }

        /// <summary>
        /// Joins the sample ids with ", " for log messages. For samples "A" and "B" the builder
        /// holds "A, B, " and the trailing separator is cut, giving "A, B". An empty sequence gives
        /// an empty string, and the length check stops Remove from running on a builder shorter
        /// than two characters.
        /// </summary>
        private static string CreateSampleIdString (IEnumerable<ISample> samples)
        {
            StringBuilder sampleIdsBuilder = new StringBuilder ();
            foreach (ISample sample in samples)
            {
                sampleIdsBuilder.Append (sample.SampleId);
                sampleIdsBuilder.Append (", ");
            }
            //remove last ", "
            if (sampleIdsBuilder.Length >= 2)
                sampleIdsBuilder.Remove (sampleIdsBuilder.Length - 2, 2);
            return sampleIdsBuilder.ToString ();
        }

        #region Preconditions and Logging

        /// <summary>
        /// Guard used first by most public members, so calls made while the scheduler service is
        /// stopped fail with PalInvalidOperationException before anything is logged or forwarded.
        /// </summary>
        private void CheckPreconditions ()
        {
            if (!schedulerController.IsServiceRunning ())
                throw new PalInvalidOperationException("Scheduler Service not started");
        }


        /// <summary>
        /// A null client id is reported as access denied, and that check comes before the running
        /// check, so a null id gives PalAccessDeniedException even when the service is stopped. An
        /// empty string is accepted.
        /// </summary>
        private void CheckPreconditions (string clientId)
        {
            if (clientId == null)
                throw new PalAccessDeniedException ("clientId == null");
            //clientId != null:
            
            // preconditions include Scheduler being up and running.
            CheckPreconditions ();
        }


        /// <summary>
        /// Treats both null and empty strings as missing, and reports both as ArgumentNullException
        /// under the given parameter name.
        /// </summary>
        private static void CheckStringPrecondition (string stringToCheck, string parameterName)
        {
            if (string.IsNullOrEmpty (stringToCheck))
            {
                throw new ArgumentNullException (parameterName);
            }
        }

        /// <summary>
        /// Writes an Info entry such as "DeleteSchedule() called". Invariant culture keeps the
        /// formatting of logged values independent of the machine's locale.
        /// </summary>
        private static void LogMethodCall (string methodName)
        {
            CheckStringPrecondition (methodName, "methodName");

            logger.Info (string.Format(CultureInfo.InvariantCulture, "{0}() called", methodName));
        }


        /// <summary>
        /// The arguments string must be non-empty or an ArgumentNullException escapes from the
        /// logging call itself. Callers build it with string.Format around fixed text such as
        /// "clientId=", so it is never empty even when the values are.
        /// </summary>
        private static void LogMethodCall (string methodName, string arguments)
        {
            CheckStringPrecondition (methodName, "methodName");
            CheckStringPrecondition (arguments, "arguments");

            logger.Info (string.Format (CultureInfo.InvariantCulture, "{0}({1}) called", methodName, arguments));
        }

        /// <summary>
        /// Used by methods that log after the controller call so the result can be included, for
        /// example "CanLock(clientId=x) called, returns True". Bool results format as "True" or
        /// "False", which are never empty and so pass the check.
        /// </summary>
        private static void LogMethodCall (string methodName, string arguments, string returnValue)
        {
            CheckStringPrecondition (methodName, "methodName");
            CheckStringPrecondition (arguments, "arguments");
            CheckStringPrecondition (returnValue, "returnValue");

            logger.Info (string.Format (CultureInfo.InvariantCulture, "{0}({1}) called, returns {2}", methodName, arguments, returnValue));
        }

        /// <summary>
        /// Finish entries are written from finally blocks, so they appear whether the operation
        /// succeeded or threw.
        /// </summary>
        private static void LogMethodFinished (string methodName)
        {
            CheckStringPrecondition (methodName, "methodName");

            logger.Info (string.Format (CultureInfo.InvariantCulture, "{0}() finished", methodName));
        }

        private static void LogMethodFinished (string methodName, string arguments)
        {
            CheckStringPrecondition (methodName, "methodName");
            CheckStringPrecondition (arguments, "arguments");

            logger.Info (string.Format (CultureInfo.InvariantCulture, "{0}({1}) finished", methodName, arguments));
        }

        /// <summary>
        /// Logs the failure with its stack and returns a PalOperationFailedException that wraps the
        /// original. It returns the exception instead of throwing it, so callers write "throw
        /// HandleInternalError(...)", and the compiler sees the path ends even in methods that must
        /// return a value. For methodName "DeleteSchedule" and an inner message "X", the message
        /// becomes "Internal error in DeleteSchedule(): X".
        /// </summary>
        private static Exception HandleInternalError (PalException exception, string methodName)
        {
            if (exception == null)
                throw new ArgumentNullException ("exception");
            CheckStringPrecondition (methodName, "methodName");

            string message = string.Format ("Internal error in {0}(): {1}", methodName, exception.Message);
            logger.ErrorException (message, exception);
            return new PalOperationFailedException (message, exception);
        }

        #endregion Preconditions and Logging

        /// <summary>
        /// Created once per instance, so the id stays fixed for the life of this service and
        /// differs between instances.
        /// </summary>
        private readonly Guid clientIdForLocalServices = Guid.NewGuid();

        /// <summary>
        /// Exposes the id in the standard hyphenated Guid string form. Methods that take a clientId
        /// parameter use the caller's value rather than this one.
        /// </summary>
        public string ClientId { get { return clientIdForLocalServices.ToString(); }}

        #region ISchedulerTestingService Members

        /// <summary>
        /// Like the other testing members, this forwards to the controller and reports any
        /// PalException as an internal error.
        /// </summary>
        public void DisableExecutor ()
        {
            CheckPreconditions();

            LogMethodCall("DisableExecutor");
            try
            {
                schedulerController.DisableExecutor();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "DisableExecutor");
            }
        }

        public void EnableExecutor ()
        {
            CheckPreconditions();

            LogMethodCall("EnableExecutor");
            try
            {
                schedulerController.EnableExecutor();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "EnableExecutor");
            }

        }

        /// <summary>
        /// Access-denied, resource-not-available and operation-failed exceptions from the
        /// controller reach the caller with their original type. Only other PalExceptions are
        /// wrapped.
        /// </summary>
        public void ExecuteSampleForTesting(string clientId, ISample sample, bool executeStepwise, bool suppressAnyCleanupAndReset)
        {
            CheckPreconditions(clientId);
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }

            // Logs the flags and client id but not the sample itself.
            LogMethodCall("ExecuteSampleForTesting", string.Format(CultureInfo.InvariantCulture,
                                                                   "clientId={0}, executeStepwise={1}, suppressAnyCleanupAndReset={2}",
                                                                   clientId, executeStepwise, suppressAnyCleanupAndReset));
            try
            {
                schedulerController.ExecuteSampleForTesting(clientId, sample, executeStepwise, suppressAnyCleanupAndReset);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalResourceNotAvailableException)
            {
                throw;
            }
            catch (PalOperationFailedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ExecuteSampleForTesting");
            }
        }

        /// <summary>
        /// Client-less variant. Local execution requires the client id overload, so this one always
        /// refuses with an InvalidOperationException, which is not a PalException.
        /// </summary>
        public void ExecuteSampleForTesting(ISample sample, bool executeStepwise, bool suppressAnyCleanupAndReset)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Not logged, unlike the enable and disable calls.
        /// </summary>
        public void StepToNextActivity ()
        {
            CheckPreconditions();

            try
            {
                schedulerController.StepToNextActivity ();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "StepToNextActivity");
            }
        }

        /// <summary>
        /// Raised again with the controller's sender and arguments unchanged.
        /// </summary>
        public event EventHandler<StoppedAtNextActivityEventArgs> StoppedAtNextActivity;

        /// <summary>
        /// Reads the event once for the null check and again to invoke it, so it forwards only when
        /// at least one handler is attached at the time of the check.
        /// </summary>
        private void OnStoppedAtNextActivity (object sender, StoppedAtNextActivityEventArgs e)
        {
            if (StoppedAtNextActivity != null)
                StoppedAtNextActivity(sender, e);
        }


        public void DisableStepwiseExecution ()
        {
            CheckPreconditions ();

            try
            {
                schedulerController.DisableStepwiseExecution ();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "DisableStepwiseExecution");
            }
        }

        #endregion ISchedulerTestingService Members


        #region ISchedulerAdministrationService Members

        /// <summary>
        /// ScheduleUpdated keeps the controller as sender. SequenceAborted, SequenceStarted and
        /// SequenceFinished are raised with this service as sender.
        /// </summary>
        public event EventHandler ScheduleUpdated;
        public event EventHandler SequenceAborted;
        public event EventHandler<SequenceEventArgs> SequenceStarted;
        public event EventHandler<SequenceEventArgs> SequenceFinished;

        /// <summary>
        /// Builds the sample from its description alone, without going through the controller. The
        /// description's script display name becomes the sample's display name. A description whose
        /// ScriptDefinition is null fails when it is dereferenced.
        /// </summary>
        public ISample CreateSample(string sampleId, SampleDescription sampleDescription)
        {
            CheckPreconditions();
            CheckStringPrecondition(sampleId, "sampleId");
            if (sampleDescription == null)
                throw new ArgumentNullException("sampleDescription");

            return sampleDescription.Create(sampleId, sampleDescription.ScriptDefinition.DisplayName);
        }

        /// <summary>
        /// Precondition order matters: a null client id or a stopped service is reported before the
        /// samples are checked.
        /// </summary>
        public void CalculateSchedule(string clientId, IEnumerable<ISample> samples)
        {
            CheckPreconditions(clientId);
            if (samples == null)
                throw new ArgumentNullException("samples");

            // The samples sequence is enumerated here twice, by Count() and by
            // CreateSampleIdString, and again by the controller. A lazily built sequence is
            // therefore evaluated at least three times, and its results must not change between
            // runs.
            LogMethodCall("CalculateSchedule",
                          string.Format(CultureInfo.InvariantCulture, "ClientId={0}, samples.Count={1} SampleIds=[{2}]", clientId, samples.Count(), CreateSampleIdString(samples)));

            try
            {
                schedulerController.CalculateSchedule(clientId, samples);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalResourceNotAvailableException)
            {
                throw;
            }
            catch (PalOperationFailedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "CalculateSchedule");
            }
        }

        /// <summary>
        /// All PalExceptions are wrapped here, since no exception type is passed through unchanged.
        /// </summary>
        public void DeleteSchedule()
        {
            CheckPreconditions();

            LogMethodCall("DeleteSchedule");
            try
            {
                schedulerController.DeleteSchedule();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "DeleteSchedule");
            }
        }

        /// <summary>
        /// Not logged. Returns the controller's timing information as is.
        /// </summary>
        public ITimingInformation ReadEntireSchedule()
        {
            CheckPreconditions();
            try
            {
                return schedulerController.ReadEntireSchedule();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ReadEntireSchedule");
            }
        }

        /// <summary>
        /// Checks its arguments and then returns a new TimingInformation. The ids and the
        /// includeResources flag are not used beyond those checks, and the controller is not
        /// consulted.
        /// </summary>
        [Obsolete("Use ReadEntireSchedule")]
        public ITimingInformation ReadSchedule(IList<string> sampleIds, bool includeResources)
        {
            CheckPreconditions();
            // A null list is rejected, and the message points the caller to the whole-schedule
            // read.
            if (sampleIds == null)
                throw new ArgumentNullException("sampleIds", "Use ReadEntireSchedule() instead");
            // An empty list is rejected separately from null, so the two cases give
            // ArgumentException and ArgumentNullException respectively.
            if (sampleIds.Count == 0)
                throw new ArgumentException("List may not be empty", "sampleIds");

            try
            {
                return new TimingInformation();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ReadSchedule");
            }
        }
        
        /// <summary>
        /// Passes the controller's sender and EventArgs through unchanged.
        /// </summary>
        private void OnScheduleUpdated(object sender, EventArgs eventArgs)
        {
            if (ScheduleUpdated != null)
                ScheduleUpdated(sender, eventArgs);
        }

        /// <summary>
        /// Forwarded through NotifySequenceFinished, which replaces the controller as sender with
        /// this service but keeps the original arguments.
        /// </summary>
        private void OnSequenceFinished(object sender, SequenceEventArgs sequenceEventArgs)
        {
            NotifySequenceFinished(sequenceEventArgs);
        }


        private void OnSequenceStarted(object sender, SequenceEventArgs sequenceEventArgs)
        {
            NotifySequenceStarted(sequenceEventArgs);
        }


        /// <summary>
        /// Controller arguments are dropped: subscribers always receive this service as sender and
        /// EventArgs.Empty.
        /// </summary>
        private void OnSequenceAborted(object sender, EventArgs eventArgs)
        {
            NotifySequenceAborted(this);
        }

        /// <summary>
        /// Unlike the other Notify helpers, the sender is a parameter. The only caller shown passes
        /// this.
        /// </summary>
        private void NotifySequenceAborted(object sender)
        {
            if (SequenceAborted != null)
                SequenceAborted(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Raises with this service as sender, so subscribers see the service rather than the
        /// controller as the source.
        /// </summary>
        private void NotifySequenceStarted(SequenceEventArgs args)
        {
            if (SequenceStarted != null)
                SequenceStarted(this, args);
        }

        private void NotifySequenceFinished(SequenceEventArgs args)
        {
            if (SequenceFinished != null)
                SequenceFinished(this, args);
        }

        #endregion ISchedulerAdministrationService Members


        #region ISampleExecutionService Members

        /// <summary>
        /// Forwarded with the controller's sender and arguments unchanged.
        /// </summary>
        public event EventHandler<ScheduleEventArgs> ScheduleExecutionEvent;

        private void OnScheduleExecutionEvent (object sender, ScheduleEventArgs e)
        {
            if (ScheduleExecutionEvent != null)
                ScheduleExecutionEvent(sender, e);
        }

        /// <summary>
        /// Delegates with an empty client id. The overload repeats the running check.
        /// </summary>
        public SampleExecutionStatus GetSampleExecutionStatus()
        {
            CheckPreconditions();

            return GetSampleExecutionStatus(String.Empty);
        }
        
        /// <summary>
        /// Null is turned into an empty string before logging and before forwarding, so the
        /// controller never receives null here. Unlike the other client id methods, null is not
        /// reported as access denied.
        /// </summary>
        public SampleExecutionStatus GetSampleExecutionStatus(string clientId)
        {
            CheckPreconditions();
            if (clientId == null)
                clientId = string.Empty;

            LogMethodCall("GetSampleExecutionStatus", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId));

            try
            {
                return schedulerController.GetSampleExecutionStatus(clientId);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetSampleExecutionStatus");
            }
        }

        /// <summary>
        /// Passes an empty client id. Unlike the parameterless execution status, this overload does
        /// not check the running state itself; the overload it calls does.
        /// </summary>
        public SequenceStatus GetSequenceStatus()
        {
            return GetSequenceStatus(string.Empty);
        }

        /// <summary>
        /// A null client id is not rejected or replaced here. It is logged as "clientId=" and
        /// passed to the controller as null.
        /// </summary>
        public SequenceStatus GetSequenceStatus(string clientId)
        {
            CheckPreconditions();
            LogMethodCall("GetSequenceStatus", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId));

            try
            {
                return schedulerController.GetSequenceStatus(clientId);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetSequenceStatus");
            }
        }

        /// <summary>
        /// Every PalException is wrapped, including access-denied ones, unlike in ExecuteSamples.
        /// </summary>
        public void ExecuteSample(string clientId, ISample sample)
        {
            CheckPreconditions(clientId);
            if (sample == null)
                throw new ArgumentNullException("sample");

            LogMethodCall("ExecuteSample",
                          string.Format(CultureInfo.InvariantCulture, "clientId={0}, sample.SampleId={1}", clientId, sample.SampleId));
            try
            {
                schedulerController.ExecuteSample(clientId, sample);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ExecuteSample");
            }
        }

        /// <summary>
        /// The samples sequence is enumerated for Count(), again for the id list, and then by the
        /// controller.
        /// </summary>
        public void ExecuteSamples(string clientId, IEnumerable<ISample> samples, bool useOverlappableScheduler)
        {
            CheckPreconditions(clientId);
            if (samples == null)
                throw new ArgumentNullException("samples");

            // The log label says useOverlappingScheduler for the useOverlappableScheduler
            // argument. Both refer to the same value.
            LogMethodCall("ExecuteSamples",
                          string.Format(CultureInfo.InvariantCulture,
                                        "clientId={0}, samples.SampleListCount={1}, useOverlappingScheduler={2}, SampleIds={3}",
                                        clientId, samples.Count(), useOverlappableScheduler, CreateSampleIdString(samples)));
            try
            {
                schedulerController.ExecuteSamples(clientId, samples, useOverlappableScheduler);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalResourceNotAvailableException)
            {
                throw;
            }
            catch (PalOperationFailedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ExecuteSamples");
            }
        }

        /// <summary>
        /// Client-less variant, always refused for local execution.
        /// </summary>
        public void ExecuteSamples(IEnumerable<ISample> samples, bool useOverlappableScheduler)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Returns the controller's sequence id converted to uint. The initial zero is only a
        /// placeholder, since any failure leaves the method by an exception.
        /// </summary>
        public uint ExecuteSampleBatch(string clientId, IEnumerable<ISample> samples, bool executeWithSchedule)
        {
            uint sequenceId = 0;
            CheckPreconditions(clientId);
            if (samples == null)
                throw new ArgumentNullException("samples");

            // The flag logged as useOverlappingScheduler here is executeWithSchedule.
            LogMethodCall("ExecuteSampleBatch",
                          string.Format(CultureInfo.InvariantCulture,
                                        "clientId={0}, samples.Count={1}, useOverlappingScheduler={2}, SampleIds={3}",
                                        clientId, samples.Count(), executeWithSchedule, CreateSampleIdString(samples)));
            try
            {
                sequenceId = (uint) schedulerController.ExecuteSampleBatch(clientId, samples, executeWithSchedule);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ExecuteSampleBatch");
            }
            return sequenceId;
        }

        
        /// <summary>
        /// Forwarded with the controller's sender and arguments unchanged.
        /// </summary>
        public event EventHandler<SampleStateChangedEventArgs> SampleStateChanged;

        private void OnSampleStateChanged(object sender, SampleStateChangedEventArgs sampleStateChangedEventArgs)
        {
            if (SampleStateChanged != null)
                SampleStateChanged(sender, sampleStateChangedEventArgs);
        }

        /// <summary>
        /// Any PalException from the controller is turned into false. The precondition check sits
        /// outside the try, so a null client id or a stopped service still throws instead of
        /// returning false.
        /// </summary>
        public bool CanExecuteSample(string clientId)
        {
            CheckPreconditions(clientId);
            try
            {
                return schedulerController.CanExecuteSample(clientId);
            }
            catch (PalException)
            {
                return false;
            }
        }

        public bool CanExecuteSample()
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// A PalInvalidResourceException from the controller is passed through unchanged. Other
        /// PalExceptions are wrapped.
        /// </summary>
        public IExecutionLogData GetExecutionLogAsDto(string clientId, string sampleId)
        {
            CheckPreconditions(clientId);
            CheckStringPrecondition(sampleId, "sampleId");

            LogMethodCall("GetExecutionLogAsDto", string.Format(CultureInfo.InvariantCulture, "clientId={0}, sampleId={1}", clientId, sampleId));
            try
            {
                return schedulerController.GetExecutionLogAsDto(clientId, sampleId);
            }
            catch (PalInvalidResourceException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetExecutionLogAsDto");
            }
        }

        public IExecutionLogData GetExecutionLogAsDto(string sampleId)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }
        
        /// <summary>
        /// Returns a read stream on the log file the controller locates. The caller owns the stream
        /// and must dispose it to release the file.
        /// </summary>
        public Stream GetExecutionLog(string clientId, string sampleId)
        {
            CheckPreconditions(clientId);
            CheckStringPrecondition(sampleId, "sampleId");

            try
            {
                FileInfo executionLog = schedulerController.GetExecutionLog(clientId, sampleId);
                return executionLog.OpenRead();
            }
            catch (UnauthorizedAccessException)
            {
                throw new PalAccessDeniedException();
            }
            catch (IOException ioException)
            {
                throw new PalInvalidResourceException(ioException.Message, ioException);
            }
            catch (PalInvalidResourceException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetExecutionLog");
            }
        }

        /// <summary>
        /// The start entry is logged without arguments, while the finish entry in finally carries
        /// the client id. Access-denied exceptions reach the caller unwrapped.
        /// </summary>
        public void StopMySamples(string clientId)
        {
            CheckPreconditions(clientId);

            LogMethodCall("StopMySamples");
            try
            {
                schedulerController.StopMySamples(clientId);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "StopMySamples");
            }
            finally
            {
                LogMethodFinished("StopMySamples", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId));
            }
        }

        public void StopMySamples()
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Logs the start and, in finally, the finish, whether or not the abort succeeded.
        /// </summary>
        public void AbortMySamples(string clientId)
        {
            CheckPreconditions(clientId);

            LogMethodCall("AbortMySamples", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId));
            try
            {
                schedulerController.AbortMySamples(clientId);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "AbortMySamples");
            }
            finally
            {
                LogMethodFinished("AbortMySamples", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId));
            }
        }

        public void AbortMySamples()
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Works by role name rather than client id, so only the running check and a non-empty
        /// roleName are required.
        /// </summary>
        public void AbortTheirSamples(string roleName)
        {
            CheckPreconditions();
            CheckStringPrecondition(roleName, "roleName");

            LogMethodCall("AbortTheirSamples", string.Format(CultureInfo.InvariantCulture, "roleName=\"{0}\"", roleName));
            try
            {
                schedulerController.AbortTheirSamples(roleName);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "AbortTheirSamples");
            }
            finally
            {
                LogMethodFinished("AbortTheirSamples");
            }
        }

        /// <summary>
        /// Tags the abort with AbortOrigin.User so the controller can tell it apart from aborts it
        /// starts itself.
        /// </summary>
        public void AbortAllSamples()
        {
            CheckPreconditions();

            LogMethodCall("AbortAllSamples");
            try
            {
                schedulerController.AbortAllSamples(AbortOrigin.User);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "AbortAllSamples");
            }
            finally
            {
                LogMethodFinished("AbortAllSamples");
            }
        }

        /// <summary>
        /// Logs only after the lookup succeeds, because the log entry includes the ready state as
        /// its return value. A client with no data system gets an exception rather than false.
        /// </summary>
        public bool IsCdsReady(string clientId)
        {
            CheckPreconditions(clientId);

            try
            {
                DataSystem dataSystem = schedulerController.ResourceAccess.GetDataSystem(clientId);
                if (dataSystem == null)
                    throw new PalResourceNotAvailableException(string.Format("There is no CDS associated with client Id '{0}'", clientId));
                bool isReady = dataSystem.IsReady;
                LogMethodCall("IsCdsReady", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId), isReady.ToString());
                return isReady;
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "IsCdsReady");
            }

        }

        /// <summary>
        /// Creates a data system for the client on first use, so this can be called before any data
        /// system exists. A later IsCdsReady for the same client then finds it instead of failing.
        /// </summary>
        public void SetCdsReady(string clientId, bool state)
        {
            CheckPreconditions(clientId);
            LogMethodCall("SetCdsReady", String.Format(CultureInfo.InvariantCulture, "ClientId={0}, state={1}", clientId, state));
            try
            {
                DataSystem dataSystem = schedulerController.ResourceAccess.GetDataSystem(clientId) ??
                                        schedulerController.ResourceAccess.AddDataSystem(clientId);

                dataSystem.IsReady = state;
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "SetCdsReady");
            }
        }
        #endregion //ISampleExecutionService Members


        #region Implementation of ISchedulerAdministrationService Members

        /// <summary>
        /// Reads the settings through the controller's Configuration. Not logged.
        /// </summary>
        public ISchedulerSettings ReadSchedulerSettings()
        {
            CheckPreconditions ();
            try
            {
                return schedulerController.Configuration.ReadSchedulerSettings();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ReadSchedulerSettings");
            }
        }

        /// <summary>
        /// The new settings are logged through their string form. The controller's result is
        /// returned, so callers should use it rather than assume newSettings was stored as given.
        /// </summary>
        public ISchedulerSettings WriteSchedulerSettings (string clientId, ISchedulerSettings newSettings)
        {
            CheckPreconditions(clientId);
            if (newSettings == null)
                throw new ArgumentNullException("newSettings");

            LogMethodCall ("WriteSchedulerSettings",
                           string.Format (
                               CultureInfo.InvariantCulture, "clientId={0}, new Settings are: {1}", clientId, newSettings));
            try
            {
                return schedulerController.Configuration.WriteSchedulerSettings(clientId, newSettings);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalOperationFailedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "WriteSchedulerSettings");
            }
        }

        public ISchedulerSettings WriteSchedulerSettings (ISchedulerSettings newSettings)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        public string GetSystemConfigurationInformation ()
        {
            CheckPreconditions ();

            try
            {
                return schedulerController.Configuration.GetSystemInformation ();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetSystemConfigurationInformation");
            }
        }

        /// <summary>
        /// The last handler catches exceptions of any other type, logs them and rethrows them
        /// unchanged. A PalOperationFailedException thrown from the PalException handler is not
        /// caught again there, because sibling catch clauses do not see exceptions thrown by one
        /// another.
        /// </summary>
        public void SetAccessMode(string clientId, SchedulerAccessMode newMode)
        {
            CheckPreconditions (clientId);

            LogMethodCall(
                "SetAccessMode", string.Format(CultureInfo.InvariantCulture, "clientId={0}, newMode={1}", clientId, newMode));
            try
            {
                schedulerController.Configuration.SetAccessMode(clientId, newMode);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalOperationFailedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "SetAccessMode");
            }
            catch (Exception exception)
            {
                logger.ErrorException("SetAccessMode general Error!", exception);
                throw;
            }
        }

        public void SetAccessMode(SchedulerAccessMode newMode)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Reads the mode through the controller's Configuration. Not logged.
        /// </summary>
        public SchedulerAccessMode GetAccessMode()
        {
            CheckPreconditions();
            try
            {
                return schedulerController.Configuration.GetAccessMode();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetAccessMode");
            }
        }

        /// <summary>
        /// Logs after the query so the answer can be written as the return value. A failed query is
        /// not logged as a call, only as an internal error.
        /// </summary>
        public bool CanLock(string clientId)
        {
            CheckPreconditions(clientId);
            try
            {
                var canLock = schedulerController.CanLock(clientId);
                LogMethodCall ("CanLock", string.Format (CultureInfo.InvariantCulture, "clientId={0}", clientId), canLock.ToString());
                return canLock;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "CanLock");
            }
        }

        public bool CanLock()
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// cdsDescription may be empty but not null. The result is logged together with the
        /// description.
        /// </summary>
        public bool Lock (string clientId, string cdsDescription)
        {
            CheckPreconditions(clientId);
            if (cdsDescription == null)
                throw new ArgumentNullException("cdsDescription");

            try
            {
                var lockSuccessful = schedulerController.Lock (clientId, cdsDescription);
                LogMethodCall ("Lock",
                               string.Format (
                                   CultureInfo.InvariantCulture,
                                   "clientId={0}, cdsDescription={1}", clientId, cdsDescription), lockSuccessful.ToString ());
                return lockSuccessful;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "Lock");
            }          
        }

        public bool Lock (string cdsDescription)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// All PalExceptions are wrapped, including access-denied ones.
        /// </summary>
        public void Unlock (string clientId)
        {
            CheckPreconditions(clientId);

            LogMethodCall ("Unlock", string.Format(CultureInfo.InvariantCulture, "clientId={0}", clientId));
            try
            {
                schedulerController.Unlock (clientId);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "Unlock");
            }          
        }

        public void Unlock ()
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Returns the controller's sequence as received, without copying or enumerating it here.
        /// </summary>
        public IEnumerable<string> GetConnectedCds ()
        {
            CheckPreconditions();
            try
            {
                return schedulerController.GetConnectedCds();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetConnectedCds");
            }
        }

        /// <summary>
        /// Counts queued samples across all clients, while GetNumberOfQueuedSamples counts one
        /// client's samples and passes access-denied failures through unwrapped.
        /// </summary>
        public int GetTotalNumberOfQueuedSamples ()
        {
            CheckPreconditions ();
            try
            {
                return schedulerController.GetTotalNumberOfQueuedSamples ();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetTotalNumberOfQueuedSamples");
            }
        }

        public int GetNumberOfQueuedSamples (string clientId)
        {
            CheckPreconditions(clientId);
            try
            {
                return schedulerController.GetNumberOfQueuedSamples (clientId);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetNumberOfQueuedSamples");
            }
        }

        public int GetNumberOfQueuedSamples ()
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Counts running samples across all clients. Not logged.
        /// </summary>
        public int GetTotalNumberOfRunningSamples()
        {
            CheckPreconditions();
            try
            { 
                return schedulerController.GetTotalNumberOfRunningSamples();
            }
            catch(PalException exception)
            {
                throw HandleInternalError(exception, "GetTotalNumberOfRunningSamples");
            }
        }

        #endregion Implementation of ISchedulerAdministrationService


        #region ISampleCreationService members

        /// <summary>
        /// Delegates straight to the builder without checking that the scheduler is running and
        /// without null checks. A null builder ends in NullReferenceException.
        /// </summary>
        public ISample CreateSample (IJobBuilder builder, string jobId, string displayName)
        {
            return builder.Create (jobId, displayName);
        }

        /// <summary>
        /// Builds the procedure from script text through ScriptFactory without involving the
        /// controller. It still requires a running scheduler and non-empty entry point and script.
        /// </summary>
        public IProcedure CreateProcedure (string procedureEntryPoint, string procedureScript)
        {
            CheckPreconditions();
            CheckStringPrecondition(procedureEntryPoint, "procedureEntryPoint");
            CheckStringPrecondition(procedureScript, "procedureScript");
            return ScriptFactory.CreateProcedureFromScript (procedureEntryPoint, procedureScript);
        }

        /// <summary>
        /// All four collections must be non-null. Their contents and matching lengths are not
        /// checked here and are left to ScriptFactory.
        /// </summary>
        public IProcedure CreateProcedureFromSubprocedures (string enclosingProcedureName,
                                                            IEnumerable<IParameterDescription> enclosingProcedureParameters,
                                                            IEnumerable<IDictionary<string, object>> subProceduresParameterValues,
                                                            IEnumerable<ScriptReturnValueType> returnValueTypes,
                                                            IEnumerable<IProcedure> subProcedures)
        {
            CheckPreconditions();
            CheckStringPrecondition(enclosingProcedureName, "enclosingProcedureName");
            if (enclosingProcedureParameters == null)
                throw new ArgumentNullException("enclosingProcedureParameters");
            if (subProceduresParameterValues == null)
                throw new ArgumentNullException("subProceduresParameterValues");
            if (returnValueTypes == null)
                throw new ArgumentNullException("returnValueTypes");
            if (subProcedures == null)
                throw new ArgumentNullException("subProcedures");

            return ScriptFactory.CreateProcedureFromSubprocedures (enclosingProcedureName, enclosingProcedureParameters, subProceduresParameterValues, returnValueTypes, subProcedures);
        }

        /// <summary>
        /// Same checks as CreateProcedure, for a method built from script text.
        /// </summary>
        public IMethod CreateMethod (string methodEntryPoint, string methodScript)
        {
            CheckPreconditions();
            CheckStringPrecondition(methodEntryPoint, "methodEntryPoint");
            CheckStringPrecondition(methodScript, "methodScript");

            return ScriptFactory.CreateMethodFromScript (methodEntryPoint, methodScript);
        }

        /// <summary>
        /// Only the entry point is checked. The parameter collections, the value map and the
        /// procedure reach ScriptFactory as given, null included.
        /// </summary>
        public IMethod CreateMethod (string methodEntryPoint, IEnumerable<IParameterDescription> sampleListParameters, IDictionary<string, object> methodParameterValues, ScriptReturnValueType returnValueType, IProcedure procedure)
        {
            CheckPreconditions();
            CheckPreconditions();
            CheckStringPrecondition(methodEntryPoint, "methodEntryPoint");

            return ScriptFactory.CreateMethodFromProcedure (methodEntryPoint, sampleListParameters, methodParameterValues, returnValueType, procedure);
        }

        /// <summary>
        /// Validation follows a fixed order: give the caller the error logger, parse if not already
        /// parsed, attach the controller's machine access, then validate. A parse failure returns
        /// false without setting machine access or validating. The error logger is taken from the
        /// sample context, while ValidateInternal takes it from the context's environment.
        /// </summary>
        public bool ValidateSample(string clientId, ISample sampleToValidate, out ErrorLogger errorLogger)
        {
            CheckPreconditions(clientId);
            if (sampleToValidate == null)
                throw new ArgumentNullException("sampleToValidate");
            // Context and environment are both required because validation reads the context's
            // error logger and writes MachineAccess into the environment.
            if (sampleToValidate.Context == null)
                throw new ArgumentException("Sample context not set", "sampleToValidate.Context");
            if (sampleToValidate.Context.Environment == null)
                throw new ArgumentException("Sample environment not set", "sampleToValidate.Context.Environment");

            try
            {
                // Assigned first, so the out value is set before any early return of false and can
                // be read to see parse errors.
                errorLogger = sampleToValidate.Context.ErrorLogger;

                if (!sampleToValidate.Script.IsParsed)
                {
                    // Parse Sample.
                    if (!sampleToValidate.Script.Parse(sampleToValidate.Context))
                    {
                        return false;
                    }
                }
                // Must be set before Validate, which runs against the environment's machine
                // access.
                sampleToValidate.Context.Environment.MachineAccess = schedulerController.MachineAccess;
                return sampleToValidate.Script.Validate(sampleToValidate.Context);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ValidateSample");
            }
        }

        public bool ValidateSample(ISample sampleToValidate, out ErrorLogger errorLogger)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Shares ValidateInternal with procedures. An IMethod is passed where an IProcedure is
        /// expected, so a method is usable as a procedure here.
        /// </summary>
        public bool ValidateMethod (string clientId, IMethod methodToValidate, out ErrorLogger errorLogger)
        {
            CheckPreconditions(clientId);
            if (methodToValidate == null)
                throw new ArgumentNullException("methodToValidate");
            if (methodToValidate.Context == null)
                throw new ArgumentException("method context not set", "methodToValidate.Context");
            if (methodToValidate.Context.Environment == null)
                throw new ArgumentException("method environment not set", "methodToValidate.Context.Environment");

            try
            {
                return ValidateInternal(methodToValidate, out errorLogger);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ValidateMethod");
            }
        }

        public bool ValidateMethod (IMethod methodToValidate, out ErrorLogger errorLogger)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Same checks and validation path as ValidateMethod, for a procedure.
        /// </summary>
        public bool ValidateProcedure(string clientId, IProcedure procedureToValidate, out ErrorLogger errorLogger)
        {
            CheckPreconditions(clientId);
            if (procedureToValidate == null)
                throw new ArgumentNullException("procedureToValidate");
            if (procedureToValidate.Context == null)
                throw new ArgumentException("procedure context not set", "procedureToValidate.Context");
            if (procedureToValidate.Context.Environment == null)
                throw new ArgumentException("procedure environment not set", "procedureToValidate.Context.Environment");

            try
            {
                return ValidateInternal(procedureToValidate, out errorLogger);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ValidateProcedure");
            }
        }

        public bool ValidateProcedure(IProcedure procedureToValidate, out ErrorLogger errorLogger)
        {
            throw new InvalidOperationException("Use overload with Client ID for local execution");
        }

        /// <summary>
        /// Callers have already checked that Context and Environment are non-null. Skipping the
        /// parse when IsParsed is true means a script is parsed at most once across repeated
        /// validations.
        /// </summary>
        private bool ValidateInternal(IProcedure procedure, out ErrorLogger errorLogger)
        {
            // Provide errorLogger to caller.
            errorLogger = procedure.Context.Environment.ErrorLogger;

            if (!procedure.Script.IsParsed)
            {
                // Parse Procedure.
                if (!procedure.Script.Parse(procedure.Context))
                {
                    return false;
                }
            }

            procedure.Context.Environment.MachineAccess = schedulerController.MachineAccess;
            return procedure.Script.Validate(procedure.Context);
        }

        /// <summary>
        /// A missing context is an error, but a missing environment gives an empty list. A
        /// procedure with a context but no environment therefore reports no parameters rather than
        /// failing.
        /// </summary>
        public List<IParameterDescription> GetProcedureParameterDescriptions (IProcedure procedure)
        {
            CheckPreconditions();
            if (procedure == null)
                throw new ArgumentNullException("procedure");
            if (procedure.Context == null)
                throw new PalInvalidOperationException(string.Format("Missing context information in procedure '{0}'", procedure.Name));

            try
            {
                if (procedure.Context.Environment == null)
                    return new List<IParameterDescription> ();
                return procedure.Context.Environment.ModuleEntryProcedure;
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetProcedureParameterDescriptions");
            }
        }

        /// <summary>
        /// Access-denied and operation-failed exceptions reach the caller unchanged. Other
        /// PalExceptions are wrapped.
        /// </summary>
        public SampleExecutionInformation CurrentlyRunningSample(string clientId)
        {
            CheckPreconditions(clientId);
            
            try
            {
                return schedulerController.CurrentlyRunningSample(clientId);
            }
            catch (PalAccessDeniedException)
            {
                throw;
            }
            catch (PalOperationFailedException)
            {
                throw;
            }
            catch (PalException e)
            {
                throw HandleInternalError(e, "CurrentlyRunningSample");
            }
        }

        #endregion

        /// <summary>
        /// Set only in the constructor and never null afterwards.
        /// </summary>
        private readonly SchedulerController schedulerController;
        /// <summary>
        /// Shared by all instances and named after the full type name. The static logging helpers
        /// above use it.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger(typeof(LocalSchedulerService).FullName);

        /// <summary>
        /// The timing-information members below store per-method timing data keyed by method name
        /// and hash. They all require a running scheduler and non-empty name and hash.
        /// </summary>
        public int GetNumberOfStoredTimingInfos()
        {
            CheckPreconditions();
            try
            {
                return schedulerController.GetNumberOfStoredTimingInfos();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "GetNumberOfStoredTimingInfos");
            }
        }

        /// <summary>
        /// Not logged. Returns whatever the controller holds for the name and hash pair.
        /// </summary>
        public ISampleTimingInformation ReadTimingInformationData(string methodName, string methodHash)
        {
            CheckPreconditions();
            CheckStringPrecondition(methodName, "methodName");
            CheckStringPrecondition(methodHash, "methodHash");
            try
            {
                return schedulerController.ReadTimingInformationData(methodName, methodHash);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "ReadTimingInformationData");
            }
        }

        public void WriteTimingInformationData(string methodName, string methodHash, ISampleTimingInformation sampleTimingInformationData)
        {
            CheckPreconditions();
            CheckStringPrecondition(methodName, "methodName");
            CheckStringPrecondition(methodHash, "methodHash");
            if (sampleTimingInformationData == null)
                throw new ArgumentNullException("sampleTimingInformationData");
            // Only the method name is logged, not the hash or the timing data. This format call
            // uses the current culture.
            LogMethodCall("WriteTimingInformationData", string.Format("methodName={0}", methodName));
            try
            {
                schedulerController.WriteTimingInformationData(methodName, methodHash, sampleTimingInformationData);
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "WriteTimingInformationData");
            }
        }

        /// <summary>
        /// Removes one entry, identified by the same name and hash pair used to write it.
        /// </summary>
        public void DeleteTimingInformationData(string methodName, string methodHash)
        {
            CheckPreconditions();
            CheckStringPrecondition(methodName, "methodName");
            CheckStringPrecondition(methodHash, "methodHash");
            LogMethodCall("DeleteTimingInformationData", string.Format("methodName={0}", methodName));
            try
            {
               schedulerController.DeleteTimingInformationData(methodName, methodHash);
                
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "DeleteTimingInformationData");
            }
        }

        /// <summary>
        /// Clears every stored timing entry in one controller call. The call is logged but no
        /// finish entry is written.
        /// </summary>
        public void DeleteAllTimingInformationData()
        {
            CheckPreconditions();
            LogMethodCall("DeleteAllTimingInformationData");
            try
            {
                schedulerController.DeleteAllTimingInformationData();
            }
            catch (PalException exception)
            {
                throw HandleInternalError(exception, "DeleteAllTimingInformationData");
            }
        }

    }
}
