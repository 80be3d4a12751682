// Stand-in for the robot's controller (a device): the maintenance service, which the scheduler does not call.
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// The maintenance service; the scheduler only needs it to exist.
    /// </summary>
    public sealed class MachineMaintenanceService : IMachineMaintenanceService
    {
    }
}
