using System.Runtime.Serialization;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// The runtime events a schedule execution reports to the clients.
    /// </summary>
    [DataContract]
    public enum ScheduleRuntimeEvent
    {
        /// <summary>The execution engine started.</summary>
        [EnumMember]
        ExecutionStarted,

        /// <summary>The execution engine stopped.</summary>
        [EnumMember]
        ExecutionStopped,

        /// <summary>An action block started.</summary>
        [EnumMember]
        ActionBlockStarted,

        /// <summary>An action block finished.</summary>
        [EnumMember]
        ActionBlockFinished,

        /// <summary>An action block runs past its planned end.</summary>
        [EnumMember]
        ActionBlockJitters
    }
}
