using System;
using System.Globalization;
using System.Linq;
using NLog;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.PalPlusObjects;
using Telbezo.Palplus.PalPlusObjects.MachineObjects;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A chromatograph machine object used as analyzer resource.
    /// </summary>
    public abstract class Chromatograph : Resource, IChromatograph
    {
        private const string TargetParameter = "Target";

        private static readonly Logger logger = LogManager.GetLogger(typeof(Chromatograph).FullName);

        private readonly ChromatographObject machineObject;
        private readonly IMachineLayerAccess machineAccess;

        /// <summary>
        /// Creates the chromatograph of that name from its machine object.
        /// </summary>
        protected Chromatograph(string name, ChromatographObject machineObject, IMachineLayerAccess machineLayerAccess)
            : base(name, ResourceType.Analyzer, 1)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (machineObject == null)
            {
                throw new ArgumentNullException("machineObject");
            }

            if (machineLayerAccess == null)
            {
                throw new ArgumentNullException("machineLayerAccess");
            }

            this.machineObject = machineObject;
            this.machineAccess = machineLayerAccess;
        }

        /// <summary>Name of the chromatograph (the client role name).</summary>
        public string Name
        {
            get { return this.Identifier; }
        }

        /// <summary>The ready signal, or null when none is configured.</summary>
        public MachineObjectReference Ready
        {
            get { return this.machineObject.ReadySignal; }
        }

        /// <summary>The injected signal with that object id, or null when the chromatograph has none.</summary>
        public MachineObjectReference GetInjectedSignal(Guid signalObjectId)
        {
            return this.machineObject.InjectedSignals.FirstOrDefault(signal => signal != null && signal.ObjectId == signalObjectId);
        }

        /// <summary>Blocks until the chromatograph is ready, through the WaitForChromatographReady activity in the session.</summary>
        public void WaitUntilIsReady(IActivitySession activitySession, IMachineLayerAccess machineLayerAccess)
        {
            if (machineLayerAccess == null)
            {
                throw new ArgumentNullException("machineLayerAccess");
            }

            logger.Info(string.Format(CultureInfo.InvariantCulture, "Waiting until chromatograph '{0}' is ready.", this.Name));
            machineLayerAccess.ExecuteActivity(activitySession, this.CreateActivity("WaitForChromatographReady"));
        }

        /// <summary>Runs the FakeInjection activity in the sample's activity session.</summary>
        public void DoFakeInjection(ISampleContext sampleContext)
        {
            if (sampleContext == null)
            {
                throw new ArgumentNullException("sampleContext");
            }

            logger.Info(string.Format(CultureInfo.InvariantCulture, "Fake injection on chromatograph '{0}'.", this.Name));
            this.machineAccess.ExecuteActivity(sampleContext.Environment.ActivitySession, this.CreateActivity("FakeInjection"));
        }

        private IActivityData CreateActivity(string activityName)
        {
            var activity = new ActivityData(activityName);
            activity.SetValue(TargetParameter, this.Name);
            return activity;
        }
    }
}
