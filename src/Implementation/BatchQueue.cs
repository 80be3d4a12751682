using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// Blocking queue of batches with a top-priority end. Enumerates the samples of the queued batches.
    /// </summary>
    public class BatchQueue : IEnumerable<ISample>
    {
        private readonly LinkedList<Batch> batches = new LinkedList<Batch>();

        /// <summary>
        /// Appends a batch.
        /// </summary>
        public void Enqueue(Batch batch)
        {
            if (batch == null)
            {
                throw new ArgumentNullException("batch");
            }
            lock (batches)
            {
                batches.AddLast(batch);
                Monitor.PulseAll(batches);
            }
        }

        /// <summary>
        /// Puts a batch at the front.
        /// </summary>
        public void EnqueueTopPriority(Batch batch)
        {
            if (batch == null)
            {
                throw new ArgumentNullException("batch");
            }
            lock (batches)
            {
                batches.AddFirst(batch);
                Monitor.PulseAll(batches);
            }
        }

        /// <summary>
        /// The first batch without removing it; false when empty.
        /// </summary>
        public bool TryPeek(out Batch batch)
        {
            lock (batches)
            {
                batch = batches.First != null ? batches.First.Value : null;
                return batch != null;
            }
        }

        /// <summary>
        /// Waits up to milliseconds for a batch and removes it; false on timeout.
        /// </summary>
        public bool WaitAndDequeue(int milliseconds, out Batch batch)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (batches)
            {
                while (batches.First == null)
                {
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero || !Monitor.Wait(batches, remaining))
                    {
                        if (batches.First == null)
                        {
                            batch = null;
                            return false;
                        }
                    }
                }
                batch = batches.First.Value;
                batches.RemoveFirst();
                return true;
            }
        }

        /// <summary>
        /// A snapshot of the queued batches.
        /// </summary>
        public IEnumerable<Batch> GetElements()
        {
            lock (batches)
            {
                return batches.ToList();
            }
        }

        /// <summary>
        /// The queued batches that match.
        /// </summary>
        public IEnumerable<Batch> FindAll(Predicate<Batch> match)
        {
            return GetElements().Where(batch => match(batch)).ToList();
        }

        /// <summary>
        /// Enumerates the samples of the queued batches.
        /// </summary>
        public IEnumerator<ISample> GetEnumerator()
        {
            return GetElements().SelectMany(batch => batch.Samples.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
