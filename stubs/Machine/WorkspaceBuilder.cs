// Stand-in for the robot's controller (a device): lays out the stand-in workspace in code.
using System;
using System.Collections.Generic;
using Telbezo.Palplus.Base;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// Lays out the workspace: two robot arms, an incubator, a tray holder with an overlapping target,
    /// a chromatograph per client role with its signal objects, and the activity catalogue.
    /// </summary>
    public static class WorkspaceBuilder
    {
        /// <summary>The activities the stand-in machine knows.</summary>
        private static readonly IList<string> ActivityNames = new[]
        {
            "ResetAfterSample", "MoveToHome", "Reset", "WaitForCentrifugeMechanicalStop",
            "ResetCentrifugeEmergencyShutdownUtility", "Move", "Aspirate", "Dispense", "Wash",
            "Inject", "FakeInjection", "WaitForChromatographReady", "Fail"
        };

        /// <summary>Builds the descriptions, the activity catalogue and the objects for the client roles.</summary>
        public static void Build(MachineDataService dataService, IEnumerable<string> clientRoles)
        {
            if (dataService == null)
            {
                throw new ArgumentNullException("dataService");
            }

            if (clientRoles == null)
            {
                throw new ArgumentNullException("clientRoles");
            }

            dataService.AddObjectDescription("RobotArmDescription", "IRobotArm");
            dataService.AddObjectDescription("IncubatorDescription", "IIncubator");
            dataService.AddObjectDescription("TrayHolderDescription", "ITrayHolder");
            dataService.AddObjectDescription("AgitatorDescription", "IOverlappingTarget");
            dataService.AddObjectDescription("GCDescription", "IChromatograph");
            dataService.AddObjectDescription("LCDescription", "IChromatograph");
            dataService.AddObjectDescription("SignalDescription", "ISignal");
            foreach (var activityName in ActivityNames)
            {
                dataService.AddActivityDescription(activityName);
            }

            dataService.AddMachineObject(null, "RobotArmLeft", "RobotArmDescription");
            dataService.AddMachineObject(null, "RobotArmRight", "RobotArmDescription");
            var incubator = dataService.AddMachineObject(null, "Incubator", "IncubatorDescription");
            incubator.SetValue("PositionCount", 6);
            var trayHolder = dataService.AddMachineObject(null, "TrayHolder", "TrayHolderDescription");
            var agitator = dataService.AddMachineObject(trayHolder, "Agitator", "AgitatorDescription");
            agitator.SetValue("PositionCount", 4);
            foreach (var role in clientRoles)
            {
                AddChromatograph(dataService, role);
            }
        }

        /// <summary>
        /// Adds a chromatograph named like the role (LC when the role starts with "LC", else GC)
        /// with its signal objects "role.Injected" and "role.Ready".
        /// </summary>
        private static void AddChromatograph(MachineDataService dataService, string role)
        {
            if (dataService == null)
            {
                throw new ArgumentNullException("dataService");
            }

            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentNullException("role");
            }

            var descriptionName = role.StartsWith("LC", StringComparison.OrdinalIgnoreCase) ? "LCDescription" : "GCDescription";
            var chromatograph = dataService.AddMachineObject(null, role, descriptionName);
            var injected = dataService.AddMachineObject(chromatograph, role + ".Injected", "SignalDescription");
            var ready = dataService.AddMachineObject(chromatograph, role + ".Ready", "SignalDescription");
            injected.SetValue("Timestamp", DateTime.MinValue);
            ready.SetValue("Timestamp", DateTime.MinValue);
            chromatograph.SetValue("ReadySignal", ready.GetReference());
            chromatograph.SetValue("InjectedSignals", new[] { injected.GetReference() });
            chromatograph.SetValue("IsReady", true);
            chromatograph.SetValue("RunTime", 2.0d);
        }
    }
}
