namespace Telbezo.Palplus.SampleLibrary.Implementation
{
    using System;
    using System.Globalization;

    using NLog;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.SampleLibrary.Visitors;

    /// <summary>
    /// Runs a script's activities on the sample's activity session. It works without Startup; after
    /// Shutdown it refuses new activities until the next Startup.
    /// </summary>
    public class ActivityScheduler
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(ActivityScheduler).FullName);

        private readonly IMachineLayerAccess machineLayerAccess;
        private readonly ISignalEventPublisher signalEventPublisher;
        private volatile bool isShutDown;

        /// <summary>
        /// Creates the scheduler.
        /// </summary>
        public ActivityScheduler(IMachineLayerAccess machineLayerAccess, ISignalEventPublisher signalEventPublisher)
        {
            if (machineLayerAccess == null)
            {
                throw new ArgumentNullException("machineLayerAccess");
            }
            this.machineLayerAccess = machineLayerAccess;
            this.signalEventPublisher = signalEventPublisher;
        }

        /// <summary>The publisher of the machine's signals.</summary>
        public ISignalEventPublisher SignalEventPublisher
        {
            get { return this.signalEventPublisher; }
        }

        /// <summary>
        /// Accepts activities (again).
        /// </summary>
        public void Startup()
        {
            this.isShutDown = false;
        }

        /// <summary>
        /// Refuses new activities.
        /// </summary>
        public void Shutdown()
        {
            this.isShutDown = true;
        }

        /// <summary>
        /// Runs the activity on the environment's session and returns when it is done.
        /// </summary>
        public IActivityResultData Execute(VisitorEnvironment environment, IActivityData activity)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            if (activity == null)
            {
                throw new ArgumentNullException("activity");
            }
            if (this.isShutDown)
            {
                throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Activity '{0}' refused: the activity scheduler is shut down.", activity.ActivityName));
            }
            if (environment.ActivitySession == null)
            {
                throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Activity '{0}' refused: no activity session.", activity.ActivityName));
            }

            logger.Trace(string.Format(CultureInfo.InvariantCulture, "Sample.{0}: activity {1}", environment.SampleId, activity.ActivityName));
            return this.machineLayerAccess.ExecuteActivity(environment.ActivitySession, activity);
        }
    }
}
