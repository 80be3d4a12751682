/*
 * Runs one batch of jobs on an ExecutionEngine and steers it from the engine's, the samples' and
 * the machine signals' events. Run registers sample events, takes the robot lock and starts the
 * engine and the signal collector. Finished action blocks then drive job completion, preponing
 * through the JitterTherapist and schedule notifications, while signal events attach inject and
 * ready signals to jobs. The batch ends through CleanupAfterBatchFinished, or through
 * OnTimingRunFinished for timing runs: both stop execution, reset the robot, return the lock,
 * unregister sample events and clear the schedule. currentBatch, executionEngine and the volatile
 * flags are shared by all handlers, so Run must come before the status queries, aborts and stops,
 * which read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Helper;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;
using NLog;
using Telbezo.Palplus.SampleLibrary.Visitors;
using Telbezo.Palplus.Base.Exceptions;

namespace Telbezo.Palplus.Scheduler.Execution
{
  /// <summary>
  /// Holds a single current batch: Run and Continue replace currentBatch, and StartExecution
  /// replaces executionEngine, which every handler below reads.
  /// </summary>
  internal class ScheduleExecutor : BatchExecutor
  {
    private readonly static Logger logger = LogManager.GetLogger(typeof (ScheduleExecutor).FullName);
    
    /// <summary>
    /// Slack in seconds. A non-excluded action block must finish more than 5 s faster than planned,
    /// or a job must be done more than 5 s before its EndTime, before IsAheadOfSchedule asks for a
    /// prepone.
    /// </summary>
    public const int RecalculationThreshold = 5;
    public const int CachedInfoRejectionThreshold = 33;
    
    /// <summary>
    /// Re-entry guard for CleanupAfterBatchFinished, which both OnJobFinished and
    /// OnSampleTerminated can reach.
    /// </summary>
    private volatile bool isResetting = false;
    private volatile bool isPaused = false;
    /// <summary>
    /// Set while OnErrorOccured runs AbortAll, so errors raised during that abort do not start a
    /// second abort.
    /// </summary>
    private volatile bool isHandlingOnError = false;
    /// <summary>
    /// Set when jobs are removed or a sample ends abnormally; OnExecutionEngineStopped sends the
    /// deferred schedule update and clears it.
    /// </summary>
    private volatile bool scheduleChanged = false;

    /// <summary>
    /// Handlers copy this into a local before use, so one handler call works on a single batch even
    /// if Run replaces it meanwhile.
    /// </summary>
    private Batch currentBatch;
    private readonly Guid schedulerClientId;
    private readonly IScheduleEventNotifier scheduleEventController;
    private readonly ICleanupControl cleanupController;

    /// <summary>
    /// Null until the first StartExecution, which is why AbortSamples checks it before use.
    /// </summary>
    private ExecutionEngine executionEngine;
    private readonly JitterTherapist jitterTherapist;
    /// <summary>
    /// Built lazily per batch by the JitterTherapist property and reset to null in Run.
    /// </summary>
    private IJitterStrategy jitterTherapyWithBuffer;
    private IJitterStrategy jitterTherapyWithoutBuffer;
    
    /// <summary>
    /// Shared with the analyzer and the activity scheduler; cleared and started in StartExecution,
    /// stopped in StopExecution.
    /// </summary>
    private readonly SignalEventCollector signalEventCollector;
    private readonly SampleExecutionAnalyzer sampleExecutionAnalyzer;
    
    public event EventHandler<BatchEventArgs> TimingRunFinished;
    public event EventHandler<JobEventArgs> JobFinished;

    private readonly IResourceLocking lockController;
    private readonly ActivityScheduler activityScheduler;
        
    /// <summary>
    /// Only wires the helpers together; nothing runs and no lock is taken until Run.
    /// </summary>
    public ScheduleExecutor( Guid schedulerClientId, IScheduleEventNotifier scheduleEventNotifier
                           , IEnumerable<Resource> availableResources, IMachineLayerAccess machineLayerAccess, ICleanupControl cleanupController
                           , IResourceLocking lockController)
    {
      this.schedulerClientId = schedulerClientId;
      this.scheduleEventController = scheduleEventNotifier;
      this.cleanupController = cleanupController;
      this.lockController = lockController;
      signalEventCollector = new SignalEventCollector(this.schedulerClientId, machineLayerAccess);
      sampleExecutionAnalyzer = new SampleExecutionAnalyzer(machineLayerAccess, signalEventCollector);

      jitterTherapist = new JitterTherapist(availableResources);

      activityScheduler = new ActivityScheduler( machineLayerAccess, signalEventCollector);
    }

    /// <summary>
    /// Order matters: sample events are registered before the engine starts so no early state
    /// change is missed, and the lock is held before any action block runs.
    /// </summary>
    public override void Run (Batch batch)
    {
      IsRunning = true;

      currentBatch = batch;
      // The jitter strategies work on the jobs of the batch, so each batch gets its own.
      jitterTherapyWithBuffer = null;
      jitterTherapyWithoutBuffer = null;
      // The batch is given the same activity scheduler that StartExecution starts and
      // StopExecution shuts down.
      currentBatch.ActivityScheduler = activityScheduler;

      RegisterSampleEvents(batch.Samples);

      // Returned again in OnTimingRunFinished or CleanupAfterBatchFinished.
      AcquireLock();

      StartExecution();
      // Read after Start so the batch clock matches the engine's; GetSequenceStatus turns job
      // second offsets into times from this value.
      batch.StartTime = executionEngine.StartTime;
    }
    
    /// <summary>
    /// Unlike Run, does not reset the jitter strategies, register sample events, take the lock or
    /// set StartTime; it only builds and starts a new engine for the given batch.
    /// </summary>
    public void Continue(Batch batch)
    {
      IsRunning = true;

      currentBatch = batch;

      StartExecution();
    }
    
    public override void AbortAll()
    {
      AbortAll(AbortOrigin.User);
    }

    /// <summary>
    /// The predicate job != null selects every job in the batch.
    /// </summary>
    public override void AbortAll(AbortOrigin origin)
    {
      AbortSamples(job => job != null, origin);
    }

    public override void AbortByClientId(string clientId)
    {
      AbortSamples(job => job.AssociatedSample.Context.ClientId == clientId);
    }

    public override void AbortByRolename(string roleName)
    {
      AbortSamples(job => job.AssociatedSample.Context.ClientRoleName == roleName);
    }

    public override void StopByClientId(string clientId)
    {
      Batch batch = currentBatch;

      // Only jobs after the last running job are stopped. If nothing is running, all queued
      // jobs of the client are stopped.
      Job currentRunningJob = batch.Jobs.LastOrDefault(job => job.AssociatedSample.State == SampleState.Running);

      // Example: with jobs [A, B, C] where B is the last running one, currentIndex is 1 and
      // StopSamples starts at index 2, leaving A and B untouched.
      int currentIndex = batch.Jobs.IndexOf(currentRunningJob);
        
      StopSamples(clientId, currentIndex + 1);
    }

    public bool IsPaused
    {
      get { return isPaused; }
    }

    /// <summary>
    /// Returns SampleExecutionStatus.Empty unless a batch is set and IsRunning is true. An empty
    /// clientId selects every job, and each SampleStateInfo carries the requested clientId as
    /// given, even when empty.
    /// </summary>
    public override SampleExecutionStatus GetExecutionStatus(string clientId)
    {
      SampleExecutionStatus status = SampleExecutionStatus.Empty;
      
      Batch batch = currentBatch;

      if (batch != null && IsRunning)
      {
        List<SampleStateInfo> sampleStates = new List<SampleStateInfo>();
        Predicate<Job> matchFilter;
        if (String.IsNullOrEmpty(clientId))
        {
          matchFilter = job => job != null;
        }
        else
        {
          matchFilter = job => job.AssociatedSample.Context.ClientId == clientId;
        }

        foreach (Job job in batch.Jobs.FindAll(matchFilter))
        {
          SampleStateInfo sampleInfo = new SampleStateInfo
          {
            ClientId = clientId,
            SampleId = job.AssociatedSample.SampleId,
            State = job.AssociatedSample.State,
          };

          sampleStates.Add(sampleInfo);
        }

        // Reading JitterTherapist here may build the jitter strategy for the batch; the block ids
        // are copied into a new list for the caller.
        status = new SampleExecutionStatus
        {
          IsRunning = true,
          JitteringActionBlocks = new List<Int32>(JitterTherapist.JitteringActionBlockIds),
          ExecutionStartTime = executionEngine.StartTime,
          SampleStates = sampleStates
        };

        
      }

      return status;
    }

    /// <summary>
    /// Returns null when no batch is running or no job matches the client. Job StartTime and
    /// EndTime are second offsets from batch.StartTime. Once the timing run has finished, its job
    /// time is added to every offset.
    /// </summary>
    public override SequenceStatus GetSequenceStatus(string clientId)
    {

      Batch batch = currentBatch;

      if (batch != null && IsRunning)
      {

        Predicate<Job> matchFilter = job => job != null;
        if (!string.IsNullOrEmpty(clientId))
        {
          matchFilter = job => job.AssociatedSample.Context.ClientId == clientId;
        }


        List<Job> jobs = batch.Jobs.FindAll(matchFilter);

        if (jobs.Any())
        {

          // Example: batch start 10:00:00, last job EndTime 3600 and a finished 600 s timing run
          // give an EndTime of 11:10:00.
          Double timingRunTime = batch.TimingRunFinished ? batch.TimingRunJobTime.TotalSeconds : 0.0d;


          // The current sample is the first running job among the filtered jobs. The next sample
          // is simply the following filtered job in list order.
          Job workingJob = jobs.FirstOrDefault(job => job.AssociatedSample.State == SampleState.Running);

          var index = jobs.IndexOf(workingJob);
          Job nextJob = null;

          // With no running job, index is -1 and NextSample stays Empty.
          if ((index > -1) && (index + 1 < jobs.Count))
          {
            nextJob = jobs.ElementAt(index + 1);
          }

          Job lastJob = jobs.LastOrDefault();

          int end = 0;

          if (lastJob != null)
          {
            end = lastJob.EndTime;
          }

          SequenceStatus status = new SequenceStatus();
          status.StartTime = batch.StartTime;
          status.EndTime = batch.StartTime.AddSeconds(end + timingRunTime);
          status.CurrentSample = SampleStateInfo.Empty;
          status.NextSample = SampleStateInfo.Empty;

          if (workingJob != null)
          {

            status.CurrentSample = new SampleStateInfo()
            {
              SampleId = workingJob.AssociatedSample.SampleId,
              ClientId = workingJob.AssociatedSample.Context.ClientId,
              State = workingJob.AssociatedSample.State,
              StartTime = batch.StartTime.AddSeconds(workingJob.StartTime + timingRunTime),
              EndTime = batch.StartTime.AddSeconds(workingJob.EndTime + timingRunTime),
            };
          }

          if (nextJob != null)
          {
            status.NextSample = new SampleStateInfo()
            {
              SampleId = nextJob.AssociatedSample.SampleId,
              ClientId = nextJob.AssociatedSample.Context.ClientId,
              State = nextJob.AssociatedSample.State,
              StartTime = batch.StartTime.AddSeconds(nextJob.StartTime + timingRunTime),
              EndTime = batch.StartTime.AddSeconds(nextJob.EndTime + timingRunTime),
            };
          }


          return status;
        }
      }

      return null;
    }

    public void DeleteSchedule()
    {
      ClearSchedule();
    }
    
    /// <summary>
    /// Handlers are attached before Start so ExecutionStarted and early block events reach this
    /// class. The collector is cleared first so signals from an earlier run are not matched to this
    /// batch.
    /// </summary>
    private void StartExecution()
    {
      logger.Info(string.Format("Starting execution of batch with {0} jobs.", currentBatch.Jobs.Count));

      executionEngine = new ExecutionEngine(currentBatch.Jobs.ActionBlocks);
      executionEngine.ActionBlockStarted           += OnActionBlockStarted;
      executionEngine.ActionBlockFinished          += OnActionBlockFinished;
      executionEngine.ActionBlockTimingJittered    += OnActionBlockTimingJittered;
      executionEngine.ExecutionStarted             += OnExecutionEngineStarted;
      executionEngine.ExecutionStopped             += OnExecutionEngineStopped; 
      executionEngine.ErrorOccured                 += OnErrorOccured;
      
      signalEventCollector.Clear();
      signalEventCollector.SignalEventOccured += OnSignalEventOccured;
      signalEventCollector.Start();

      activityScheduler.Startup();

      executionEngine.Start();
    }

    /// <summary>
    /// Engine handlers are detached only when the engine was still running; the collector and the
    /// activity scheduler are stopped in either case.
    /// </summary>
    private void StopExecution()
    {
      if (executionEngine.IsRunning)
      {
        executionEngine.Stop();

        executionEngine.ActionBlockStarted           -= OnActionBlockStarted;
        executionEngine.ActionBlockFinished          -= OnActionBlockFinished;
        executionEngine.ActionBlockTimingJittered    -= OnActionBlockTimingJittered;
        executionEngine.ExecutionStarted             -= OnExecutionEngineStarted;
        executionEngine.ExecutionStopped             -= OnExecutionEngineStopped; 
        executionEngine.ErrorOccured                 -= OnErrorOccured;
      }

      signalEventCollector.SignalEventOccured -= OnSignalEventOccured;
      signalEventCollector.Stop();

      activityScheduler.Shutdown();
    }
    
    private JitterTherapist JitterTherapist
    {
      get
      {
        // The strategy is chosen on every access from BufferTime. Each strategy is built once per
        // batch, on the Jobs of the batch run, and then reused.
        if (SchedulerSettings.Instance().ReadSettings().BufferTime > 0)
        {
          if (jitterTherapyWithBuffer == null)
          {
            jitterTherapyWithBuffer = new JitterTherapyWithBuffer(currentBatch.Jobs);
          }
          jitterTherapist.JitterStrategy = jitterTherapyWithBuffer;
        }
        else
        {
          if (jitterTherapyWithoutBuffer == null)
          {
            jitterTherapyWithoutBuffer = new JitterTherapyWithoutBuffer(currentBatch.Jobs);
          }
          jitterTherapist.JitterStrategy = jitterTherapyWithoutBuffer;
        }
        return jitterTherapist;
      }
    }
    
    /// <summary>
    /// A job counts as started only when the first action block of its job starts and that block's
    /// StartTime is 0.
    /// </summary>
    private void OnActionBlockStarted (object sender, ActionBlockStatusEventArgs args)
    {
      logger.Info(string.Format(CultureInfo.InvariantCulture, "Started {0}", args.ActionBlock.ToLogString()));

      ActionBlock actionBlock = args.ActionBlock;
      if (actionBlock.StartTime == 0 && actionBlock.AssociatedJob.ActionBlocks.IndexOf(actionBlock) == 0)
      {
        OnJobStarted(args.ActionBlock.AssociatedJob, args.TimeStamp);
      }

      NotifyActionBlockStarted(args.ActionBlock.Id, args.TimeStamp);
    }

    /// <summary>
    /// Compares the block's real run time with its planned duration without jitter. Example: a run
    /// of 42.3 s against Duration 60 and JitterTime 0 gives ceil(42.3) - 60 = -17, below -5, so a
    /// prepone is considered.
    /// </summary>
    private void OnActionBlockFinished (object sender, ActionBlockStatusEventArgs args)
    {
      var stopWatch   = Stopwatch.StartNew();

      ActionBlock finishedActionBlock = args.ActionBlock;
    
      double elapsedTimeForLastActionBlock = finishedActionBlock.ExecutionStopTime.ToUniversalTime()
                                                                .Subtract(finishedActionBlock.ExecutionStartTime.ToUniversalTime()).TotalSeconds;
      // A block is treated as lasting at least 1 s, even when it finished almost at once.
      double currentAbDuration = Math.Max(1, elapsedTimeForLastActionBlock);
      double actionBlockDurationDifference = Math.Ceiling(currentAbDuration) - (finishedActionBlock.Duration - finishedActionBlock.JitterTime);
      // Both times are converted to UTC before subtracting, so local and UTC values are not mixed.
      var elapsedTime = args.TimeStamp.ToUniversalTime() - executionEngine.StartTime.ToUniversalTime();
      
      finishedActionBlock.State = ActionBlockState.Finished;

      string logMessage = finishedActionBlock.Type == ActionBlockType.Delimiter
        ? string.Format(CultureInfo.InvariantCulture, "Finished {0}.", finishedActionBlock.ToLogString())
        : string.Format(CultureInfo.InvariantCulture, "Finished {0}. RunningTime ={1}s. JitterTime={2}s. NewDuration={3}s. DurationDiff={4}", 
                 finishedActionBlock.ToLogString(), elapsedTimeForLastActionBlock, finishedActionBlock.JitterTime, currentAbDuration, actionBlockDurationDifference);
      logger.Info(logMessage);

      // OnJobFinished deletes the job from the batch before the prepone below, so the prepone
      // works on the remaining jobs.
      if (finishedActionBlock.AssociatedJob.IsDone)
      {
        OnJobFinished(finishedActionBlock.AssociatedJob, args.TimeStamp);
      }

      if (IsAheadOfSchedule(finishedActionBlock, elapsedTime, actionBlockDurationDifference))
      {
        JitterTherapist.Prepone(finishedActionBlock, elapsedTime, currentBatch);

        NotifyScheduleUpdated();
      }

      // check if sample is aborting status 
      if (finishedActionBlock.AssociatedJob.AssociatedSample.State != SampleState.Aborting)
      {
        NotifyActionBlockFinished(finishedActionBlock.Id, args.TimeStamp);
      }

      // Only blocks the therapist is tracking as jittering end their jitter here, after the finish
      // has been reported.
      if (JitterTherapist.Contains(finishedActionBlock.Id))
      {
        JitterTherapist.HandleJitterEnd(finishedActionBlock, elapsedTime, currentBatch);
        NotifyScheduleUpdated();
      }

      stopWatch.Stop();
      logger.Debug(string.Format("OnActionBlockFinished() took {0} ms.", stopWatch.ElapsedMilliseconds));
    }

    /// <summary>
    /// True in two cases. In the first, the job's last block is done and elapsed + 5 &lt; job
    /// EndTime, for example 100 + 5 &lt; 110. In the second, the block ran more than 5 s faster
    /// than planned, is not a Delimiter, Analyze or ExecutionUnitPreWash block, and its sample is
    /// not aborting.
    /// </summary>
    private bool IsAheadOfSchedule(ActionBlock finishedActionBlock, TimeSpan elapsedTime, double durationDifference)
    {
      bool jobIsTooEarlyOnLastActionBlock = finishedActionBlock.AssociatedJob.IsDone && elapsedTime.TotalSeconds + RecalculationThreshold < finishedActionBlock.AssociatedJob.EndTime;

      bool prepone = durationDifference < -RecalculationThreshold
                  && !(finishedActionBlock.Type == ActionBlockType.Delimiter
                  || finishedActionBlock.Type == ActionBlockType.Analyze
                  || finishedActionBlock.Type == ActionBlockType.ExecutionUnitPreWash)
                  && !(finishedActionBlock.AssociatedJob.AssociatedSample.State == SampleState.Aborting);

      return jobIsTooEarlyOnLastActionBlock || prepone;
    }

    private void HandleActionBlockJitterEvent(ActionBlock jitteringActionBlock, TimeSpan elapsedTime)
    {
      JitterTherapist.HandleJitterBegin(jitteringActionBlock, elapsedTime, currentBatch);
    }

    /// <summary>
    /// NotifyActionBlockDelayed is sent only while the therapist does not yet track the block;
    /// HandleJitterBegin runs on every jitter event.
    /// </summary>
    private void OnActionBlockTimingJittered (object sender, ActionBlockStatusEventArgs args)
    {
      TimeSpan elapsedTime = executionEngine.ElapsedTime;

      if (!JitterTherapist.Contains(args.ActionBlock.Id))
      {
        scheduleEventController.NotifyActionBlockDelayed(args.ActionBlock.Id, args.TimeStamp);
      }

      HandleActionBlockJitterEvent(args.ActionBlock, elapsedTime);
    }

    private void OnExecutionEngineStarted (object sender, ScheduleExecutionEventArgs args)
    {
      scheduleEventController.NotifyExecutionStarted(args.TimeStamp);
    }

    /// <summary>
    /// A schedule change recorded while running is sent now, once, and the flag is cleared.
    /// </summary>
    private void OnExecutionEngineStopped (object sender, ScheduleExecutionEventArgs args)
    {
      scheduleEventController.NotifyExecutionStopped(args.TimeStamp);

      if (scheduleChanged)
      {
        NotifyScheduleUpdated();
        scheduleChanged = false;
      }
    }

    /// <summary>
    /// The guard is reset after AbortAll returns, so a later, separate error triggers a new abort.
    /// </summary>
    private void OnErrorOccured (object sender, EventArgs e)
    {
      if (!isHandlingOnError)
      {
        isHandlingOnError = true;
        logger.Error("Aborting all samples due to a system-intrinsic error!");
        AbortAll(AbortOrigin.Error);
        isHandlingOnError = false;
      }
    }
    
    /// <summary>
    /// Records the sample's start. The next queued job's time is taken relative to this job.
    /// Example: StartTime 100 and 400 with a start at 10:00:00 give 10:05:00.
    /// </summary>
    private void OnJobStarted (Job job, DateTime timestamp)
    {
      job.AssociatedSample.Context.ExecutionStartTime = timestamp;

      string logMessage = string.Format("Job.{0} started at {1}", job.AssociatedSample.SampleId, timestamp.ToLongTimeString());
      if (job.DoTimingRun)
      {
        logMessage = string.Format("Job.{0} timing run started at {1}", job.AssociatedSample.SampleId, timestamp.ToLongTimeString());
      }
      logger.Info(logMessage);

      Job nextQueuedJob = currentBatch.Jobs.FindAfter(job);
      if (nextQueuedJob != null)
      {
        logger.Info("Next queued job.{0} starts at {1}: {2}", nextQueuedJob.AssociatedSample.SampleId,
          timestamp.AddSeconds(nextQueuedJob.StartTime - job.StartTime).ToLongTimeString(), nextQueuedJob.ToLogString(true));
      }
    }
    
    /// <summary>
    /// The job is cleaned up and deleted from the batch before anything else, so the logged count
    /// excludes it. In a timing run, the timing-run job ends the run whether or not it was aborted,
    /// another job ends it only when aborted, and a normally finished other job does nothing more.
    /// Outside a timing run, finished jobs are announced and may finish the batch.
    /// </summary>
    private void OnJobFinished (Job job, DateTime timestamp)
    {
      job.AssociatedSample.Context.ExecutionEndTime = timestamp;
      CleanupJob(job);
      DeleteJob(job);

      Batch batch = currentBatch;

      logger.Info(string.Format("Job.{0} finished at {1}. Sample.State={3}; CurrentBatch.Jobs.Count={2}.", job.Id, timestamp.ToLongTimeString(), batch.Jobs.Count, job.AssociatedSample.State));

      if (batch.TimingRun)
      {
        if (job.DoTimingRun)
        {
          // TimingRunTime is the measured inject-to-ready time, while TimingRunJobTime is the
          // planned job duration that GetSequenceStatus adds to later offsets.
          TimeSpan timingRunTime = sampleExecutionAnalyzer.GetInjectedToReadyTime(job.AssociatedSample);

          batch.TimingRunTime = timingRunTime;
          batch.TimingRunJobTime = TimeSpan.FromSeconds(job.Duration);

          logger.Info(string.Format("Job.{0} timing run ended at {1} {2}. Inject-To-Ready time={3}s.", job.Id, timestamp.ToLongTimeString(),
                                     job.WasAborted ? "with failure" : "successfully", timingRunTime.TotalSeconds));

          // An aborted timing-run job still ends the timing run, but JobFinished is not raised for
          // it.
          if (!job.WasAborted)
          {
            NotifyJobFinished(job);
          }

          OnTimingRunFinished(job);
        }
        else
        {
          if (job.WasAborted)
          {
            logger.Info(string.Format("Job.{0} timing run ended at {1} with failure.", job.Id, timestamp.ToLongTimeString()));

            OnTimingRunFinished(job);
          }
        }
      }
      else
      {
        NotifyJobFinished(job);

        if (IsBatchFinished(batch))
        {
          CleanupAfterBatchFinished(batch);
        }
      }
    }

    /// <summary>
    /// Calls Set on the sample's WaitInWaitOverlap when a sample and that object are present.
    /// </summary>
    private static void CleanupJob(Job job)
    {
      if (job.AssociatedSample != null && job.AssociatedSample.Context.Environment.WaitInWaitOverlap != null)
      {
        job.AssociatedSample.Context.Environment.WaitInWaitOverlap.Set();
      }
    }

    /// <summary>
    /// Both conditions are needed: no job left in the batch and the batch's own IsFinished flag
    /// set.
    /// </summary>
    private bool IsBatchFinished(Batch batch)
    {
      int jobCount = batch.Jobs.Count;
      bool isFinished = batch.IsFinished;
      
      logger.Info("IsBatchFinished: Number of jobs: {0}; is batch finished: {1}", jobCount, isFinished);

      return jobCount == 0 && isFinished;
    }

    /// <summary>
    /// The full teardown of robot reset, lock return and event unregistering happens only when the
    /// timing run failed or the batch is finished. Otherwise the lock and sample registrations are
    /// kept. The schedule is cleared in both cases. The finally block raises TimingRunFinished and
    /// clears IsRunning even if teardown throws.
    /// </summary>
    private void OnTimingRunFinished (Job job)
    {
      var batch = currentBatch;
      try
      {
        StopExecution();

        if (batch.TimingRunFailed || IsBatchFinished(batch))
        {
          ISample sample = job.AssociatedSample;
          if (sample != null && sample.Context.SchedulerSettings.AutomaticResetOnAbort)
          {
            CleanupAfterSample(sample);
          }

          ResetRobot(batch);
          
          ReturnLock();

          UnregisterSampleEvents(batch.Samples);
        }

        ClearSchedule();
      }
      finally
      {
        NotifyTimingRunFinished(batch);
        IsRunning = false;
      }
    }
    
    /// <summary>
    /// Does nothing when the sample suppresses cleanup. A still-pending abort request is reset
    /// before ResetAfterSample is called.
    /// </summary>
    private static void CleanupAfterSample(ISample sample)
    {
      if (!sample.SuppressAnyCleanupAndReset)
      {
        if (sample.Context.Environment.AbortRequested)
        {
          logger.Info("Cleanup after sample called but an abort-request is still pending - resetting abort");
          sample.Context.Environment.AbortRequest = AbortRequest.NotAborted;
        }

        sample.Context.SchedulerController.Cleanup.ResetAfterSample(sample.Context);
      }
    }

    /// <summary>
    /// Timing-run batches end through OnTimingRunFinished, so only normal batches are checked for
    /// completion here; the sample is disposed afterwards in both cases.
    /// </summary>
    private void OnSampleTerminated (ISample sample)
    {
      if (sample.IsTerminated)
      {
        var batch = currentBatch;

        if (!batch.TimingRun)
        {
          if (IsBatchFinished(batch))
          {
            CleanupAfterBatchFinished(batch);
          }
        }

        sample.Dispose();
      }
    }

    /// <summary>
    /// Aborted, crashed and error states, and Finished after a script exception, end the job
    /// through Finish(true).
    /// </summary>
    private void OnSampleStateChanged (ISample sample, SampleState oldState, SampleState newState, DateTime timestamp)
    {
      if ((newState == SampleState.Aborted) 
        || (newState == SampleState.Crashed)
        || (newState == SampleState.Error)
        || (newState == SampleState.Finished && sample.Context.Environment.ExceptionRaisedFromScript))
      {
        sample.Context.Environment.Job.Finish(true);
      }

      Batch batch = currentBatch;

      // After an abnormal end, if nothing is running and the next job would start more than 5 s
      // from now, all queued jobs are moved earlier. Example: elapsed 200 s and next StartTime 500
      // give preponeSeconds 300, so the next job starts at 200. Jobs are found by comparing job.Id
      // with sample.SampleId.
      if (newState == SampleState.Aborted || newState == SampleState.Error || newState == SampleState.Aborting || newState == SampleState.Crashed)
      {
        Job currentJob = batch.Jobs.FirstOrDefault(job => job.Id == sample.SampleId);
        if (currentJob != null)
        {
          int nextJobIndex = batch.Jobs.IndexOf(currentJob) + 1;
          if (nextJobIndex > 0 && nextJobIndex < batch.Jobs.Count)
          {
            Job nextJob = batch.Jobs.ElementAt(nextJobIndex);
            var elapsedTime =    ((DateTime.Now).ToUniversalTime() - (executionEngine.StartTime).ToUniversalTime()).TotalSeconds;
            int numberOfRunningJobs = batch.Jobs.Match(job => job.AssociatedSample.State == SampleState.Running);
            
            if (numberOfRunningJobs == 0 && nextJob.StartTime > elapsedTime + 5)
            {
              Job firstQueuedJob = batch.Jobs.FirstOrDefault(job => job.AssociatedSample.State == SampleState.Queued);
              // The prepone happens only when the next job in list order is also the first queued
              // job.
              if (firstQueuedJob != null && firstQueuedJob.Id == nextJob.Id)
              {
                int preponeSeconds = Math.Max(0, firstQueuedJob.StartTime - (int)elapsedTime);
                IEnumerable<Job> queuedJobs = batch.Jobs.FindAll(job => job.AssociatedSample.State == SampleState.Queued);
                if (batch.Jobs.Match(job => job.AssociatedSample.State == SampleState.Running) == 0)
                {
                  PreponeJobs(queuedJobs, preponeSeconds);
                  NotifyScheduleUpdated();
                }
              }
            }
          }
        }

        // Set even when nothing was preponed, so the engine's stop event still sends a schedule
        // update.
        scheduleChanged = true;
      }

      // Final states are logged and evaluated for incubation and inject-to-ready times.
      if (SampleHelperMethods.IsFinal(newState))
      {
        logger.Info(string.Format("Sample.{0}.State={1}. CurrentBatch.Jobs.Count={2}.", sample.SampleId, sample.State, batch.Jobs.Count));

        EvaluateSampleExecution(sample);
      }
    }

    private void OnExecutionLogClosing(ISample sample)
    {
      ExecutionLoggerHelper.LogSmartToolsParameterValues(sample);
    }

    /// <summary>
    /// Assigns a machine signal to one job. Candidates are batch jobs whose StartTime lies before
    /// the signal's offset from engine start, plus the therapist's preserved jobs. A ready signal
    /// finishes the running Analyze block of a job that already has an inject signal. An inject
    /// signal goes to the first job without one that has a started WaitForReady, ExecutionUnitRun
    /// or WaitForInject block, tried in that order. The first match stops the search.
    /// </summary>
    private void OnSignalEventOccured (object sender, SignalEventArgs e)
    {
      var stopwatch = Stopwatch.StartNew();
      try
      {
        bool signalAssigned = false;
        
        var timestamp = e.SignalEvent.Timestamp.ToUniversalTime();
        double elapsedTime = timestamp.Subtract(executionEngine.StartTime.ToUniversalTime()).TotalSeconds;

        List<Job> runningJobs = currentBatch.Jobs.ToList().Where(job => job.StartTime < elapsedTime).ToList();
        IEnumerable<Job> preservedRunningJobs = JitterTherapist.PreservedJobs.Where(job => job.StartTime < elapsedTime).ToList();
        runningJobs.AddRange(preservedRunningJobs);
        foreach (Job job in runningJobs)
        {
          string roleName = job.AssociatedSample.Context.ClientRoleName;
          IChromatograph chromatograph = job.AssociatedSample.Context.SchedulerController.ResourceAccess.GetChromatograph(roleName);

          MachineObjectReference injectSignalReceiver = chromatograph.GetInjectedSignal(e.SignalEvent.ObjectId);
          MachineObjectReference readySignalReceiver = chromatograph.Ready;

          if (readySignalReceiver == null)
          {
            logger.Warn(string.Format("{0}.Ready not is not configured.", roleName));
            // Later jobs may belong to another chromatograph, so they are still examined.
            continue;
          }

          // Ready is checked before inject, so a signal matching the Ready object is never
          // considered as an inject signal for the same job.
          if (readySignalReceiver.ObjectId.Equals(e.SignalEvent.ObjectId))
          {
            var analyzeRunningActionBlock = job.ActionBlocks.FirstOrDefault(ab => ab.Type == ActionBlockType.Analyze);
            // A ready signal is taken only by a job whose Analyze block is running and which has
            // already received its inject signal; otherwise the search goes on with the next job.
            if( analyzeRunningActionBlock == null || analyzeRunningActionBlock.IsRunning == false || job.AssociatedSample.Context.InjectedSignal == null)
            {
              continue;
            }
            analyzeRunningActionBlock.Finish();
            job.AssociatedSample.Context.ReadySignal = e.SignalEvent;
            logger.Info(string.Format("Ready Signal [{0}, {1}] assigned to sample {2} with role name {3}", 
              e.SignalEvent.ObjectId, e.SignalEvent.Timestamp, job.AssociatedSample.SampleId, job.AssociatedSample.Context.ClientRoleName));

            signalAssigned = true;
            break;
          }
          
          if (injectSignalReceiver == null)
          {
            logger.Warn(string.Format("No matching {0}.Injected signal found for [{1}, {2}]", roleName, e.SignalEvent.ObjectId, e.SignalEvent.Timestamp));
            // Here too the remaining jobs are still examined.
            continue;
          }

          if (injectSignalReceiver.ObjectId.Equals(e.SignalEvent.ObjectId) && job.AssociatedSample.Context.InjectedSignal == null)
          {
            signalAssigned = MarkSampleInjectedIfActionBlockExistsAndRuns(job, ActionBlockType.WaitForReady, e);
            if (!signalAssigned)
            {
              signalAssigned = MarkSampleInjectedIfActionBlockExistsAndRuns(job, ActionBlockType.ExecutionUnitRun, e);
            }
            if (!signalAssigned)
            {
              signalAssigned = MarkSampleInjectedIfActionBlockExistsAndRuns(job, ActionBlockType.WaitForInject, e);
            }
            if (signalAssigned) break;

          }
        }

        if (!signalAssigned)
        {
          logger.Warn(string.Format("Signal event [{0}, {1}] could not be assigned to a sample", e.SignalEvent.ObjectId, e.SignalEvent.Timestamp));
        }
      }
      catch (PalException pex)
      {
        logger.WarnException("An exception occured while processing a signal event.", pex);
      }
      finally
      {
        stopwatch.Stop();
        PerformanceLogger.LogTimeSpan("ScheduleExecutor.OnSignalEventOccured", "", stopwatch.Elapsed);
      }
    }

    /// <summary>
    /// Succeeds only when a block of the given type exists, has left the Created state and the
    /// sample has no inject signal yet. On failure it logs the reason and every block of the job at
    /// debug level.
    /// </summary>
    private static bool MarkSampleInjectedIfActionBlockExistsAndRuns(Job job, ActionBlockType expectedActionBlockType, SignalEventArgs signalEventArgs)
    {
      var actionBlock =  job.ActionBlocks.FirstOrDefault(ab => ab.Type == expectedActionBlockType);
      if (actionBlock != null && actionBlock.State != ActionBlockState.Created && job.AssociatedSample.Context.InjectedSignal == null)
      {
        logger.Info(string.Format("Inject Signal [{0} {1}] assigned to sample {2} with role name {3}",
                  signalEventArgs.SignalEvent.ObjectId, signalEventArgs.SignalEvent.Timestamp, job.AssociatedSample.SampleId, job.AssociatedSample.Context.ClientRoleName));
        job.AssociatedSample.Context.InjectedSignal = signalEventArgs.SignalEvent;
        return true;
      }

      string reason = actionBlock == null 
        ? expectedActionBlockType + " is NULL."
        : actionBlock.ToLogString() + ". " + job.AssociatedSample.SampleId + ".InjectedSignal=" + ( job.AssociatedSample.Context.InjectedSignal == null ? "null" : string.Format("[{0}, {1}]", job.AssociatedSample.Context.InjectedSignal.ObjectId, job.AssociatedSample.Context.InjectedSignal.Timestamp));
      logger.Debug(string.Format("Inject Signal [{0} {1}] could not be assigned to sample {2} because {3}", signalEventArgs.SignalEvent.ObjectId, signalEventArgs.SignalEvent.Timestamp, job.AssociatedSample.SampleId, reason ));

      foreach (var ab in job.ActionBlocks)
      {
        logger.Debug(string.Format("* {0}", ab.ToLogString()));
      }
      return false;
    }

    private void AcquireLock()
    {
      lockController.AcquireLock(SchedulerKind.Scheduler);
    }

    /// <summary>
    /// The lock is returned only when the scheduler still holds it, so calling this twice is
    /// harmless.
    /// </summary>
    private void ReturnLock()
    {
      if (lockController.HasRobotLock(SchedulerKind.Scheduler))
      {
        lockController.ReturnLock(SchedulerKind.Scheduler);
      }
    }
    
    /// <summary>
    /// Undone in UnregisterSampleEvents, which both teardown paths call.
    /// </summary>
    private void RegisterSampleEvents(IEnumerable<ISample> samples)
    {
      foreach (ISample sample in samples)
      {
        sample.SampleTerminated += OnSampleTerminated;
        sample.SampleStateChanged += OnSampleStateChanged;
        sample.ExecutionLogClosing += OnExecutionLogClosing;
      }
    }

    private void UnregisterSampleEvents(IEnumerable<ISample> samples)
    {
      foreach (ISample sample in samples)
      {
        sample.SampleStateChanged -= OnSampleStateChanged;
        sample.SampleTerminated -= OnSampleTerminated;
        sample.ExecutionLogClosing -= OnExecutionLogClosing;
      }
    }

    /// <summary>
    /// Clears the therapist first, then removes every job of the current batch.
    /// </summary>
    private void ClearSchedule()
    {
      JitterTherapist.Clear();
      currentBatch.Jobs.Clear();
      logger.Info("Schedule is cleaned.");
    }

    /// <summary>
    /// Without any lock, returns before touching settings. With a lock, the robot is reset only if
    /// ResetRobotWhenGoingIdle is set and no temporary suppression applies.
    /// TemporarySuppressResetRobot then acts once, because it is cleared and saved after every call
    /// that holds a lock.
    /// </summary>
    private void ResetRobot(Batch batch)
    {
      try
      {
        logger.Info("ResetRobot BEGIN");

        if (!lockController.HasAnyLock())
        {
          logger.Info("ResetRobot END (Has no lock)");
          return;
        }

        var settings = SchedulerSettings.Instance().ReadSettings();

        if (settings.ResetRobotWhenGoingIdle && !settings.TemporarySuppressResetRobot)
        {
          cleanupController.ResetRobot(batch);
        }
        else
        {
          logger.Info(String.Format("ResetRobot omitted because ResetRobotWhenGoingIdle={0} & TemporarySuppressResetRobot={1}", settings.ResetRobotWhenGoingIdle, settings.TemporarySuppressResetRobot));
        }

        settings.TemporarySuppressResetRobot = false;
        SchedulerSettings.Instance().WriteSettings(settings);
      }
      finally
      {
        logger.Info("ResetRobot END");
      }
    }

    /// <summary>
    /// Runs at most once per batch and never re-entrantly. The robot is reset while the lock is
    /// still held, and the lock is returned afterwards. The finally block announces the end and
    /// clears IsRunning even if a step throws. An early return skips the notification.
    /// </summary>
    private void CleanupAfterBatchFinished(Batch batch)
    {
      if (isResetting)
      {
        return;
      }

      if (batch.CleanupAfterBatchDone)
      {
        return;
      }

      isResetting = true;

      try
      {
        StopExecution();
        ResetRobot(batch);
        ReturnLock();
        UnregisterSampleEvents(batch.Samples);
        ClearSchedule();

        batch.CleanupAfterBatchDone = true;
      }
      finally
      {
        NotifyBatchFinished(batch);
        IsRunning = false;
        isResetting = false;
      }
    }

    /// <summary>
    /// Resources are released before the start time shifts and claimed again afterwards, so the
    /// allocation follows the new time.
    /// </summary>
    private void PreponeJobs(IEnumerable<Job> jobs, int preponeSeconds)
    {
      foreach (var job in jobs)
      {
        OverlappingMethods.DeallocateResources(job);
        job.StartTime = job.StartTime - preponeSeconds;
        OverlappingMethods.AllocateResources(job);
        logger.Debug(string.Format("Job.{0} preponed {1} s.", job.Id, preponeSeconds));
      }
    }

    private void AbortSamples (Predicate<Job> predicate)
    {
      AbortSamples(predicate, AbortOrigin.User);
    }

    /// <summary>
    /// The engine is paused while jobs are changed. When the predicate matches every job, pending
    /// jobs are removed without releasing resources; otherwise they are deleted with release.
    /// Running jobs are aborted, then all unfinished action blocks of the matched jobs are
    /// finished. Finally the engine stops if the batch is empty outside a timing run, else it
    /// restarts.
    /// </summary>
    private void AbortSamples (Predicate<Job> predicate, AbortOrigin origin)
    {
      if (executionEngine != null && executionEngine.IsRunning)
      {
        executionEngine.Pause();
      }

      var batch = currentBatch;

      JitterTherapist.HandleAbort(batch);

      var jobs = batch.Jobs.FindAll(predicate);

      if (jobs.Count() == batch.Jobs.Count)
      {
        RemovePendingJobs(jobs);
      }
      else
      {
        DeletePendingJobs(jobs);
      }
      
      AbortRunningJobs(jobs, origin);
      FinishJobs(jobs);

      logger.Info(string.Format("Abort predicate applies to {0} jobs. CurrentBatch.Jobs.Count={1}", jobs.Count(), batch.Jobs.Count));

      foreach (Job job in batch.Jobs.ToList())
      {
        logger.Info(string.Format("Unfinished job after abort: {0}", job.ToLogString(false)));
      }

      if (executionEngine != null)
      {
        if (batch.Jobs.Count == 0 && !batch.TimingRun)
        {
          executionEngine.Stop();
        }
        else
        {
          executionEngine.Restart();
        }
      }
    }

    private void StopSamples(string clientId, int startIndex)
    {
      Batch batch = currentBatch;
      
      // An out-of-range start, such as one past the last job, returns before the therapist is
      // touched.
      if (startIndex < 0 || startIndex >= batch.Jobs.Count)
      {
        return;
      }
      
      JitterTherapist.HandleAbort(batch);

      // Only the client's queued or resource-waiting jobs at or after startIndex are deleted;
      // running jobs continue.
      var jobs = batch.Jobs.FindAll(job => job.AssociatedSample.Context.ClientId == clientId &&
                                           (job.AssociatedSample.State == SampleState.Queued || job.AssociatedSample.State == SampleState.WaitingForResource));

      foreach (var job in jobs)
      {
        int index = batch.Jobs.IndexOf(job);
        if (index >= startIndex)
        {
          job.Delete();
        }
      }
    }

    private IEnumerable<Job> GetPendingJobs(IEnumerable<Job> jobs)
    {
      return jobs.Where(job => job.AssociatedSample.State == SampleState.Queued ||
                               job.AssociatedSample.State == SampleState.WaitingForResource);
    }
    
    private void RemovePendingJobs(IEnumerable<Job> jobs)
    {
      var toRemove = GetPendingJobs(jobs).ToArray();
      
      logger.Info(string.Format("Removing {0} pending jobs", toRemove.Count()));

      RemoveJobs(toRemove);
    }

    private void DeletePendingJobs (IEnumerable<Job> jobs)
    {
      var toRemove = GetPendingJobs(jobs).ToArray();
      
      logger.Info(string.Format("Deleting {0} pending jobs", toRemove.Count()));

      DeleteJobs(toRemove);
    }

    private void AbortRunningJobs (IEnumerable<Job> jobs, AbortOrigin origin)
    {
      var toAbort = jobs.Where(job => job.AssociatedSample.State == SampleState.Running).ToArray();
      
      logger.Info(string.Format("Aborting {0} running jobs", toAbort.Count()));

      if (origin != AbortOrigin.Error)
      {
        AbortJobs(toAbort);
      }
      else
      {
        AbortJobsOnError(toAbort);
      }
    }

    private void FinishJobs(IEnumerable<Job> jobs)
    {
      logger.Info(string.Format("Finishing {0} jobs.", jobs.Count()));

      foreach (var job in jobs)
      {
        FinishActionBlocks(job.ActionBlocks);
      }
    }

    private void FinishActionBlocks(IEnumerable<ActionBlock> actionBlocks)
    {
      foreach (var actionBlock in actionBlocks)
      {
        if (!actionBlock.IsFinished)
        {
          actionBlock.Finish();
        }
      }
    }

    private void DeleteJobs (IEnumerable<Job> jobs)
    {
      foreach (var job in jobs)
      {
        DeleteJob(job);
        job.Delete();
      }
    }

    /// <summary>
    /// Jobs are handled latest start first; AbortJobs and AbortJobsOnError use the same order.
    /// </summary>
    private void RemoveJobs (IEnumerable<Job> jobs)
    {
      foreach (var job in jobs.OrderByDescending(job => job.StartTime))
      {
        RemoveJob(job);
        job.Delete();
      }
    }

    private static void AbortJobs (IEnumerable<Job> jobs)
    {
      foreach (Job job in jobs.OrderByDescending(job => job.StartTime))
      {
        job.Abort();
      }
    }

    private static void AbortJobsOnError (IEnumerable<Job> jobs)
    {
      foreach (Job job in jobs.OrderByDescending(job => job.StartTime))
      {
        job.AbortOnError();
      }
    }

    /// <summary>
    /// Unlike RemoveJob, also releases the job's resources.
    /// </summary>
    private void DeleteJob (Job job)
    {
      OverlappingMethods.DeallocateResources(job);
      RemoveJob(job);
    }

    /// <summary>
    /// Removes the job from both the preserved list and the batch and marks the schedule as
    /// changed.
    /// </summary>
    private void RemoveJob (Job job)
    {
      JitterTherapist.PreservedJobs.Remove(job);
      currentBatch.Jobs.Remove(job);
      scheduleChanged = true;
    }

    /// <summary>
    /// A missing activity session yields an empty list; events are sorted by UTC timestamp.
    /// </summary>
    private IList<ActivityEventData> RetrieveActivityEvents(ISample sample)
    {
      IActivitySession activities = sample.Context.Environment.ActivitySession;

      var activityList = activities != null ? activities.GetActivityEvents().ToList() : new List<ActivityEventData>();
      activityList.Sort(CompareActivityEventByTimeStamp);

      return activityList;
    }

    /// <summary>
    /// Failures are only traced, so evaluation never stops state handling; inject-to-ready time is
    /// logged only for overlappable samples.
    /// </summary>
    private void EvaluateSampleExecution(ISample sample)
    {
      try
      {
        var activityList = this.RetrieveActivityEvents(sample);
        sampleExecutionAnalyzer.LogIncubationTime(sample, activityList);
      }
      catch (Exception ex)
      {
        logger.Trace("Could not evaluate incubation time: " + ex.Message);
      }

      if (sample.Context.Environment.IsOverlappable)
      {
        try
        {
          sampleExecutionAnalyzer.LogInjectedToReadyTime(sample);
        }
        catch (Exception ex)
        {
          logger.Trace("Could not evaluate analyzer run time: " + ex.Message);
        }
      }
    }

    private static int CompareActivityEventByTimeStamp(ActivityEventData event1, ActivityEventData event2)
    {
      return event1.TimeStamp.ToUniversalTime().CompareTo(event2.TimeStamp.ToUniversalTime());
    }

    private void NotifyScheduleUpdated()
    {
      scheduleEventController.NotifyScheduleUpdated(EventArgs.Empty);
    }

    private void NotifyTimingRunFinished(Batch batch)
    {
      if (TimingRunFinished != null)
      {
        TimingRunFinished(this, new BatchEventArgs(batch));
      }
    }

    private void NotifyJobFinished(Job finishedJob)
    {
      if (JobFinished != null)
      {
        JobFinished(this, new JobEventArgs(finishedJob));
      }
    }

    private void NotifyActionBlockStarted(int actionblockId, DateTime timestamp)
    {
      scheduleEventController.NotifyActionBlockStarted(actionblockId, timestamp);
    }

    private void NotifyActionBlockFinished(int actionblockId, DateTime timestamp)
    {
      scheduleEventController.NotifyActionBlockFinished(actionblockId, timestamp);
    }
  }
}
