/*
 * Holds a snapshot of a scheduler settings source in the persistent settings type and renders it
 * as a single line of text. The constructor reads eleven settings once, when the object is built.
 * ToString lists the same eleven settings by name in a fixed order.
 */
using System;
using System.Globalization;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// A copy of scheduler settings.
    /// </summary>
    public class SchedulerSettingsData : PersistentSchedulerSettings
    {
        /// <summary>
        /// Copies the settings.
        /// </summary>
        public SchedulerSettingsData(ISchedulerSettings settings)
        {
            // A null source throws before any property is assigned, so no partly filled object is
            // ever returned.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Every value is read from the source at this point; changes made to the source
            // afterwards do not show up in this object.
            this.BufferTime = settings.BufferTime;
            this.AccessMode = settings.AccessMode;
            this.ResetRobotWhenGoingIdle = settings.ResetRobotWhenGoingIdle;
            this.TemporarySuppressResetRobot = settings.TemporarySuppressResetRobot;
            this.AutomaticResetOnAbort = settings.AutomaticResetOnAbort;
            this.AutomaticResetOnError = settings.AutomaticResetOnError;
            this.ErrorReactionMode = settings.ErrorReactionMode;
            this.ScriptSyntaxVersion = settings.ScriptSyntaxVersion;
            this.MaximumScriptSize = settings.MaximumScriptSize;
            this.EnableDebugInExecutionLog = settings.EnableDebugInExecutionLog;
            this.DisableTerminalStopDuringRun = settings.DisableTerminalStopDuringRun;
        }

        /// <summary>
        /// The settings as name=value pairs.
        /// </summary>
        public override string ToString()
        {
            // The invariant culture makes numbers and other values format the same whatever the
            // machine's locale, so the output can be compared or parsed. An example is
            // "BufferTime=5, AccessMode=..." with each setting in the constructor's order.
            return string.Format(
                CultureInfo.InvariantCulture,
                "BufferTime={0}, AccessMode={1}, ResetRobotWhenGoingIdle={2}, TemporarySuppressResetRobot={3}, AutomaticResetOnAbort={4}, " +
                "AutomaticResetOnError={5}, ErrorReactionMode={6}, ScriptSyntaxVersion={7}, MaximumScriptSize={8}, EnableDebugInExecutionLog={9}, " +
                "DisableTerminalStopDuringRun={10}",
                this.BufferTime,
                this.AccessMode,
                this.ResetRobotWhenGoingIdle,
                this.TemporarySuppressResetRobot,
                this.AutomaticResetOnAbort,
                this.AutomaticResetOnError,
                this.ErrorReactionMode,
                this.ScriptSyntaxVersion,
                this.MaximumScriptSize,
                this.EnableDebugInExecutionLog,
                this.DisableTerminalStopDuringRun);
        }
    }
}
