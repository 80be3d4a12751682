using System;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// Receives the events of a running schedule.
    /// </summary>
    public interface IScheduleEventNotifier
    {
        /// <summary>The schedule changed.</summary>
        void NotifyScheduleUpdated(EventArgs e);

        /// <summary>An action block started.</summary>
        void NotifyActionBlockStarted(int actionBlockId, DateTime timeStamp);

        /// <summary>An action block finished.</summary>
        void NotifyActionBlockFinished(int actionBlockId, DateTime timeStamp);

        /// <summary>An action block is late.</summary>
        void NotifyActionBlockDelayed(int actionBlockId, DateTime timeStamp);

        /// <summary>The execution started.</summary>
        void NotifyExecutionStarted(DateTime timeStamp);

        /// <summary>The execution stopped.</summary>
        void NotifyExecutionStopped(DateTime timeStamp);
    }
}
