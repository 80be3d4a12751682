/*
 * Drives one scheduler per test through the TestScheduler fixture and checks sample execution end
 * to end. The areas covered are queue and run order, the states reported through
 * SampleStateChanged, queue and run counts, sequence events, execution logs, stepwise testing,
 * reset suppression, the executor switch, the CanExecuteSample and lock checks, and the refusal of
 * scripts. Each test hands in samples built from a script. It then waits on reported states or on
 * polled conditions, and reads the order of execution back from the machine's ExecutedActivities,
 * where a sample's activities carry the scope "Sample." followed by its id. A short fixed sleep
 * appears only where a test must show that something did not happen. The using block around each
 * fixture stops the scheduler at the end of the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.DtoImplementation;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    public class SampleExecutionTests
    {
        /// <summary>
        /// The 0.6 second Move keeps the first sample running long enough for a test to see it
        /// Running while a second sample is still Queued behind it.
        /// </summary>
        private const string SlowMethod = "procedure Main()\n" +
                                          "Move Target=TrayHolder Duration=0.6\n" +
                                          "Aspirate Volume=5\n" +
                                          "Wash\n" +
                                          "end\n";

        /// <summary>
        /// The full state sequence of a sample that runs without fault. Comparing it with StatesOf
        /// shows that no state was skipped, repeated or reported out of order.
        /// </summary>
        private static readonly SampleState[] RunToEnd = { SampleState.Queued, SampleState.Running, SampleState.Finished };

        /// <summary>
        /// Keeps only activities whose scope is exactly "Sample." plus the id and returns their
        /// names in execution order. For sample S1 that is the ScopeName "Sample.S1", so activities
        /// of other samples and of the Cleanup scope are left out.
        /// </summary>
        private static List<string> ActivitiesOf(TestScheduler scheduler, string sampleId)
        {
            return scheduler.Machine.ExecutedActivities.Where(a => a.ScopeName == "Sample." + sampleId).Select(a => a.Name).ToList();
        }

        /// <summary>
        /// The adder handed to the caller appends under a lock on the list, because events arrive
        /// on scheduler threads while the test reads. Read the returned list only through Snapshot.
        /// </summary>
        private static List<string> Collect(Action<Action<string>> subscribe)
        {
            var items = new List<string>();
            subscribe(item => { lock (items) { items.Add(item); } });
            return items;
        }

        /// <summary>
        /// Copies under the same lock that Collect's adder takes, so an assertion never sees the
        /// list change underneath it.
        /// </summary>
        private static List<string> Snapshot(List<string> items)
        {
            lock (items)
            {
                return items.ToList();
            }
        }

        [Fact]
        public void ExecuteSampleRunsItsActivitiesCountsItAndReportsItsStates()
        {
            using (var scheduler = new TestScheduler())
            {
                // Records the client id of every state change, so the test can later check that
                // all of them were reported for the fixture's client.
                var clients = Collect(add => scheduler.Execution.SampleStateChanged += (s, e) => add(e.ClientId));
                var samples = scheduler.CreateSamples(SlowMethod, "S1", "S2");
                scheduler.Execution.ExecuteSample(scheduler.ClientId, samples[0]);
                scheduler.Execution.ExecuteSample(scheduler.ClientId, samples[1]);

                // Once S1 has executed its first activity, S1 is Running and S2 waits behind it.
                // This is the moment at which the counts below must read one running and one
                // queued.
                TestScheduler.WaitUntil(() => ActivitiesOf(scheduler, "S1").Count > 0, 5);
                Assert.Equal(1, scheduler.Administration.GetTotalNumberOfRunningSamples());
                Assert.Equal(1, scheduler.Administration.GetTotalNumberOfQueuedSamples());
                Assert.Equal(1, scheduler.Administration.GetNumberOfQueuedSamples(scheduler.ClientId));
                // Both the overall status and the per-client status must list S1 Running before S2
                // Queued.
                foreach (var status in new[] { scheduler.Execution.GetSampleExecutionStatus(), scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId) })
                {
                    Assert.True(status.IsRunning);
                    Assert.Equal(new[] { "S1 Running", "S2 Queued" }, status.SampleStates.Select(s => s.SampleId + " " + s.State));
                }
                var running = scheduler.Creation.CurrentlyRunningSample(scheduler.ClientId);
                Assert.Equal("S1", running.SampleId);
                Assert.Equal(scheduler.ClientId, running.ClientId);
                // The second call must not repeat "Move started". This shows that DeltaLog holds
                // only the log text added since the previous call for that client.
                Assert.Contains("Move started", running.DeltaLog);
                Assert.DoesNotContain("Move started", scheduler.Creation.CurrentlyRunningSample(scheduler.ClientId).DeltaLog);

                // S2 can only finish after S1 has finished, so this one wait covers both samples.
                scheduler.WaitForState("S2", SampleState.Finished, 10);
                Assert.Equal(new[] { "Move", "Aspirate", "Wash" }, ActivitiesOf(scheduler, "S1"));
                Assert.Equal(RunToEnd, scheduler.StatesOf("S1"));
                Assert.Equal(RunToEnd, scheduler.StatesOf("S2"));
                Assert.All(Snapshot(clients), c => Assert.Equal(scheduler.ClientId, c));
                // The running count is polled because it may reach zero a little after Finished
                // has been reported.
                TestScheduler.WaitUntil(() => scheduler.Administration.GetTotalNumberOfRunningSamples() == 0, 5);
                Assert.Equal(0, scheduler.Administration.GetTotalNumberOfQueuedSamples());
                // With nothing running, CurrentlyRunningSample still returns an object, and its
                // SampleId is the empty string.
                Assert.Equal(string.Empty, scheduler.Creation.CurrentlyRunningSample(scheduler.ClientId).SampleId);
            }
        }

        [Fact]
        public void StandardBatchesRunSampleAfterSampleAndDescribeTheSequence()
        {
            using (var scheduler = new TestScheduler())
            {
                // Sequence ids are recorded as strings so that they can be compared directly with
                // the batch id.
                var started = Collect(add => scheduler.Administration.SequenceStarted += (s, e) => add(e.SequenceId.ToString()));
                var finished = Collect(add => scheduler.Administration.SequenceFinished += (s, e) => add(e.SequenceId.ToString()));
                var batch = scheduler.CreateSamples(SlowMethod, "B1", "B2");

                // A batch with samples returns an id greater than zero. The unlocked-client test
                // shows that an empty batch returns 0.
                var batchId = scheduler.Execution.ExecuteSampleBatch(scheduler.ClientId, batch, false);

                Assert.True(batchId > 0);
                scheduler.WaitForState("B1", SampleState.Running, 5);
                var status = scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId);
                Assert.True(status.IsRunning);
                Assert.Contains(status.SampleStates, s => s.SampleId == "B1" && s.State == SampleState.Running);
                Assert.Contains(status.SampleStates, s => s.SampleId == "B2" && s.State == SampleState.Queued);
                // While B1 runs, the sequence status names the running member as CurrentSample and
                // the member after it as NextSample.
                var sequence = scheduler.Execution.GetSequenceStatus(scheduler.ClientId);
                Assert.Equal("B1", sequence.CurrentSample.SampleId);
                Assert.Equal("B2", sequence.NextSample.SampleId);
                // E1 is handed in separately while the batch runs. The order check below requires
                // it to wait until both batch members have run.
                scheduler.Execution.ExecuteSamples(scheduler.ClientId, scheduler.CreateSamples(TestScheduler.Method, "E1"), false);

                scheduler.WaitForState("E1", SampleState.Finished, 10);
                // Two sequences finish, the batch's and the one for E1. The first one started and
                // the first one finished must both be the batch, and the started and finished
                // lists must match one for one.
                TestScheduler.WaitUntil(() => Snapshot(finished).Count == 2, 5);
                Assert.Equal(batchId.ToString(), Snapshot(started)[0]);
                Assert.Equal(batchId.ToString(), Snapshot(finished)[0]);
                Assert.Equal(Snapshot(started), Snapshot(finished));
                // Distinct keeps each scope at its first appearance, so this lists the samples in
                // the order they began executing.
                var order = scheduler.Machine.ExecutedActivities.Where(a => a.ScopeName.StartsWith("Sample.")).Select(a => a.ScopeName).Distinct();
                Assert.Equal(new[] { "Sample.B1", "Sample.B2", "Sample.E1" }, order);
                Assert.Equal(RunToEnd, scheduler.StatesOf("B2"));
                Assert.False(scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId).IsRunning);
                // Once nothing is running, GetSequenceStatus returns null instead of an empty
                // status.
                Assert.Null(scheduler.Execution.GetSequenceStatus(scheduler.ClientId));
            }
        }

        /// <summary>
        /// Standard samples handed in while a standard sample runs are queued at once and run after it, each
        /// under the client that handed it in.
        /// </summary>
        [Fact]
        public void StandardSamplesHandedInWhileOneRunsAreQueuedUnderTheirOwnClients()
        {
            // The fixture's client opens in role GC1, and the second client opens in role GC2.
            using (var scheduler = new TestScheduler(true, "GC1", "GC2"))
            {
                var clients = Collect(add => scheduler.Execution.SampleStateChanged += (s, e) => add(e.SampleId + " " + e.ClientId));
                var other = Guid.NewGuid().ToString();
                scheduler.Machine.OpenCdsClientSession(new Guid(other), "GC2", "Other CDS");
                // The second client's Lock succeeds even though the fixture's client already holds
                // its own lock, so both clients can hand in samples.
                Assert.True(scheduler.Administration.Lock(other, "Other CDS"));
                scheduler.Execution.ExecuteSamples(scheduler.ClientId, scheduler.CreateSamples(SlowMethod, "S1"), false);
                scheduler.WaitForState("S1", SampleState.Running, 5);

                scheduler.Execution.ExecuteSamples(scheduler.ClientId, scheduler.CreateSamples(SlowMethod, "S2", "S3"), false);
                scheduler.Execution.ExecuteSamples(other, scheduler.CreateSamples(SlowMethod, "B1"), false);

                // Right after the ExecuteSamples calls, the first state each sample reports must
                // be Queued, even though S1 is still running.
                Assert.All(new[] { "S2", "S3", "B1" }, id => Assert.Equal(SampleState.Queued, scheduler.StatesOf(id).FirstOrDefault()));
                scheduler.WaitForState("S3", SampleState.Finished, 15);
                scheduler.WaitForState("B1", SampleState.Finished, 15);
                Assert.All(new[] { "S2", "S3", "B1" }, id => Assert.Equal(RunToEnd, scheduler.StatesOf(id)));
                // Only S1 first and S2 before S3 are asserted. Where B1 falls among S2 and S3 is
                // not asserted.
                var order = scheduler.Machine.ExecutedActivities.Select(a => a.ScopeName).Where(n => n.StartsWith("Sample.")).Distinct().ToList();
                Assert.Equal("Sample.S1", order[0]);
                Assert.True(order.IndexOf("Sample.S2") < order.IndexOf("Sample.S3"));
                // Every state change for B1 must carry the other client's id, and every one for S3
                // the fixture's client id.
                Assert.All(Snapshot(clients).Where(c => c.StartsWith("B1")), c => Assert.Equal("B1 " + other, c));
                Assert.All(Snapshot(clients).Where(c => c.StartsWith("S3")), c => Assert.Equal("S3 " + scheduler.ClientId, c));
            }
        }

        [Fact]
        public void ExecutionLogIsReadableAsXmlAndAsData()
        {
            using (var scheduler = new TestScheduler())
            {
                var sample = scheduler.CreateSamples(TestScheduler.Method, "L1")[0];
                scheduler.Execution.ExecuteSample(scheduler.ClientId, sample);
                scheduler.WaitForState("L1", SampleState.Finished, 5);

                // The log may not be available the moment Finished is reported. Loading is
                // therefore retried while GetExecutionLog throws PalInvalidResourceException, and
                // stops as soon as the XML parses.
                XDocument xml = null;
                TestScheduler.WaitUntil(() =>
                {
                    try
                    {
                        using (var stream = scheduler.Execution.GetExecutionLog(scheduler.ClientId, "L1"))
                        {
                            xml = XDocument.Load(stream);
                        }
                        return true;
                    }
                    catch (PalInvalidResourceException)
                    {
                        return false;
                    }
                }, 5);
                Assert.Contains("Aspirate started", xml.ToString());

                // The result is cast to ExecutionLogData to read its sample id, client id and
                // entries. This cast fails if a different type is returned.
                var data = (ExecutionLogData)scheduler.Execution.GetExecutionLogAsDto(scheduler.ClientId, "L1");
                Assert.Equal("L1", data.SampleId);
                Assert.Equal(scheduler.ClientId, data.ClientId);
                Assert.Contains(data.Entries, e => e.Message.Contains("Wash finished"));
            }
        }

        [Fact]
        public void UnknownSampleIdHasNoExecutionLog()
        {
            using (var scheduler = new TestScheduler())
            {
                // An id that never ran throws for both the stream form and the data form of the
                // log. Neither form returns an empty log.
                Assert.Throws<PalInvalidResourceException>(() => scheduler.Execution.GetExecutionLog(scheduler.ClientId, "Unknown"));
                Assert.Throws<PalInvalidResourceException>(() => scheduler.Execution.GetExecutionLogAsDto(scheduler.ClientId, "Unknown"));
            }
        }

        [Fact]
        public void StepwiseTestingStopsBeforeEachActivityUntilStepped()
        {
            using (var scheduler = new TestScheduler())
            {
                // Each stop is recorded as "sample:activity", for example "T1:Move".
                var stops = Collect(add => scheduler.Testing.StoppedAtNextActivity += (s, e) => add(e.SampleId + ":" + e.NextActivity.ActivityName));
                var samples = scheduler.CreateSamples(TestScheduler.Method, "T1", "T2");

                // With the third argument true the sample halts before each activity and raises
                // StoppedAtNextActivity. The fourth argument, false, leaves cleanup and reset as
                // they are.
                scheduler.Testing.ExecuteSampleForTesting(scheduler.ClientId, samples[0], true, false);

                TestScheduler.WaitUntil(() => Snapshot(stops).Count == 1, 5);
                // The sleep gives T1 time to run if it were not halted. No T1 activity may execute
                // while it waits before Move.
                Thread.Sleep(300);
                Assert.Empty(ActivitiesOf(scheduler, "T1"));
                // One step runs exactly Move and then stops again before Aspirate, which makes the
                // second stop.
                scheduler.Testing.StepToNextActivity();
                TestScheduler.WaitUntil(() => Snapshot(stops).Count == 2, 5);
                Assert.Equal(new[] { "Move" }, ActivitiesOf(scheduler, "T1"));
                // After stepwise execution is disabled, Aspirate and Wash run without stopping.
                // That is why the stops end at "T1:Move" and "T1:Aspirate".
                scheduler.Testing.DisableStepwiseExecution();
                scheduler.WaitForState("T1", SampleState.Finished, 5);
                Assert.Equal(new[] { "T1:Move", "T1:Aspirate" }, Snapshot(stops));
                Assert.Equal(new[] { "Move", "Aspirate", "Wash" }, ActivitiesOf(scheduler, "T1"));

                // T2 stops once before its first activity. T3 is then handed in through
                // ExecuteSample, both samples must finish without further steps, and T3 must never
                // stop.
                scheduler.Testing.ExecuteSampleForTesting(scheduler.ClientId, samples[1], true, false);
                TestScheduler.WaitUntil(() => Snapshot(stops).Count == 3, 5);
                scheduler.Execution.ExecuteSample(scheduler.ClientId, scheduler.CreateSamples(TestScheduler.Method, "T3")[0]);
                scheduler.WaitForState("T2", SampleState.Finished, 5);
                scheduler.WaitForState("T3", SampleState.Finished, 5);
                Assert.DoesNotContain(Snapshot(stops), s => s.StartsWith("T3:"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SuppressAnyCleanupAndResetSkipsTheResetsOfAFailedSample(bool suppress)
        {
            using (var scheduler = new TestScheduler())
            {
                // Both reset settings are switched on, so a failed sample is expected to reset in
                // its own scope and again in the Cleanup scope unless suppression is requested.
                var settings = scheduler.Administration.ReadSchedulerSettings();
                settings.AutomaticResetOnError = true;
                settings.ResetRobotWhenGoingIdle = true;
                scheduler.Administration.WriteSchedulerSettings(scheduler.ClientId, settings);
                // The script reaches Fail after Move, which drives the sample to Error.
                var sample = scheduler.CreateSamples("procedure Main()\nMove Target=TrayHolder\nFail\nend\n", "F1")[0];

                scheduler.Testing.ExecuteSampleForTesting(scheduler.ClientId, sample, false, suppress);

                scheduler.WaitForState("F1", SampleState.Error, 5);
                // The test waits until nothing owns the robot resource, so any cleanup has
                // finished before the resets are read.
                TestScheduler.WaitUntil(() => scheduler.Machine.ControlService.GetOwner(RobotResources.Robot) == Guid.Empty, 5);
                var resets = scheduler.Machine.ExecutedActivities.Where(a => a.Name == "ResetAfterSample" || a.Name == "Reset")
                                                                 .Select(a => a.ScopeName + ":" + a.Name);
                // Without suppression, ResetAfterSample runs first in the sample's scope and then
                // Reset in the Cleanup scope. With suppression, neither runs.
                Assert.Equal(suppress ? new string[0] : new[] { "Sample.F1:ResetAfterSample", "Cleanup:Reset" }, resets);
            }
        }

        [Fact]
        public void DisabledExecutorHoldsTheQueueUntilEnabled()
        {
            using (var scheduler = new TestScheduler())
            {
                var sample = scheduler.CreateSamples(TestScheduler.Method, "D1")[0];
                // The executor is disabled before the sample is handed in, so the sample can be
                // accepted but not started.
                scheduler.Testing.DisableExecutor();

                scheduler.Execution.ExecuteSample(scheduler.ClientId, sample);

                // After half a second the sample must still have reported only Queued, be counted
                // as queued and not be counted as running.
                Thread.Sleep(500);
                Assert.Equal(new[] { SampleState.Queued }, scheduler.StatesOf("D1"));
                Assert.Equal(1, scheduler.Administration.GetNumberOfQueuedSamples(scheduler.ClientId));
                Assert.Equal(0, scheduler.Administration.GetTotalNumberOfRunningSamples());
                // Enabling the executor lets the held sample run to Finished.
                scheduler.Testing.EnableExecutor();
                scheduler.WaitForState("D1", SampleState.Finished, 5);
            }
        }

        [Fact]
        public void CanExecuteSampleNeedsAValidLockedClientAndAFreeRobot()
        {
            using (var scheduler = new TestScheduler())
            {
                var other = Guid.NewGuid();
                // The second client opens in the same role but never takes the lock.
                scheduler.Machine.OpenCdsClientSession(other, TestScheduler.Role, "Other CDS");
                scheduler.Administration.SetAccessMode(scheduler.ClientId, SchedulerAccessMode.Free);

                // Even with access mode Free, only the locked client may execute. An unlocked
                // client and an unknown id give false, while null throws PalAccessDeniedException.
                Assert.True(scheduler.Execution.CanExecuteSample(scheduler.ClientId));
                Assert.False(scheduler.Execution.CanExecuteSample(other.ToString()));
                Assert.False(scheduler.Execution.CanExecuteSample("not-a-client"));
                Assert.Throws<PalAccessDeniedException>(() => scheduler.Execution.CanExecuteSample(null));

                var robotOwner = Guid.NewGuid();
                // While another owner holds the robot resource, even the locked client gets false.
                // Releasing the robot restores true.
                Assert.True(scheduler.Machine.ControlService.LockResource(robotOwner, RobotResources.Robot));
                Assert.False(scheduler.Execution.CanExecuteSample(scheduler.ClientId));
                scheduler.Machine.ControlService.UnlockResource(robotOwner, RobotResources.Robot);
                Assert.True(scheduler.Execution.CanExecuteSample(scheduler.ClientId));
            }
        }

        [Fact]
        public void ClientWithoutLockIsRefusedAndEmptyBatchesQueueNothing()
        {
            using (var scheduler = new TestScheduler())
            {
                var other = Guid.NewGuid().ToString();
                scheduler.Machine.OpenCdsClientSession(new Guid(other), TestScheduler.Role, "Other CDS");
                var started = Collect(add => scheduler.Administration.SequenceStarted += (s, e) => add(e.SequenceId.ToString()));
                var samples = scheduler.CreateSamples(TestScheduler.Method, "R1");

                // An empty batch from the unlocked client returns 0 and does not throw, and an
                // empty ExecuteSamples call returns without error.
                Assert.Equal(0u, scheduler.Execution.ExecuteSampleBatch(other, new ISample[0], false));
                scheduler.Execution.ExecuteSamples(other, new ISample[0], false);
                // The same client is refused once it hands in real samples. The batch call throws
                // a PalException naming the other client's lock, and the plain call throws
                // PalAccessDeniedException.
                var refused = Assert.ThrowsAny<PalException>(() => scheduler.Execution.ExecuteSampleBatch(other, samples, false));
                Assert.Contains("locked by another client", refused.Message);
                Assert.Throws<PalAccessDeniedException>(() => scheduler.Execution.ExecuteSamples(other, samples, false));
                Assert.Throws<PalAccessDeniedException>(() => scheduler.Creation.CurrentlyRunningSample(other));

                // After a short sleep, no sequence may have started, R1 must have reported no
                // state and the queue must be empty.
                Thread.Sleep(300);
                Assert.Empty(Snapshot(started));
                Assert.Empty(scheduler.StatesOf("R1"));
                Assert.Equal(0, scheduler.Administration.GetTotalNumberOfQueuedSamples());
            }
        }

        [Fact]
        public void StandardSchedulerRefusesOverlappableAndInvalidScriptsWithoutRunningThem()
        {
            using (var scheduler = new TestScheduler())
            {
                // The "@overlappable" line in front of the method marks the script as
                // overlappable, which this scheduler refuses.
                var overlappable = scheduler.CreateSamples("@overlappable\n" + TestScheduler.Method, "O1");
                // NoSuchActivity names no known activity, so the script is reported Invalid.
                var invalid = scheduler.CreateSamples("procedure Main()\nMove Target=TrayHolder\nNoSuchActivity\nend\n", "I1")[0];

                scheduler.Execution.ExecuteSamples(scheduler.ClientId, overlappable, false);
                scheduler.Execution.ExecuteSample(scheduler.ClientId, invalid);
                // V1 is valid and follows O1 and I1 in the queue. Its finishing shows that the two
                // rejected samples do not hold up the queue.
                scheduler.Execution.ExecuteSample(scheduler.ClientId, scheduler.CreateSamples(TestScheduler.Method, "V1")[0]);

                scheduler.WaitForState("V1", SampleState.Finished, 5);
                scheduler.WaitForState("O1", SampleState.Refused, 5);
                // Both rejected samples report only Queued and then their rejection state, and
                // neither executes any activity.
                Assert.Equal(new[] { SampleState.Queued, SampleState.Refused }, scheduler.StatesOf("O1"));
                Assert.Equal(new[] { SampleState.Queued, SampleState.Invalid }, scheduler.StatesOf("I1"));
                Assert.Empty(ActivitiesOf(scheduler, "O1"));
                Assert.Empty(ActivitiesOf(scheduler, "I1"));
            }
        }

        [Fact]
        public void StoppedSchedulerRefusesStatusQueries()
        {
            using (var scheduler = new TestScheduler())
            {
                // The scheduler is stopped directly on the host, so the fixture's Dispose will
                // find it Stopped and do nothing.
                scheduler.Host.Scheduler.Stop();

                Assert.Throws<PalInvalidOperationException>(() => scheduler.Execution.GetSequenceStatus(scheduler.ClientId));
                Assert.Throws<PalInvalidOperationException>(() => scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId));
            }
        }
    }
}
