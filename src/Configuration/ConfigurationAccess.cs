using System;
using System.Globalization;
using NLog;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.Scheduler.Configuration
{
    /// <summary>
    /// Reads and writes the scheduler settings; writing needs the robot lock of the client.
    /// </summary>
    public class ConfigurationAccess : IConfigurationAccess
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(ConfigurationAccess).FullName);

        private readonly IMachineLayerAccess machineAccess;
        private readonly LockAndRoleManager lockAndRoleManager;

        /// <summary>
        /// Creates the access.
        /// </summary>
        public ConfigurationAccess(IMachineLayerAccess machineLayerAccess, LockAndRoleManager lockAndRoleManager)
        {
            if (machineLayerAccess == null)
            {
                throw new ArgumentNullException("machineLayerAccess");
            }

            if (lockAndRoleManager == null)
            {
                throw new ArgumentNullException("lockAndRoleManager");
            }

            this.machineAccess = machineLayerAccess;
            this.lockAndRoleManager = lockAndRoleManager;
        }

        /// <summary>A copy of the stored settings.</summary>
        public ISchedulerSettings ReadSchedulerSettings()
        {
            return SchedulerSettings.Instance().ReadSettings();
        }

        /// <summary>
        /// Stores the settings when the client holds the lock (PalAccessDeniedException otherwise) and returns a copy of them.
        /// </summary>
        public ISchedulerSettings WriteSchedulerSettings(string clientId, ISchedulerSettings newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException("newSettings");
            }

            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);
            var storedSettings = SchedulerSettings.Instance().WriteSettings(newSettings);
            logger.Info(string.Format(CultureInfo.InvariantCulture, "Client '{0}' wrote the scheduler settings.", clientId));
            return new SchedulerSettingsData(storedSettings);
        }

        /// <summary>The machine's system information as text.</summary>
        public string GetSystemInformation()
        {
            var systemInformation = this.machineAccess.GetSystemInformation();
            return systemInformation == null ? string.Empty : systemInformation.ToString();
        }

        /// <summary>
        /// Stores the access mode when the client holds the lock (PalAccessDeniedException otherwise).
        /// </summary>
        public void SetAccessMode(string clientId, SchedulerAccessMode accessMode)
        {
            this.lockAndRoleManager.HasLockAndThrowExceptionIfNot(clientId);
            var settings = SchedulerSettings.Instance().ReadSettings();
            settings.AccessMode = accessMode;
            SchedulerSettings.Instance().WriteSettings(settings);
            logger.Info(string.Format(CultureInfo.InvariantCulture, "Client '{0}' set the access mode to {1}.", clientId, accessMode));
        }

        /// <summary>The stored access mode.</summary>
        public SchedulerAccessMode GetAccessMode()
        {
            return SchedulerSettings.Instance().ReadSettings().AccessMode;
        }
    }
}
