namespace Telbezo.Palplus.Scheduler.Resources
{   
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using NLog;

    using Telbezo.Palplus.Base;
    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.Base.ParameterFramework;
    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.PalPlusObjects;
    using Telbezo.Palplus.PalPlusObjects.MachineObjects;
    using Telbezo.Palplus.SampleLibrary;
    using Telbezo.Palplus.SampleLibrary.Resources;

    /// <summary>Access class for resources, encapsulating access to the machine layer.</summary>
    public class ResourceAccess : IResourceAccess
    {
        /// <summary>The logger.</summary>
        private static readonly Logger logger = LogManager.GetLogger(typeof(ResourceAccess).FullName);

        #region Private Properties

        /// <summary>Gets or sets machine layer access instance.</summary>
        /// <value>The machine access.</value>
        private IMachineLayerAccess MachineAccess { get; set; }

        /// <summary>Gets the data systems.</summary>
        /// <value>The data systems.</value>
        private DataSystems DataSystems { get; set; }

        /// <summary>Gets or sets the chromatographs.</summary>
        /// <value>The chromatographs.</value>
        private IList<IChromatograph> Chromatographs { get; set; }

        /// <summary>Gets or sets the overlapping resources.</summary>
        /// <value>The overlapping resources.</value>
        private IList<OverlappingResource> OverlappingResources { get; set; }

        /// <summary>Gets or sets the robot arms.</summary>
        /// <value>The robot arms.</value>
        private IList<RobotArm> RobotArms { get; set; }

        /// <summary>Initializes a new instance of the <see cref="ResourceAccess"/> class.</summary>
        /// <param name="machineLayerAccess">The machine layer access.</param>
        public ResourceAccess(IMachineLayerAccess machineLayerAccess)
        {
            // The lists start empty and are filled by the Get methods, so they act as caches:
            // later calls return the same resource instances and only add new ones.
            MachineAccess = machineLayerAccess;
            this.DataSystems = new DataSystems();
            Chromatographs = new List<IChromatograph>();
            RobotArms = new List<RobotArm>();
            OverlappingResources = new List<OverlappingResource>();
        }

        #endregion

        /// <summary>Gets the data system.</summary>
        /// <param name="clientId">The client id.</param>
        /// <returns>DataSystem instance.</returns>
        public DataSystem GetDataSystem(string clientId)
        {
            return this.DataSystems.SingleOrDefault(clientId);
        }

        /// <summary>Adds the data system.</summary>
        /// <param name="clientId">The client id.</param>
        /// <returns>DataSystem instance.</returns>
        public DataSystem AddDataSystem(string clientId)
        {
            return this.DataSystems.Add(clientId);
        }

        /// <summary>Gets the available resources.</summary>
        /// <returns>A flat list of available resources.</returns>
        public IEnumerable<Resource> GetAvailableResources()
        {
            // Robot arms come first, then overlapping targets, then chromatographs. Incubators are
            // not part of this list. Failures in the overlapping-target lookup are logged and
            // skipped, but exceptions from the arm or chromatograph lookups propagate to the
            // caller.
            var resources = new List<Resource>();
            resources.AddRange(GetRobotArms());
            resources.AddRange(GetOverlappingTargets());
            resources.AddRange(GetChromatographs());
            return resources;
        }

        /// <summary>Gets the chromatograph instance by name from machine layer.</summary>
        /// <param name="name">Name of the chromatograph.</param>
        /// <returns>A new IChromatography instance.</returns>
        public IChromatograph GetChromatograph(string name)
        {
            // This builds a new instance on every call and does not use or fill the Chromatographs
            // cache.
            var machineObject = MachineAccess.GetMachineObjectByName(name);
            if (machineObject != null)
            {
                if (machineObject.DescriptionName == "GCDescription")
                {
                    return new GasChromatograph(name, MachineObjectFactory.Create<GC>(machineObject), MachineAccess);
                }

                if (machineObject.DescriptionName == "LCDescription")
                {
                    return new LiquidChromatograph(name, MachineObjectFactory.Create<LC>(machineObject), MachineAccess);
                }
            }

            // This is reached both when no object has that name and when the object has a
            // description other than GCDescription or LCDescription.
            throw new PalResourceNotAvailableException(string.Format("No chromatograph machine object named '{0}'.", name));
        }

        /// <summary>Retrieves all RoboticArms that provide the RobotArmProvider-Capability.</summary>
        /// <returns>A list of corresponding IRobots.</returns>
        private IEnumerable<Resource> GetRobotArms()
        {
            foreach (var machineObject in MachineAccess.GetRobotArms())
            {
                // Arms are cached by identifier, so a known arm is never recreated. An unknown
                // name throws and stops the loop, but arms added before it stay in the cache.
                if (RobotArms.All(arm => arm.Identifier != machineObject.Name))
                {
                    RobotResources robotResource;

                    if (machineObject.Name == "RobotArmLeft")
                    {
                        robotResource = RobotResources.LeftArm;
                    }
                    else if (machineObject.Name == "RobotArmRight")
                    {
                        robotResource = RobotResources.RightArm;
                    }
                    else
                    {
                        throw new PalInvalidResourceException(string.Format("Unknown RobotArm resource '{0}'", machineObject.Name));
                    }

                    RobotArms.Add(new RobotArm(machineObject.Name, robotResource));
                }
            }

            // ToList takes a snapshot, so callers do not see arms added by later calls.
            return RobotArms.ToList().Cast<Resource>();
        }

