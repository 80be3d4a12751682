namespace Telbezo.Palplus.Scheduler.Implementation
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion using

    /// <summary>
    /// Stores a number of SampleStateChangedEventArgs.
    /// The number of stored events is limited by maxNumberOfStoredEvents.
    /// If a event which is to be added would exceed this limit, the oldest event is removed.
    ///
    /// This class is not thread save! Protect access to its methods by using an outside lock object.
    /// </summary>
    internal class SampleStateEventList
    {
        private readonly int maxNumberOfStoredEvents;
        private readonly IList<SampleStateEventItem> events;

        /// <summary>
        /// Constructs a SampleStateEventList.
        /// </summary>
        /// <param name="maxNumberOfStoredEvents">Sets the number of maximum events stored in this SampleStateEventList.</param>
        public SampleStateEventList(int maxNumberOfStoredEvents)
        {
            this.maxNumberOfStoredEvents = maxNumberOfStoredEvents;
            this.events = new List<SampleStateEventItem>(this.maxNumberOfStoredEvents);
        }

        /// <summary>
        /// Adds the specified item to this SampleStateEventList.
        /// </summary>
        /// <param name="sampleStateChangedEvent">The SampleStateChangedEventArgs to add.</param>
        public void Add(SampleStateChangedEventArgs sampleStateChangedEvent)
        {
            // The check runs before adding, so the list holds at most maxNumberOfStoredEvents
            // items. With a maximum of 3, the fourth add first drops the oldest.
            if (this.events.Count >= this.maxNumberOfStoredEvents)
            {
                this.events.RemoveAt(0);
            }

            // Stamped with local time. EventsSince compares against this stamp, so since must be
            // local time as well.
            this.events.Add(new SampleStateEventItem(System.DateTime.Now, sampleStateChangedEvent));
        }

        /// <summary>
        /// Enumerates all SampleStateChangedEventArgs stored within this SampleStateEventList.
        /// </summary>
        /// <returns>An IEnumerable<SampleStateChangedEventArgs</returns>
        public IEnumerable<SampleStateChangedEventArgs> AllEvents(string clientId)
        {
            // Results are copied into a new list, so callers can enumerate them after releasing
            // the outside lock. Client ids are compared by ordinal string equality.
            IEnumerable<SampleStateEventItem> q = from p in events            
                                                  where p.SampleStateEvent.ClientId == clientId
                                                  select p;

            IList<SampleStateChangedEventArgs> result = new List<SampleStateChangedEventArgs>();
            
            foreach (var v in q)
            {
                result.Add(v.SampleStateEvent);
            }

            return result;
        }

        /// <summary>
        /// Enumerates all SampleStateChangedEvents since since.
        /// </summary>
        /// <param name="since">The earliest SampleStateChangedEventArgs to enumerate.</param>
        /// <returns>An IEnumerable<SampleStateChangedEventArgs</returns>
        public IEnumerable<SampleStateChangedEventArgs> EventsSince(string clientId, System.DateTime since)
        {
            IEnumerable<SampleStateEventItem> q = from p in events
                                                  where p.SampleStateEvent.ClientId == clientId && p.Occurence >= since
                                                  select p;

            IList<SampleStateChangedEventArgs> result = new List<SampleStateChangedEventArgs>();

            foreach (var v in q)
            {
                result.Add(v.SampleStateEvent);
            }

            return result;
       
        }
    }
}
