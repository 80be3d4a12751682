using System;

namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// Handler of action block status events.
    /// </summary>
    public delegate void ActionBlockStatusEventHandler(object sender, ActionBlockStatusEventArgs e);

    /// <summary>
    /// An action block changed its status.
    /// </summary>
    public class ActionBlockStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        public ActionBlockStatusEventArgs(ActionBlock actionBlock, DateTime timeStamp)
        {
            ActionBlock = actionBlock;
            TimeStamp = timeStamp;
        }

        /// <summary>The block.</summary>
        public ActionBlock ActionBlock { get; private set; }

        /// <summary>When it happened.</summary>
        public DateTime TimeStamp { get; private set; }
    }

    /// <summary>
    /// The execution engine started or stopped.
    /// </summary>
    public class ScheduleExecutionEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        public ScheduleExecutionEventArgs(int tick, DateTime timeStamp)
        {
            Tick = tick;
            TimeStamp = timeStamp;
        }

        /// <summary>The engine tick.</summary>
        public int Tick { get; private set; }

        /// <summary>When it happened.</summary>
        public DateTime TimeStamp { get; private set; }
    }
}
