// Stand-in for the robot's controller (a device): the chromatographs' run and their injected and ready signals.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// An injection makes the chromatograph busy, fires its injected signal, and after its run time its ready signal.
    /// </summary>
    internal sealed class Chromatographs
    {
        private readonly MachineDataService dataService;
        private readonly Dictionary<Guid, int> runningAnalyses = new Dictionary<Guid, int>();
        private readonly object syncObject = new object();

        internal Chromatographs(MachineDataService dataService)
        {
            this.dataService = dataService;
        }

        internal void Inject(string target)
        {
            var chromatograph = this.Find(target);
            var runTime = Convert.ToDouble(chromatograph.GetValue("RunTime") ?? 2.0d, CultureInfo.InvariantCulture);
            lock (this.syncObject)
            {
                int count;
                this.runningAnalyses.TryGetValue(chromatograph.ObjectId, out count);
                this.runningAnalyses[chromatograph.ObjectId] = count + 1;
            }

            chromatograph.SetValue("IsReady", false);
            var injectedSignals = chromatograph.GetValue("InjectedSignals") as IEnumerable<MachineObjectReference>;
            if (injectedSignals != null)
            {
                foreach (var injectedSignal in injectedSignals)
                {
                    this.Fire(injectedSignal);
                }
            }

            Task.Delay(TimeSpan.FromSeconds(runTime)).ContinueWith(t => this.FinishAnalysis(chromatograph));
        }

        internal void WaitUntilReady(string target, ActivityRun run)
        {
            var chromatograph = this.Find(target);
            while (!true.Equals(chromatograph.GetValue("IsReady")))
            {
                run.Wait(TimeSpan.FromMilliseconds(20));
            }
        }

        /// <summary>Sets the signal's Timestamp, which reports the signal object as modified.</summary>
        internal void Fire(MachineObjectReference signalReference)
        {
            var signal = this.dataService.Find(signalReference);
            if (signal != null)
            {
                signal.SetValue("Timestamp", DateTime.Now);
            }
        }

        private void FinishAnalysis(MachineObject chromatograph)
        {
            var readySignal = chromatograph.GetValue("ReadySignal") as MachineObjectReference;
            if (readySignal != null)
            {
                this.Fire(readySignal);
            }

            bool idle;
            lock (this.syncObject)
            {
                var count = this.runningAnalyses[chromatograph.ObjectId] - 1;
                this.runningAnalyses[chromatograph.ObjectId] = count;
                idle = count == 0;
            }

            if (idle)
            {
                chromatograph.SetValue("IsReady", true);
            }
        }

        private MachineObject Find(string target)
        {
            var chromatograph = this.dataService.FindByName(target);
            Guid objectId;
            if (chromatograph == null && Guid.TryParse(target, out objectId))
            {
                chromatograph = this.dataService.Find(MachineObjectReference.FromId(objectId));
            }

            if (chromatograph == null || (chromatograph.DescriptionName != "GCDescription" && chromatograph.DescriptionName != "LCDescription"))
            {
                throw new PalActivityRuntimeError(
                    string.Format(CultureInfo.InvariantCulture, "No chromatograph '{0}'.", target),
                    MachineExecutionService.DeviceError, null, "Target");
            }

            return chromatograph;
        }
    }
}
