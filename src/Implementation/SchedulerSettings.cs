/*
 * Loads, checks and saves the scheduler's settings as XML in Scheduler.config under the object
 * data store path. One SchedulerSettings instance is built when the class is first used, and its
 * private constructor makes sure a readable file exists before loading it. ReadSettings hands out
 * a SchedulerSettingsData built from the held PersistentSchedulerSettings. WriteSettings validates
 * the new values, copies them onto that held object and writes the file again.
 * PersistentSchedulerSettings is the serialized shape and supplies every default used when the
 * file is missing or unreadable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.SampleLibrary;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// Implementation to handle any configuration settings that concerns the scheduler.
    /// Settings are stored in scheduler.config file.
    /// </summary>
    internal class SchedulerSettings
    {
        // ReSharper disable once InconsistentNaming
        private const int BufferTimeLowerLimit = 0; // seconds

        // ReSharper disable once InconsistentNaming
        private const int BufferTimeUpperLimit = 3600; // seconds

        /// <summary>
        /// Filename of the scheduler configuration file
        /// </summary>
        private readonly string settingsFilename = Path.Combine(AppEnvironment.ObjectDataStorePath, "Scheduler.config");

        /// <summary>
        /// The settings container object.
        /// </summary>
        private readonly PersistentSchedulerSettings persistentSchedulerSettings;

        private static readonly Logger logger = LogManager.GetLogger(typeof (SchedulerSettings).FullName);

        private static readonly XmlSerializer settingsSerializer = XmlSerialization.GetXmlSerializer<PersistentSchedulerSettings>();

        /// <summary>
        /// Created by the static initializer, so the constructor's file work runs once, before the
        /// first call to Instance.
        /// </summary>
        private static readonly SchedulerSettings instance = new SchedulerSettings();

        private SchedulerSettings()
        {
            // On a first run, defaults are written out and then read back by the deserialization
            // below, so both paths load the object from the file.
            if (!File.Exists(settingsFilename))
            {
                logger.Warn(string.Format(CultureInfo.InvariantCulture,"No configuration file found. Create standard confguration file: {0}.", settingsFilename));
                persistentSchedulerSettings = new PersistentSchedulerSettings();
                SaveSettings();
            }

            var fileInfo = new FileInfo(settingsFilename);
            // The read-only flag is cleared so that SaveSettings can later overwrite the file with
            // a StreamWriter.
            if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                fileInfo.Attributes &= ~FileAttributes.ReadOnly;
            }

            using (var textReader = new StreamReader(File.OpenRead(settingsFilename), Encoding.UTF8))
            {
                try
                {
                    persistentSchedulerSettings = (PersistentSchedulerSettings)settingsSerializer.Deserialize(textReader);
                }
                catch (InvalidOperationException e)
                {
                    logger.ErrorException(string.Format(CultureInfo.InvariantCulture, "Could not deserialize settings file. Create standard settings file: {0}.", settingsFilename), e);
                    // The read handle must be closed before SaveSettings reopens the same file for
                    // writing, or that open would fail with an IOException.
                    textReader.Close();
                    persistentSchedulerSettings = new PersistentSchedulerSettings();
                    SaveSettings();
                }
            }
        }

        public static SchedulerSettings Instance()
        {
            return instance;
        }

        public ISchedulerSettings ReadSettings()
        {
            return new SchedulerSettingsData(persistentSchedulerSettings);
        }

        /// <summary>
        /// Only the nine fields assigned below are copied; ScriptSyntaxVersion and
        /// MaximumScriptSize keep the values they were loaded with. The held object itself is
        /// returned, not a SchedulerSettingsData wrapper.
        /// </summary>
        public ISchedulerSettings WriteSettings(ISchedulerSettings newSettings)
        {
            // Check
            CheckNewSettings(newSettings);

            // Assign
            persistentSchedulerSettings.AutomaticResetOnAbort = newSettings.AutomaticResetOnAbort;
            persistentSchedulerSettings.AutomaticResetOnError = newSettings.AutomaticResetOnError;
            persistentSchedulerSettings.BufferTime = newSettings.BufferTime;
            persistentSchedulerSettings.AccessMode = newSettings.AccessMode;
            persistentSchedulerSettings.ErrorReactionMode = newSettings.ErrorReactionMode;
            persistentSchedulerSettings.ResetRobotWhenGoingIdle = newSettings.ResetRobotWhenGoingIdle;
            persistentSchedulerSettings.TemporarySuppressResetRobot = newSettings.TemporarySuppressResetRobot;
            persistentSchedulerSettings.EnableDebugInExecutionLog = newSettings.EnableDebugInExecutionLog;
            persistentSchedulerSettings.DisableTerminalStopDuringRun = newSettings.DisableTerminalStopDuringRun;

            // Save to file
            SaveSettings();

            return persistentSchedulerSettings;

        }

        private static void CheckNewSettings(ISchedulerSettings newSettings)
        {
            // The range is inclusive: 0 and 3600 pass, while -1 or 3601 throw. A failed check
            // throws before any field is assigned, so neither memory nor the file changes.
            if (newSettings.BufferTime < BufferTimeLowerLimit || newSettings.BufferTime > BufferTimeUpperLimit)
            {
                throw new PalOperationFailedException(string.Format(CultureInfo.InvariantCulture, "Buffer time must be inbetween {0} and {1} seconds", BufferTimeLowerLimit, BufferTimeUpperLimit));
            }
        }

        /// <summary>
        /// Saves settings to file.
        /// </summary>
        private void SaveSettings()
        {
            // Do not continue if no settings exists
            if (persistentSchedulerSettings == null)
            {
                // This guard applies only before the field has been assigned; every call shown
                // assigns it first.
                return;
            }

            // Locks on the filename string held by the single instance, so saves made through it
            // never overlap.
            lock (settingsFilename)
            {
                try
                {
                    // The false argument truncates the file instead of appending, so each save
                    // writes one complete document.
                    using (var writer = new StreamWriter(settingsFilename, false, Encoding.UTF8))
                    {
                        settingsSerializer.Serialize(writer, persistentSchedulerSettings);
                    }
                }
                catch (InvalidOperationException e)
                {
                    // Write failures are logged and swallowed, so WriteSettings still returns
                    // normally with its values updated in memory even when the file was not
                    // written.
                    logger.ErrorException("Could not save configuration file.", e);
                }
                catch (IOException e)
                {
                    logger.ErrorException("Could not save configuration file.", e);
                }
            }
        }
    }

    /// <summary>
    /// This is the type that is written to and read from the XML file, and its constructor supplies
    /// the defaults.
    /// </summary>
    public class PersistentSchedulerSettings : ISchedulerSettings
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructs default object with all default settings.
        /// </summary>
        public PersistentSchedulerSettings()
        {
            // A buffer time of 0 sits at the lower limit that CheckNewSettings accepts.
            BufferTime = 0;
            AccessMode = SchedulerAccessMode.Free;
            ResetRobotWhenGoingIdle = true;
            TemporarySuppressResetRobot = false;
            AutomaticResetOnAbort = true;
            AutomaticResetOnError = true;
            ErrorReactionMode = ErrorReaction.Abort;
            ScriptSyntaxVersion = "0.1";
            // Read from SchedulerConfiguration when defaults are built. After a successful load,
            // the file's value is used instead.
            MaximumScriptSize = SchedulerConfiguration.Instance.MaximumScriptSize;
            EnableDebugInExecutionLog = false;
            DisableTerminalStopDuringRun = false;
        }

        #endregion

        #region Properties

        /// <inheritdoc/>
        public int BufferTime { get; set; }

        /// <inheritdoc/>
        public SchedulerAccessMode AccessMode { get; set; }

        /// <inheritdoc/>
        public bool ResetRobotWhenGoingIdle { get; set; }

        /// <inheritdoc/>
        public bool TemporarySuppressResetRobot { get; set; }

        /// <inheritdoc/>
        public bool AutomaticResetOnAbort { get; set; }

        /// <inheritdoc/>
        public bool AutomaticResetOnError { get; set; }

        /// <inheritdoc/>
        public ErrorReaction ErrorReactionMode { get; set; }

        /// <inheritdoc/>
        public string ScriptSyntaxVersion { get; set; }

        /// <summary>
        /// No code shown here writes this value back, so it changes only through deserialization or
        /// the constructor.
        /// </summary>
        public long MaximumScriptSize { get; set; }

        /// <inheritdoc/>
        public bool EnableDebugInExecutionLog { get; set; }

        /// <inheritdoc/>
        public bool DisableTerminalStopDuringRun { get; set; }

       #endregion
    }
}
