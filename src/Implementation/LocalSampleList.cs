/*
 * Keeps the scheduler's pending samples, grouped per client, plus a single running-sample slot,
 * all guarded by one shared lock object. Samples enter through AddSample, which raises
 * SampleListNotEmpty when the queue goes from empty to one sample. GetNextSample picks a sample
 * through SampleList's rotating client order, moves it into the running slot and removes it from
 * the queue. When several clients have samples waiting (clone mode), only triggered samples are
 * handed out; if none is, a 400 ms timer polls and raises TriggeredSampleAvailable once one
 * appears.
 */
namespace Telbezo.Palplus.Scheduler.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Telbezo.Palplus.Base;
    using Telbezo.Palplus.PalPlusApi;
    using Telbezo.Palplus.PalPlusApi.Scheduler;
    using Telbezo.Palplus.Resources;
    using Telbezo.Palplus.SampleLibrary;
    using Telbezo.Palplus.SampleLibrary.SampleStatus;
    using NLog;

    internal class LocalSampleList : ISampleQueue
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(LocalSampleList).FullName);

        /// <summary>
        /// Per-client sample lists and the client serving order; every access from this class goes
        /// through syncObject.
        /// </summary>
        private readonly SampleList sampleList = new SampleList();
        /// <summary>
        /// Created disabled; GetNextTriggeredSample starts it at a 400 ms period when only
        /// untriggered samples are waiting, and stops it once a sample is handed out.
        /// </summary>
        private readonly Timer triggerPoller;
        private readonly StatusMessenger statusMessenger;

        private readonly object syncObject = new object();
        /// <summary>
        /// The sample last handed out by GetNextTriggeredSample, kept so that IsSampleUnique also
        /// rejects a duplicate of the sample being processed.
        /// </summary>
        private ISample runningSample;

        public LocalSampleList(IMachineStatusService statusService)
        {
            if (statusService == null)
            {
                throw new ArgumentNullException("statusService");
            }

            // Both due time and period are Infinite, so no callback runs until Change is called.
            this.triggerPoller = new Timer(this.OnTriggerPolling, null, Timeout.Infinite, Timeout.Infinite);
            this.statusMessenger = new StatusMessenger(statusService);
        }

        public event Action SampleListNotEmpty;

        public event Action TriggeredSampleAvailable;

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Enumerates a snapshot, because SampleList copies all samples into a new list; the lock
        /// covers only building that copy, and later queue changes do not reach an enumeration in
        /// progress.
        /// </summary>
        public IEnumerator<ISample> GetEnumerator()
        {
            lock (this.syncObject)
            {
                return this.sampleList.GetEnumerator();
            }
        }

        /// <summary>
        /// A null or empty client id returns the whole queue through this class's snapshot
        /// enumerator; otherwise it returns that client's list, or an empty array for an unknown
        /// client.
        /// </summary>
        public IEnumerable<ISample> FindAll(string clientId)
        {
            lock (this.syncObject)
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    return this;
                }

                return this.sampleList.FindAll(clientId);
            }
        }

        public void AddSample(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }

            bool wasEmptyBefore = false;
            lock (this.syncObject)
            {
                this.sampleList.Add(sample);
                // The count is read after adding, so a result of 1 means the queue went from empty
                // to one sample; the event is then raised outside the lock.
                wasEmptyBefore = this.Count() == 1;
            }

            if (wasEmptyBefore)
            {
                this.FireSampleListNotEmpty();
            }
        }

        /// <summary>
        /// Returns null on an empty queue; otherwise returns what GetNextTriggeredSample gives,
        /// which can still be null when clone mode holds back untriggered samples.
        /// </summary>
        public ISample GetNextSample()
        {
            lock (this.syncObject)
            {
                if (this.Count() == 0)
                {
                    return null;
                }

                return this.GetNextTriggeredSample();
            }
        }

        /// <summary>
        /// Off Windows CE, reports full only above 1000 queued samples, so 1000 still counts as not
        /// full and 1001 as full; on Windows CE it always returns true.
        /// </summary>
        public bool NotFull()
        {
            lock (this.syncObject)
            {
                if (!AppEnvironment.IsWindowsCE)
                {
                    const int MaxSimultaneousSamplesInWorkingState = 1000;
                    if (this.Count() > MaxSimultaneousSamplesInWorkingState)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public int Count(string clientId)
        {
            lock (this.syncObject)
            {
                return this.sampleList.Count(clientId);
            }
        }

        public int Count()
        {
            lock (this.syncObject)
            {
                return this.sampleList.Count();
            }
        }

        /// <summary>
        /// Marks every queued sample of the client as deleted and disposes it; an empty id is
        /// reported here as ArgumentException rather than reaching SampleList.
        /// </summary>
        public void StopSpecificSamples(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("is null or empty", "clientId");
            }

            lock (this.syncObject)
            {
                this.sampleList.StopSpecificSamples(clientId);
            }
        }

        public void StopSamplesByRole(string roleName)
        {
            if (string.IsNullOrEmpty(roleName))
            {
                throw new ArgumentException("is null or empty", "roleName");
            }

            lock (this.syncObject)
            {
                this.sampleList.StopSamplesByRole(roleName);
            }
        }

        public void StopSamples()
        {
            lock (this.syncObject)
            {
                this.sampleList.StopSamples();
            }
        }

        public void AddRunnningSample(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }

            // Single slot: a new running sample replaces the previous one, so RunningSampleCount
            // is only ever 0 or 1. Written under the lock that IsSampleUnique reads it under.
            lock (this.syncObject)
            {
                this.runningSample = sample;
            }
        }

        public void RemoveRunningSample()
        {
            lock (this.syncObject)
            {
                this.runningSample = null;
            }
        }

        public int RunningSampleCount
        {
            get { return this.runningSample != null ? 1 : 0; }
        }

        public ISample RunningSample
        {
            get
            {
                return this.runningSample;
            }
        }

        /// <summary>
        /// A sample counts as a duplicate when the same SampleId is queued under clientId or is the
        /// running sample of that same client; the same SampleId under another client is still
        /// unique.
        /// </summary>
        public bool IsSampleUnique(ISample sample, string clientId)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }

            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("is null or empty", "clientId");
            }

            lock (this.syncObject)
            {
                if (this.sampleList.ContainsSample(clientId, sample.SampleId))
                {
                    return false;
                }

                if (this.runningSample != null &&
                    this.runningSample.Context.ClientId == clientId &&
                    this.runningSample.SampleId == sample.SampleId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks against the client recorded in the sample's own context.
        /// </summary>
        public bool IsSampleUnique(ISample sample)
        {
            return this.IsSampleUnique(sample, sample.Context.ClientId);
        }

        /// <summary>
        /// Behaves exactly like AddSample, including raising SampleListNotEmpty on the empty-to-one
        /// transition.
        /// </summary>
        public void Enqueue(ISample sample)
        {
            this.AddSample(sample);
        }

        /// <summary>
        /// Its only caller, GetNextSample, already holds syncObject; the nested lock re-enters on
        /// the same thread.
        /// </summary>
        private ISample GetNextTriggeredSample()
        {
            ISample nextSample;
            lock (this.syncObject)
            {
                nextSample = this.sampleList.PeekNextTriggeredSample();

                if (nextSample != null)
                {
                    // A sample is being handed out, so polling stops; the sample goes into the
                    // running slot before RemoveSample rotates its client to the end of the order.
                    this.triggerPoller.Change(Timeout.Infinite, Timeout.Infinite);
                    this.AddRunnningSample(nextSample);
                    this.sampleList.RemoveSample(nextSample);
                }

                // Samples remain but none qualifies, which only happens in clone mode; polling
                // starts every 400 ms and a status message reports that the queue is waiting for a
                // ready signal.
                if (nextSample == null && this.Count() > 0)
                {
                    this.triggerPoller.Change(400, 400);
                    var message = new StatusMessage(MessagesKeys.CloneMode_WaitForReadySignal, "CloneMode: Waiting for any analyzer to become ready");
                    this.statusMessenger.EmitStatusMessage(message);
                }
            }

            return nextSample;
        }

        /// <summary>
        /// Runs on a timer thread and only peeks, which can still drop Fault-state head samples,
        /// then raises TriggeredSampleAvailable outside the lock, leaving the hand-out to
        /// GetNextSample. An exception escaping a timer callback would otherwise go unhandled, so
        /// it is logged here.
        /// </summary>
        private void OnTriggerPolling(object state)
        {
            try
            {
                bool nextTriggeredSampleAvailable = false;
                lock (this.syncObject)
                {
                    nextTriggeredSampleAvailable = this.sampleList.PeekNextTriggeredSample() != null;
                }

                if (nextTriggeredSampleAvailable)
                {
                    this.FireTriggeredSampleAvailable();
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException("Unexpected exception caught in 'OnTriggerPolling(...)'", ex);
            }
        }

        private void FireSampleListNotEmpty()
        {
            if (this.SampleListNotEmpty != null)
            {
                this.SampleListNotEmpty();
            }
        }

        private void FireTriggeredSampleAvailable()
        {
            if (this.TriggeredSampleAvailable != null)
            {
                this.TriggeredSampleAvailable();
            }
        }

        /// <summary>
        /// Samples grouped by client id, with cdsOrder giving the order in which clients are
        /// served.
        /// </summary>
        internal class SampleList : IEnumerable<ISample>
        {
            private readonly IDictionary<string, IList<ISample>> samples = new Dictionary<string, IList<ISample>>();
            /// <summary>
            /// The front is served first: a new client is inserted at index 0, a client that keeps
            /// samples after a removal moves to the end, and an emptied client is dropped.
            /// </summary>
            private readonly IList<string> cdsOrder = new List<string>();

            /// <summary>
            /// Copies every client's samples into one new list, ordered by the dictionary's
            /// enumeration, not by cdsOrder.
            /// </summary>
            public IEnumerator<ISample> GetEnumerator()
            {
                var list = new List<ISample>();
                foreach (var items in this.samples.Values.ToList())
                {
                    list.AddRange(items);
                }

                return list.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            /// <summary>
            /// Requires a non-null sample with a client id; the first sample of an unseen client
            /// creates its list and puts that client at the front of cdsOrder. Example: adding for
            /// A, then for B, gives cdsOrder [B, A], so B is served first.
            /// </summary>
            internal void Add(ISample sample)
            {
                if (sample == null)
                {
                    throw new ArgumentNullException("sample");
                }

                if (string.IsNullOrEmpty(sample.Context.ClientId))
                {
                    throw new ArgumentException("Sample without a ClientId");
                }

                IList<ISample> samplesForClient;
                if (!this.samples.ContainsKey(sample.Context.ClientId))
                {
                    samplesForClient = new SafeList<ISample>();
                    this.samples.Add(sample.Context.ClientId, samplesForClient);
                    this.cdsOrder.Insert(0, sample.Context.ClientId);
                }
                else
                {
                    this.samples.TryGetValue(sample.Context.ClientId, out samplesForClient);
                }

                samplesForClient.Add(sample);
            }

            /// <summary>
            /// Walks clients in cdsOrder and looks only at each client's first sample. Outside
            /// clone mode that head is returned whatever its trigger state; in clone mode only a
            /// triggered head is returned, and untriggered heads in Fault state are collected. The
            /// collected samples are removed after the walk, because RemoveSample edits cdsOrder,
            /// which the loop is enumerating.
            /// </summary>
            internal ISample PeekNextTriggeredSample()
            {
                var samplesInFaultState = new List<ISample>();

                foreach (var cdsClientId in this.cdsOrder)
                {
                    IList<ISample> samplesForClient = null;
                    if (!this.samples.TryGetValue(cdsClientId, out samplesForClient))
                    {
                        continue;
                    }

                    // Lists emptied by the Stop methods stay in the dictionary and are skipped
                    // here.
                    if (samplesForClient.Count == 0)
                    {
                        continue;
                    }

                    var nextSample = samplesForClient.ElementAt(0);
                    if (!this.IsInCloneMode() || nextSample.IsTriggered())
                    {
                        return nextSample;
                    }
                    else if (nextSample.State == SampleState.Fault)
                    {
                        samplesInFaultState.Add(nextSample);
                    }
                }

                foreach (var sample in samplesInFaultState)
                {
                    this.RemoveSample(sample);
                }

                return null;
            }

            /// <summary>
            /// Total over all clients; empty lists count as zero.
            /// </summary>
            internal int Count()
            {
                return this.samples.Sum(sampleList => sampleList.Value.Count);
            }

            /// <summary>
            /// Unknown clients give 0; a null or empty id throws.
            /// </summary>
            internal int Count(string clientId)
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    throw new ArgumentNullException("clientId");
                }

                IList<ISample> samplesForClient;
                if (!this.samples.TryGetValue(clientId, out samplesForClient))
                {
                    return 0;
                }

                return samplesForClient.Count;
            }

            internal bool ContainsSample(string clientId, string sampleId)
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    throw new ArgumentNullException("clientId");
                }

                if (string.IsNullOrEmpty(sampleId))
                {
                    throw new ArgumentNullException("sampleId");
                }

                IList<ISample> samplesForClient;
                if (!this.samples.TryGetValue(clientId, out samplesForClient))
                {
                    return false;
                }

                // Matches by SampleId within this one client only.
                return samplesForClient.Any(s => s.SampleId == sampleId);
            }

            /// <summary>
            /// Removes the sample from its client's list, then drops the client entirely when the
            /// list is empty or the client is unknown, or else moves it to the back of cdsOrder.
            /// Example: with order [B, A], if B still has samples after a removal the order becomes
            /// [A, B], so clients take turns.
            /// </summary>
            internal void RemoveSample(ISample sample)
            {
                if (sample == null)
                {
                    throw new ArgumentNullException("sample");
                }

                IList<ISample> samplesForClient;
                if (this.samples.TryGetValue(sample.Context.ClientId, out samplesForClient))
                {
                    samplesForClient.Remove(sample);
                }

                if ((samplesForClient == null) || (samplesForClient.Count == 0))
                {
                    this.samples.Remove(sample.Context.ClientId);
                    this.cdsOrder.Remove(sample.Context.ClientId);
                }
                else
                {
                    this.cdsOrder.Remove(sample.Context.ClientId);
                    this.cdsOrder.Add(sample.Context.ClientId);
                }
            }

            /// <summary>
            /// Sets a SampleDeleted status on each of the client's samples, then removes and
            /// disposes those whose state reads Deleted; the client's dictionary entry and its
            /// place in cdsOrder remain, even when the list is now empty.
            /// </summary>
            internal void StopSpecificSamples(string clientId)
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    throw new ArgumentNullException("clientId");
                }

                IList<ISample> sampleList;
                if (this.samples.TryGetValue(clientId, out sampleList))
                {
                    foreach (var sample in sampleList)
                    {
                        sample.ChangeStatus(new SampleDeleted(sample));
                    }

                    RemoveDeletedSamplesFromList(sampleList);
                }
            }

            /// <summary>
            /// Aborts, across every client, the samples whose context role equals roleName, then
            /// removes and disposes, in each list, whichever samples are now in Deleted state.
            /// </summary>
            internal void StopSamplesByRole(string roleName)
            {
                if (string.IsNullOrEmpty(roleName))
                {
                    throw new ArgumentNullException("roleName");
                }

                foreach (var sampleList in this.samples)
                {
                    var sList = sampleList.Value;
                    foreach (var sample in sList)
                    {
                        if (sample.Context.ClientRoleName == roleName)
                        {
                            sample.Status.Abort();
                        }
                    }

                    RemoveDeletedSamplesFromList(sList);
                }
            }

            internal void StopSamples()
            {
                // StopSpecificSamples changes only the per-client lists, not the dictionary being
                // enumerated here.
                foreach (var sampleList in this.samples)
                {
                    this.StopSpecificSamples(sampleList.Key);
                }
            }

            /// <summary>
            /// Clone mode means at least two clients have samples waiting. The key-count check is a
            /// shortcut, and empty lists do not count, so keys A with 2 samples and B with 0 give
            /// false.
            /// </summary>
            internal bool IsInCloneMode()
            {
                if (this.samples.Keys.Count <= 1)
                {
                    return false;
                }

                return this.samples.Count(sampleLists => sampleLists.Value.Count > 0) > 1;
            }

            /// <summary>
            /// Returns the client's own list rather than a copy, or an empty array for an unknown
            /// client.
            /// </summary>
            internal IEnumerable<ISample> FindAll(string clientId)
            {
                IList<ISample> samplesForClient;
                if (!this.samples.TryGetValue(clientId, out samplesForClient))
                {
                    return new ISample[] { };
                }

                return samplesForClient;
            }

            /// <summary>
            /// Iterates a ToList copy so that samples can be removed from the original list during
            /// the walk; each removed sample is also disposed.
            /// </summary>
            private static void RemoveDeletedSamplesFromList(IList<ISample> sampleList)
            {
                sampleList.ToList().ForEach(sample =>
                {
                    if (sample != null && (sample.State == SampleState.Deleted))
                    {
                        sampleList.Remove(sample);
                        sample.Dispose();
                    }
                });
            }
        }
    }
}