        /// <summary>Retrieves all IncubatorManagers that provide the IncubatorProvider-Capability (until there is a description).</summary>
        /// <returns>A list of corresponding incubators.</returns>
        public IEnumerable<Resource> GetAvailableIncubators()
        {
            var resources = new List<Resource>();

            try
            {
                // Incubators are not cached, so each call builds new Incubator objects.
                foreach (var machineObject in MachineAccess.GetMachineObjects(MachineObjectReference.FromCapability("IIncubator"), ParameterFragment.Settings | ParameterFragment.Reports, false))
                {
                    // Only the two Pal exceptions below are caught. A failed cast of PositionCount
                    // propagates.
                    resources.Add(new Incubator(machineObject.Name, (int)machineObject.GetValue("PositionCount")));
                }
            }
            catch (PalOperationFailedException)
            {
                // Incubators collected before the failure are still returned.
                logger.Warn("No machine object of type IIncubator found.");
            }
            catch (PalResourceNotAvailableException)
            {
                logger.Warn("No machine object of type IIncubator found.");
            }

            return resources;
        }


        /// <summary>Retrieves all Objects that provide the IOverlappingTarget-Capability.</summary>
        /// <returns>A list of corresponding IOverlapping targets.</returns>
        public IEnumerable<Resource> GetOverlappingTargets()
        {
            try
            {
                foreach (var machineObject in MachineAccess.GetMachineObjects(MachineObjectReference.FromCapability("IOverlappingTarget"), ParameterFragment.Settings | ParameterFragment.Reports, true))
                {
                    // Entries are matched by ObjectId rather than by name, so a renamed machine
                    // object is still recognised.
                    var resourceInstance = OverlappingResources.FirstOrDefault(res => res.ObjectId.Equals(machineObject.ObjectId));

                    if (resourceInstance == null)
                    {
                        // Add new instance
                        resourceInstance = new OverlappingResource(machineObject);
                        // The observer is registered only when the instance is created, so an
                        // existing match is never registered twice.
                        OverlappingResources.Add(resourceInstance);

                        // Register as observer for MachineObject value changes
                        MachineAccess.RegisterMachineObjectObserver(resourceInstance);
                    }
                    else if (!resourceInstance.Name.Equals(machineObject.Name))
                    {
                        // Remove old instance
                        logger.Info(string.Format(CultureInfo.InvariantCulture, "Resource with ObjectId '{0}' already exists with a different name. Was there a rename?", machineObject.ObjectId));
                        // The old instance is removed and unregistered before its replacement is
                        // registered, so only one instance per ObjectId receives value changes.
                        // Entries are only added or swapped, and never dropped for objects no
                        // longer reported.
                        OverlappingResources.Remove(resourceInstance);

                        // Unregister as observer
                        MachineAccess.UnregisterMachineObjectObserver(resourceInstance);

                        // Create a new instance for the machine object
                        resourceInstance = new OverlappingResource(machineObject);
                        OverlappingResources.Add(resourceInstance);

                        // Register as observer for MachineObject value changes
                        MachineAccess.RegisterMachineObjectObserver(resourceInstance);
                    }
                }
            }
            catch (PalOperationFailedException)
            {
                // The cached list, including entries from earlier calls, is still returned.
                logger.Warn("No machine object of type IOverlappingTarget found.");
            }
            catch (PalResourceNotAvailableException)
            {
                logger.Warn("No machine object of type IOverlappingTarget found.");
            }

            return OverlappingResources.ToList().Cast<Resource>();
        }

        
        /// <summary>Retrieves all Chromatographs.</summary>
        /// <returns>A list of corresponding IChromatograpy objects.</returns>
        private IEnumerable<Resource> GetChromatographs()
        {
            // Unlike overlapping targets, chromatographs are deduplicated by name, not ObjectId.
            // Lookup exceptions are not caught here.
            foreach (var gc in MachineAccess.GetMachineObjects(MachineObjectReference.FromDescription("GCDescription"), ParameterFragment.Settings | ParameterFragment.Reports, true))
            {
                if (Chromatographs.All(res => res.Name != gc.Name))
                {
                    Chromatographs.Add(new GasChromatograph(gc.Name, MachineObjectFactory.Create<GC>(gc), MachineAccess));
                }
            }

            // Gas chromatographs are read first, so a liquid chromatograph with the same name as a
            // cached one is skipped.
            foreach (var lc in MachineAccess.GetMachineObjects(MachineObjectReference.FromDescription("LCDescription"), ParameterFragment.Settings | ParameterFragment.Reports, true))
            {
                if (Chromatographs.All(chromatograph => chromatograph.Name != lc.Name))
                {
                    Chromatographs.Add(new LiquidChromatograph(lc.Name, MachineObjectFactory.Create<LC>(lc), MachineAccess));
                }
            }

            return Chromatographs.ToList().Cast<Resource>();
        }
    }
}
