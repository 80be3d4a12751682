/*
 * Pairs a sample state change with the local time it was recorded; both values are set once in the
 * constructor and have private setters.
 */
using System;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    internal class SampleStateEventItem
    {
        public SampleStateEventItem(DateTime occurence, SampleStateChangedEventArgs sampleStateEvent)
        {
            this.Occurence = occurence;
            this.SampleStateEvent = sampleStateEvent;
        }

        public SampleStateChangedEventArgs SampleStateEvent
        {
            get;
            private set;
        }

        public DateTime Occurence
        {
            get;
            private set;
        }
    }
}
