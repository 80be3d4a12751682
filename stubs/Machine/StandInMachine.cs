// Stand-in for the robot's controller (a device): the six machine services together, and what tests and the example call.
using System;
using System.Collections.Generic;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Session;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// The stand-in machine: its six services and the calls a host or a test makes on the device.
    /// </summary>
    public sealed class StandInMachine
    {
        private StandInMachine(IEnumerable<string> clientRoles)
        {
            this.DataService = new MachineDataService();
            WorkspaceBuilder.Build(this.DataService, clientRoles);
            this.ExecutionService = new MachineExecutionService(this.DataService);
            this.StatusService = new MachineStatusService();
            this.ControlService = new MachineControlService();
            this.MaintenanceService = new MachineMaintenanceService();
            this.LocalService = new MachineLocalService();
        }

        /// <summary>Builds a machine with a chromatograph for each client role.</summary>
        public static StandInMachine Create(params string[] clientRoles)
        {
            return new StandInMachine(clientRoles ?? new string[0]);
        }

        /// <summary>Machine objects and catalogues.</summary>
        public MachineDataService DataService { get; private set; }

        /// <summary>Activity sessions (also IMachineExecutionServiceInternal).</summary>
        public MachineExecutionService ExecutionService { get; private set; }

        /// <summary>Notifications, status messages, subscriptions.</summary>
        public MachineStatusService StatusService { get; private set; }

        /// <summary>Resource locks.</summary>
        public MachineControlService ControlService { get; private set; }

        /// <summary>Maintenance (not called by the scheduler).</summary>
        public MachineMaintenanceService MaintenanceService { get; private set; }

        /// <summary>Client sessions and decryption.</summary>
        public MachineLocalService LocalService { get; private set; }

        /// <summary>The activities started so far, in order.</summary>
        public IList<ExecutedActivity> ExecutedActivities
        {
            get { return this.ExecutionService.ExecutedActivities; }
        }

        /// <summary>Opens the session of a CDS client with its role (raises Initialized).</summary>
        public IClient OpenCdsClientSession(Guid clientId, string role, string description)
        {
            return this.LocalService.OpenClientSession(clientId, ClientLocation.Remote, role, description);
        }

        /// <summary>Times the client's session out (raises TimedOut).</summary>
        public void TimeOutClientSession(Guid clientId)
        {
            this.LocalService.TimeOutClientSession(clientId);
        }

        /// <summary>Initializes the client's session again (raises Initialized).</summary>
        public void ReinitializeClientSession(Guid clientId)
        {
            this.LocalService.ReinitializeClientSession(clientId);
        }

        /// <summary>Closes the client's session (raises Closed).</summary>
        public void CloseClientSession(Guid clientId)
        {
            this.LocalService.CloseClientSession(clientId);
        }

        /// <summary>Raises the Terminal notification, as the terminal's stop does.</summary>
        public void RaiseTerminalNotification()
        {
            this.StatusService.RaiseNotification(Notification.Terminal);
        }

        /// <summary>The machine object of that name, or null.</summary>
        public MachineObject GetMachineObject(string name)
        {
            return this.DataService.FindByName(name);
        }
    }
}
