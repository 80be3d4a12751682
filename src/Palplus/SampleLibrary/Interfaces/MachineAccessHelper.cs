using System;

namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// Values shared by everything that talks to the machine for the scheduler.
    /// </summary>
    public static class MachineAccessHelper
    {
        /// <summary>The scheduler's own machine client id; its sessions and locks use it.</summary>
        public static readonly Guid SchedulerClientId = new Guid("6f3c2a91-4d7e-4b58-9e21-0c8b5a7d3f64");
    }
}
