/*
 * Checks the scheduler service's life cycle and its performance counter. A started service answers
 * queries, a stopped one refuses them and ignores the terminal's notification, and a restarted one
 * again handles client sessions opened after the restart and the terminal's notification. The
 * performance test holds samples in the queue with the executor disabled and reads the scheduler's
 * counter reading from the shared PerformanceDataCollector.
 */
using System;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.Performance;
using Telbezo.Palplus.SampleLibrary;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartedSchedulerAnswersAndStoppedOneRefuses()
        {
            // The fixture is built without locking its client, because these tests lock clients
            // themselves where they need to.
            using (var scheduler = new TestScheduler(false))
            {
                Assert.Equal("Scheduler", scheduler.Host.Scheduler.Name);
                Assert.Equal(ServiceState.Running, scheduler.Host.Scheduler.State);
                Assert.Equal(0, scheduler.Administration.GetTotalNumberOfQueuedSamples());

                var aborts = 0;
                scheduler.Administration.SequenceAborted += (s, e) => aborts++;
                scheduler.Host.Scheduler.Stop();
                // The scheduler has stopped, so the terminal notification must not raise
                // SequenceAborted.
                scheduler.Machine.RaiseTerminalNotification();

                Assert.Equal(0, aborts);
                Assert.Equal(ServiceState.Stopped, scheduler.Host.Scheduler.State);
                // Once the service is stopped, even a simple count query throws, with a message
                // saying the Scheduler Service is not started.
                var refused = Assert.ThrowsAny<PalException>(() => scheduler.Administration.GetTotalNumberOfQueuedSamples());
                Assert.Contains("Scheduler Service not started", refused.Message);
            }
        }

        /// <summary>
        /// A restarted scheduler hears client sessions again (one opened afterwards locks, runs and loses its lock on
        /// time-out) and the terminal's stop.
        /// </summary>
        [Fact]
        public void RestartedSchedulerHearsClientSessionsOpenedAfterwards()
        {
            using (var scheduler = new TestScheduler(false, "GC1", "GC2"))
            {
                // The restart happens before the new client's session opens, so the test checks
                // that the restarted service registers new sessions.
                scheduler.Host.Scheduler.Stop();
                scheduler.Host.Scheduler.Start();
                var clientId = Guid.NewGuid();
                scheduler.Machine.OpenCdsClientSession(clientId, "GC2", "Later CDS");

                Assert.True(scheduler.Administration.Lock(clientId.ToString(), "Later CDS"));
                scheduler.Execution.ExecuteSample(clientId.ToString(), scheduler.CreateSamples(TestScheduler.Method, "R1")[0]);
                scheduler.WaitForState("R1", SampleState.Finished);
                // When the later client's session times out, it is dropped, and the list of
                // connected CDS must then be empty.
                scheduler.Machine.TimeOutClientSession(clientId);
                Assert.Empty(scheduler.Administration.GetConnectedCds());

                var aborts = 0;
                scheduler.Administration.SequenceAborted += (s, e) => aborts++;
                // After the restart, a terminal notification raises SequenceAborted exactly once.
                scheduler.Machine.RaiseTerminalNotification();
                Assert.Equal(1, aborts);
            }
        }

        [Fact]
        public void PerformanceProviderReportsTheQueuedSamples()
        {
            using (var scheduler = new TestScheduler())
            {
                // The executor is disabled so that all three samples stay queued while the counter
                // is read.
                scheduler.Testing.DisableExecutor();
                var samples = scheduler.CreateSamples(TestScheduler.Method, "P1", "P2", "P3");
                scheduler.Execution.ExecuteSamples(scheduler.ClientId, samples, false);
                TestScheduler.WaitUntil(() => scheduler.Administration.GetTotalNumberOfQueuedSamples() == 3, 10);

                // This scheduler's provider was registered last, so its reading comes last.
                var queued = PerformanceDataCollector.Instance.CollectPerformanceData(PerformanceCounterCategory.Scheduler).Readings.Last();
                // The last reading must be the SampleCount counter, and its value must equal the
                // three queued samples.
                Assert.Equal("SampleCount", queued.Counter.Name);
                Assert.Equal(3, queued.Value);

                // Once the executor is enabled, the queue drains, and the next reading of the same
                // counter must be 0.
                scheduler.Testing.EnableExecutor();
                scheduler.WaitForState("P3", SampleState.Finished);
                TestScheduler.WaitUntil(() => scheduler.Administration.GetTotalNumberOfQueuedSamples() == 0, 10);
                var empty = PerformanceDataCollector.Instance.CollectPerformanceData(PerformanceCounterCategory.Scheduler).Readings.Last();
                Assert.Equal(0, empty.Value);
            }
        }
    }
}
