using Telbezo.Palplus.Base;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.Scheduler.Implementation;
using Telbezo.Palplus.Scheduler.Local;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// The start: builds the scheduler on the six machine services and hands out its service.
    /// </summary>
    public sealed class SchedulerHost
    {
        private readonly SchedulerController schedulerController;
        private readonly LocalSchedulerService localSchedulerService;

        /// <summary>
        /// Creates the scheduler controller and the local scheduler service on it.
        /// </summary>
        public SchedulerHost(IMachineDataService machineDataService,
                             IMachineExecutionService machineExecutionService,
                             IMachineStatusService machineStatusService,
                             IMachineControlService machineControlService,
                             IMachineMaintenanceService machineMaintenanceService,
                             IMachineLocalService machineLocalService)
        {
            this.schedulerController = new SchedulerController(machineDataService,
                                                               machineExecutionService,
                                                               machineStatusService,
                                                               machineControlService,
                                                               machineMaintenanceService,
                                                               machineLocalService);
            this.localSchedulerService = new LocalSchedulerService(this.schedulerController);
        }

        /// <summary>
        /// The scheduler (Start/Stop).
        /// </summary>
        public IApplicationService Scheduler
        {
            get { return this.schedulerController; }
        }

        /// <summary>
        /// The local scheduler service; cast it to the service interface needed.
        /// </summary>
        public IService Service
        {
            get { return this.localSchedulerService; }
        }
    }
}
