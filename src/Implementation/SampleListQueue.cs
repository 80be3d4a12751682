namespace Telbezo.Palplus.Scheduler.Implementation
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using NLog;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.SampleLibrary;
    using Telbezo.Palplus.SampleLibrary.Implementation;

    #endregion using

    /// <summary>
    /// A sample list that holds sample queued for execution.
    ///
    /// This list implements a FIFO semantic.
    /// A sample may be loaded multiple times. Each time, it will be loaded as another list item.
    /// Each Sample object must be executed only once! To execute it multiple times, it must be reloaded into the list.
    ///
    /// This class is thread save.
    /// </summary>
    internal class SampleListQueue
    {
        #region Attributes

        /// <summary>
        /// The samples that are currently queued in this list.
        /// </summary>
        private readonly Queue<ISample> sampleListQueue = new Queue<ISample>();

        /// <summary>
        /// Sync object that protects the list against concurrent access.
        /// </summary>
        readonly object syncObject = new object();

        #endregion Attributes

        #region Constructors

        /// <summary>
        /// Constructs a SampleList.
        /// </summary>
        public SampleListQueue()
        {
        }

        /// <summary>
        /// Constructs a SampleList from samples.
        /// </summary>
        /// <param name="samples"></param>
        public SampleListQueue(IEnumerable<ISample> samples)
        {
            // Samples are enqueued in the order the sequence yields them, each one through
            // AddSample's lock.
            this.AddSamples(samples);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Adds the specified sample to this list.
        /// </summary>
        /// <param name="sample"></param>
        public void AddSample(ISample sample)
        {
            // Every read or write of sampleListQueue happens under syncObject; new members must
            // keep to that rule.
            lock (this.syncObject)
            {
                this.sampleListQueue.Enqueue(sample);
            }
        }

        /// <summary>
        /// Adds a range of samples.
        /// </summary>
        /// <param name="samples"></param>
        public void AddSamples(IEnumerable<ISample> samples)
        {
            // Each sample takes the lock on its own, so adds from other threads can interleave
            // with this range. The range is not appended as one block.
            foreach (ISample sample in samples)
            {
                this.AddSample(sample);
            }
        }

        /// <summary>
        /// Enumerates all samples currently inside the sample list.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ISample> GetAll()
        {
            lock (this.syncObject)
            {
                // A copy, so callers may enumerate it while samples are added or dequeued.
                return this.sampleListQueue.ToList();
            }
        }

        /// <summary>
        /// Returns the sample that is next in queue for execution and removes this sample from the list.
        /// </summary>
        /// <returns></returns>
        public ISample GetNextSample()
        {
            lock (this.syncObject)
            {
                // An empty queue yields null instead of letting Dequeue throw
                // InvalidOperationException, so callers test the result for null.
                if (this.sampleListQueue.Count == 0)
                {
                    return null;
                }

                return this.sampleListQueue.Dequeue();
            }
        }

        /// <summary>
        /// Removes all samples from this SampleList.
        /// </summary>
        public void Clear()
        {
            lock (this.syncObject)
            {
                this.sampleListQueue.Clear();
            }
        }

        /// <summary>
        /// Gets the number of samples currently in this SampleList.
        /// </summary>
        public int Count
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.sampleListQueue.Count;
                }
            }
        }

        /// <summary>
        /// Determines, whether or not samples that matches the specified predicate are in the list.
        /// </summary>
        /// <param name="match"></param>
        /// <returns></returns>
        public bool Exists(Predicate<ISample> match)
        {
            lock (this.syncObject)
            {
                // The predicate runs while the lock is held, so other threads wait for it to
                // finish. A null element that matches also yields null here and counts as not
                // found.
                return this.sampleListQueue.FirstOrDefault(match.Invoke) != null;
            }
        }

        /// <summary>
        /// Returns all samples in this list in an array.
        /// </summary>
        /// <returns></returns>
        public ISample[] ToArray()
        {
            lock (this.syncObject)
            {
                // Returns a copy in FIFO order, head first. Later adds or removals do not change
                // it.
                return this.sampleListQueue.ToArray();
            }
        }

        #endregion Methods
    }
}
