using System;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A chromatograph (analyzer) of a client role with its injected and ready signals.
    /// </summary>
    public interface IChromatograph
    {
        /// <summary>Name of the chromatograph (the client role name).</summary>
        string Name { get; }

        /// <summary>The ready signal, or null when none is configured.</summary>
        MachineObjectReference Ready { get; }

        /// <summary>The injected signal with that object id, or null when the chromatograph has none.</summary>
        MachineObjectReference GetInjectedSignal(Guid signalObjectId);

        /// <summary>Blocks until the chromatograph is ready, through a machine activity in the session.</summary>
        void WaitUntilIsReady(IActivitySession activitySession, IMachineLayerAccess machineLayerAccess);

        /// <summary>Runs a fake injection in the sample's activity session.</summary>
        void DoFakeInjection(ISampleContext sampleContext);
    }
}
