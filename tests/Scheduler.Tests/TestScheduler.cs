/*
 * Sets up a scheduler for each test and offers helpers to build samples and to wait on outcomes.
 * The constructor creates a StandInMachine for the given roles and a SchedulerHost over that
 * machine's services. It then opens one client session and subscribes to SampleStateChanged before
 * the scheduler starts, so no state change is missed, and locks that client unless asked not to.
 * Reported state changes are kept in one list that is also the monitor WaitForState sleeps on. The
 * assembly attribute runs tests one at a time, so schedulers from different tests never share the
 * shared collectors at the same moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telbezo.Palplus.Machine;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telbezo.Palplus.Scheduler.Tests
{
    /// <summary>
    /// The host's part for a test: the stand-in machine, the start, a started scheduler and one locked client,
    /// as the example builds them.
    /// </summary>
    internal sealed class TestScheduler : IDisposable
    {
        /// <summary>
        /// The role used for the machine and for the client session when the constructor is given
        /// no roles.
        /// </summary>
        public const string Role = "GC1";

        /// <summary>
        /// Move, Aspirate and Wash, each inside a Robot block, with no long duration, so a sample
        /// built from it finishes quickly.
        /// </summary>
        public const string Method = "procedure Main()\n" +
                                     "block SampleHandling Robot\n" +
                                     "Move Target=TrayHolder\n" +
                                     "Aspirate Volume=5\n" +
                                     "block Wash Robot\n" +
                                     "Wash\n" +
                                     "end\n";

        /// <summary>
        /// Every SampleStateChanged event in arrival order. All access locks this list, and
        /// WaitForState waits on its monitor.
        /// </summary>
        private readonly List<SampleStateChangedEventArgs> stateChanges = new List<SampleStateChangedEventArgs>();

        public TestScheduler(bool lockClient = true, params string[] roles)
        {
            // The client opens in the first role given, or in Role when none is given.
            Machine = StandInMachine.Create(roles.Length == 0 ? new[] { Role } : roles);
            Host = new SchedulerHost(Machine.DataService, Machine.ExecutionService, Machine.StatusService,
                                     Machine.ControlService, Machine.MaintenanceService, Machine.LocalService);
            ClientId = Guid.NewGuid().ToString();
            Machine.OpenCdsClientSession(new Guid(ClientId), roles.Length == 0 ? Role : roles[0], "Test CDS");
            // Subscribing before Start ensures that even the first Queued state is recorded.
            Execution.SampleStateChanged += (sender, e) =>
            {
                lock (stateChanges)
                {
                    stateChanges.Add(e);
                    // Wakes every WaitForState caller so that each one checks again for its own
                    // sample and state.
                    Monitor.PulseAll(stateChanges);
                }
            };
            Host.Scheduler.Start();
            if (lockClient)
            {
                Assert.True(Administration.Lock(ClientId, "Test CDS"));
            }
        }

        public StandInMachine Machine { get; private set; }

        public SchedulerHost Host { get; private set; }

        public string ClientId { get; private set; }

        public ISchedulerAdministrationService Administration
        {
            // All four service properties are casts of the same Host.Service object, which
            // therefore must implement every one of these interfaces.
            get { return (ISchedulerAdministrationService)Host.Service; }
        }

        public ISampleCreationService Creation
        {
            get { return (ISampleCreationService)Host.Service; }
        }

        public ISampleExecutionService Execution
        {
            get { return (ISampleExecutionService)Host.Service; }
        }

        public ISchedulerTestingService Testing
        {
            get { return (ISchedulerTestingService)Host.Service; }
        }

        public List<ISample> CreateSamples(string script, params string[] sampleIds)
        {
            // One method named "Main" is built for each call and shared by every sample the call
            // creates. An empty id list returns an empty list.
            var method = Creation.CreateMethod("Main", script);
            return sampleIds.Select(id => Administration.CreateSample(id, new SampleDescription(method))).ToList();
        }

        /// <summary>The states reported for a sample so far, in order.</summary>
        public List<SampleState> StatesOf(string sampleId)
        {
            // WaitForState calls this method while already holding the same lock. Monitor locks
            // are reentrant, so this does not deadlock.
            lock (stateChanges)
            {
                return stateChanges.Where(e => e.SampleId == sampleId).Select(e => e.NewState).ToList();
            }
        }

        /// <summary>Waits until the sample reported the state; fails after the timeout.</summary>
        public void WaitForState(string sampleId, SampleState state, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            lock (stateChanges)
            {
                // Monitor.Wait releases the lock while it sleeps and retakes it when woken. The
                // loop checks again because a pulse may come from any sample. The failure message
                // lists the states so far, for example "S1 never reached Finished:
                // Queued,Running".
                while (!stateChanges.Any(e => e.SampleId == sampleId && e.NewState == state))
                {
                    var left = end - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero,
                                string.Format("{0} never reached {1}: {2}", sampleId, state, string.Join(",", StatesOf(sampleId))));
                    Monitor.Wait(stateChanges, left);
                }
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once. Otherwise it is polled every 50 ms until the deadline, after which
            // the Assert fails.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "The condition was not met in time.");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Tests that stop the scheduler themselves leave it Stopped, and Dispose then does
            // nothing.
            if (Host.Scheduler.State == Base.ServiceState.Running)
            {
                Host.Scheduler.Stop();
            }
        }
    }
}
