/*
 * Exercises how the scheduler ends work: aborting by client, role, everyone or terminal
 * notification; stopping a client's queue; the configured reaction to a failed activity; going
 * idle; and the cleanup, data-system readiness and fake-injection controls. Each test builds its
 * own TestScheduler inside a using block, creates samples from the script texts below, starts them
 * through Run or the execution API, and polls sample states with WaitForState. It then asserts on
 * which activities the simulated machine executed, by activity name and scope name. Settings
 * changes go through WithSettings so the persisted settings are written back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;
using Telbezo.Palplus.Scheduler.Local;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    public class AbortAndCleanupTests
    {
        /// <summary>
        /// A Move of Duration=4 followed by Wash, so the abort test's 2.5-second limit can only
        /// hold if the running activity is cut short.
        /// </summary>
        private const string LongMethod = "procedure Main()\n" +
                                          "block SampleHandling Robot\n" +
                                          "Move Target=TrayHolder Duration=4\n" +
                                          "Wash\n" +
                                          "end\n";

        /// <summary>
        /// The stop test turns this 0.5 into 2 for S1, so S2 and S3 are still queued when the stop
        /// arrives.
        /// </summary>
        private const string ShortMethod = "procedure Main()\n" +
                                           "block SampleHandling Robot\n" +
                                           "Move Target=TrayHolder Duration=0.5\n" +
                                           "end\n";

        /// <summary>
        /// A single Fail activity, which drives S1 into SampleState.Error in the error-reaction
        /// test.
        /// </summary>
        private const string FailMethod = "procedure Main()\n" +
                                          "block SampleHandling Robot\n" +
                                          "Fail\n" +
                                          "end\n";

        /// <summary>Overlappable, with a wait; the first line makes the method new, so it gets a timing run.</summary>
        private static string OverlapMethod()
        {
            // The error test replaces the exact text "Move Target=TrayHolder Duration=0.3" with
            // "Fail", so this line and that string must change together.
            return "# " + Guid.NewGuid() + "\n" +
                   "procedure Main()\n" +
                   "@overlappable\n" +
                   "block SampleHandling Robot\n" +
                   "Move Target=TrayHolder Duration=0.3\n" +
                   "wait 4\n" +
                   "block Wash Robot\n" +
                   "Wash Duration=0.3\n" +
                   "end\n";
        }

        /// <summary>Stores the timing of OverlapMethod's blocks for the sample's method, so its batch runs overlapped at once.</summary>
        private static void StoreTiming(TestScheduler scheduler, ISample sample)
        {
            // The entries follow OverlapMethod's handling block, wait and wash block in order, and
            // the wait entry carries the same 4 as the script's "wait 4".
            var blocks = new List<IActionBlockTimingInformation>
            {
                new ActionBlockTimingInformation(1, ActionBlockType.SampleHandling, ResourceType.Robot, string.Empty, 0, 0, 1, ActionBlockState.Created),
                new ActionBlockTimingInformation(2, ActionBlockType.Wait, ResourceType.Robot, string.Empty, 0, 1, 4, ActionBlockState.Created),
                new ActionBlockTimingInformation(3, ActionBlockType.Wash, ResourceType.Robot, string.Empty, 0, 5, 1, ActionBlockState.Created)
            };
            ((LocalSchedulerService)scheduler.Host.Service).WriteTimingInformationData(sample.Script.MethodName, sample.Script.MethodHash,
                                                                                      new SampleTimingInformation(string.Empty, 0, blocks));
        }

        private static SchedulerController Controller(TestScheduler scheduler)
        {
            // Gives access to Locking, Cleanup and FakeInjection, which the tests inspect
            // directly; the cast throws if the host carries another scheduler type.
            return (SchedulerController)scheduler.Host.Scheduler;
        }

        private static int Count(TestScheduler scheduler, string activity, string scope = null)
        {
            // A null scope counts matches in every scope; for example, Count(s,
            // "ResetAfterSample", "Sample.S1") counts only resets done for S1.
            return scheduler.Machine.ExecutedActivities.Count(a => a.Name == activity && (scope == null || a.ScopeName == scope));
        }

        /// <summary>Writes changed settings as the lock holder, runs the body and writes the old settings back.</summary>
        private static void WithSettings(TestScheduler scheduler, Action<ISchedulerSettings> change, Action body)
        {
            // The settings are read twice, so the object that gets changed and the object used to
            // restore are separate reads.
            var saved = scheduler.Administration.ReadSchedulerSettings();
            var changed = scheduler.Administration.ReadSchedulerSettings();
            change(changed);
            // Writing needs ClientId to hold the scheduler lock; a client without it is refused
            // with PalAccessDeniedException.
            scheduler.Administration.WriteSchedulerSettings(scheduler.ClientId, changed);
            try
            {
                body();
            }
            finally
            {
                // Written settings persist beyond this scheduler instance, so they are restored
                // even when the body's assertions fail.
                scheduler.Administration.WriteSchedulerSettings(scheduler.ClientId, saved);
            }
        }

        private static void Run(TestScheduler scheduler, string mode, List<ISample> samples)
        {
            // "single" queues each sample with its own ExecuteSample call. Every other mode queues
            // them in one batch, and the overlap flag is true only for "overlapped" and "stored".
            if (mode == "single")
            {
                samples.ForEach(sample => scheduler.Execution.ExecuteSample(scheduler.ClientId, sample));
            }
            else
            {
                scheduler.Execution.ExecuteSamples(scheduler.ClientId, samples, mode == "overlapped" || mode == "stored");
            }
        }

        [Theory]
        [InlineData("single", "my")]
        [InlineData("standard", "their")]
        [InlineData("overlapped", "all")]
        [InlineData("standard", "terminal")]
        [InlineData("overlapped", "my")]
        public void AbortEndsTheRunningSampleOnTheMachineAndTheQueuedOnes(string mode, string how)
        {
            using (var scheduler = new TestScheduler())
            {
                // Counted with Interlocked because the event can fire on a scheduler thread rather
                // than the test thread.
                var sequenceAborted = 0;
                scheduler.Administration.SequenceAborted += (sender, e) => Interlocked.Increment(ref sequenceAborted);
                var samples = scheduler.CreateSamples(mode == "overlapped" ? OverlapMethod() : LongMethod, "S1", "S2");
                Run(scheduler, mode, samples);
                scheduler.WaitForState("S1", SampleState.Running);
                // Lets S1's Move, or the overlapped method's wait, get well under way before the
                // abort is sent.
                Thread.Sleep(800);

                // Times from the abort request until S1 reaches Aborted. Both scripts still have
                // about 4 seconds to run at this point, so finishing within 2.5 s proves the
                // activity or wait was interrupted.
                var watch = Stopwatch.StartNew();
                switch (how)
                {
                    case "my": scheduler.Execution.AbortMySamples(scheduler.ClientId); break;
                    case "their": scheduler.Execution.AbortTheirSamples(TestScheduler.Role); break;
                    case "all": scheduler.Execution.AbortAllSamples(); break;
                    // "terminal" simulates a stop pressed at the machine's terminal instead of
                    // calling the abort API.
                    default: scheduler.Machine.RaiseTerminalNotification(); break;
                }

                scheduler.WaitForState("S1", SampleState.Aborted, 10);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2.5), "The running activity or wait was not aborted: " + watch.Elapsed);
                scheduler.WaitForState("S2", SampleState.Aborted, 10);
                // Gives a queued sample time to show up as Running if it were wrongly started
                // after the abort.
                Thread.Sleep(300);
                Assert.DoesNotContain(SampleState.Running, scheduler.StatesOf("S2"));
                // The whole batch raises SequenceAborted exactly once. The reset after sample runs
                // only for S1, which was on the machine; queued S2 never ran, so it gets none.
                Assert.Equal(1, sequenceAborted);
                Assert.Equal(1, Count(scheduler, "ResetAfterSample", "Sample.S1"));
                Assert.Equal(0, Count(scheduler, "ResetAfterSample", "Sample.S2"));
            }
        }

        [Fact]
        public void AbortTheirSamplesLeavesOtherRolesAlone()
        {
            using (var scheduler = new TestScheduler(true, "GC1", "GC2"))
            {
                scheduler.CreateSamples(LongMethod, "S1").ForEach(sample => scheduler.Execution.ExecuteSample(scheduler.ClientId, sample));
                scheduler.WaitForState("S1", SampleState.Running);

                // No sample of role GC2 exists, so S1's state history must still end at Running.
                scheduler.Execution.AbortTheirSamples("GC2");
                Thread.Sleep(500);
                Assert.Equal(new[] { SampleState.Queued, SampleState.Running }, scheduler.StatesOf("S1"));

                // The test client's samples belong to GC1, so aborting that role ends S1 within 3
                // seconds.
                scheduler.Execution.AbortTheirSamples("GC1");
                scheduler.WaitForState("S1", SampleState.Aborted, 3);
            }
        }

        /// <summary>
        /// "overlapped": S1 is in its timing run, the others wait outside the executor; "stored": the timing is
        /// stored, so the queued jobs are in the executor when stopped. Either way the batch must end (lock returned).
        /// </summary>
        [Theory]
        [InlineData("single")]
        [InlineData("standard")]
        [InlineData("overlapped")]
        [InlineData("stored")]
        public void StopMySamplesLetsTheRunningSampleFinishAndTakesOutTheQueuedOnes(string mode)
        {
            using (var scheduler = new TestScheduler())
            {
                var overlapped = mode == "overlapped" || mode == "stored";
                // The non-overlapped batch concatenates two CreateSamples calls, so S1 gets the
                // 2-second Move while S2 and S3 get the 0.5-second one.
                var samples = overlapped
                    ? scheduler.CreateSamples(OverlapMethod(), "S1", "S2", "S3")
                    : scheduler.CreateSamples(ShortMethod.Replace("0.5", "2"), "S1").Concat(scheduler.CreateSamples(ShortMethod, "S2", "S3")).ToList();
                if (mode == "stored")
                {
                    StoreTiming(scheduler, samples[0]);
                }
                Run(scheduler, mode, samples);
                scheduler.WaitForState("S1", SampleState.Running);
                if (!overlapped)
                {
                    // Only without overlap can the test wait for both S2 and S3 to be counted as
                    // queued before it sends the stop.
                    TestScheduler.WaitUntil(() => scheduler.Administration.GetNumberOfQueuedSamples(scheduler.ClientId) == 2, 2);
                }

                scheduler.Execution.StopMySamples(scheduler.ClientId);

                // The long timeout covers the overlapped timing run, which includes the script's
                // wait of 4.
                scheduler.WaitForState("S1", SampleState.Finished, 15);
                // Waiting for every lock to be released shows that the batch has fully ended,
                // including the overlapped case.
                TestScheduler.WaitUntil(() => !Controller(scheduler).Locking.HasAnyLock(), 5);
                foreach (var id in new[] { "S2", "S3" })
                {
                    var states = scheduler.StatesOf(id);
                    // Each of S2 and S3 must never have run and must end in a final state.
                    Assert.True(!states.Contains(SampleState.Running) && states.Last().IsFinal(), id + " was not taken out: " + string.Join(",", states));
                }
                Assert.Equal(0, scheduler.Machine.ExecutedActivities.Count(a => a.ScopeName == "Sample.S2" || a.ScopeName == "Sample.S3"));
            }
        }

        /// <summary>
        /// The overlapped rows have stored timing: S2's job is queued in the executor when S1 fails, and nothing
        /// runs any more when the reaction comes.
        /// </summary>
        [Theory]
        [InlineData(ErrorReaction.Abort, true, SampleState.Aborted, false)]
        [InlineData(ErrorReaction.StopMySamples, false, SampleState.Deleted, false)]
        [InlineData(ErrorReaction.Continue, true, SampleState.Finished, false)]
        [InlineData(ErrorReaction.Abort, false, SampleState.Aborted, true)]
        [InlineData(ErrorReaction.StopMySamples, true, SampleState.Aborted, true)]
        public void FailedActivityEndsInErrorAndTheSettingsDecideTheRest(ErrorReaction reaction, bool resetOnError, SampleState second, bool overlapped)
        {
            // Rows: Abort with reset ends S2 Aborted with one reset for S1. StopMySamples without
            // reset deletes S2. Continue runs S2 to Finished, with S2's single Move executed.
            using (var scheduler = new TestScheduler())
            {
                WithSettings(scheduler, settings =>
                {
                    settings.ErrorReactionMode = reaction;
                    settings.AutomaticResetOnError = resetOnError;
                }, () =>
                {
                    var samples = overlapped
                        ? scheduler.CreateSamples(OverlapMethod().Replace("Move Target=TrayHolder Duration=0.3", "Fail"), "S1", "S2")
                        : scheduler.CreateSamples(FailMethod, "S1").Concat(scheduler.CreateSamples(ShortMethod, "S2")).ToList();
                    if (overlapped)
                    {
                        StoreTiming(scheduler, samples[0]);
                    }
                    scheduler.Execution.ExecuteSamples(scheduler.ClientId, samples, overlapped);

                    scheduler.WaitForState("S1", SampleState.Error);
                    scheduler.WaitForState("S2", second);
                    // The reset after S1 follows AutomaticResetOnError. S2 has executed activities
                    // only when it finished.
                    Assert.Equal(resetOnError ? 1 : 0, Count(scheduler, "ResetAfterSample", "Sample.S1"));
                    Assert.Equal(second == SampleState.Finished ? 1 : 0, scheduler.Machine.ExecutedActivities.Count(a => a.ScopeName == "Sample.S2"));
                    TestScheduler.WaitUntil(() => !Controller(scheduler).Locking.HasAnyLock(), 5);
                });
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GoingIdleResetsTheRobotAsSetAndReturnsTheRobotLock(bool resetWhenIdle)
        {
            using (var scheduler = new TestScheduler())
            {
                WithSettings(scheduler, settings =>
                {
                    settings.ResetRobotWhenGoingIdle = resetWhenIdle;
                    // Turning off reset on abort means that any reset seen comes from going idle,
                    // recorded in the "Cleanup" scope.
                    settings.AutomaticResetOnAbort = false;
                }, () =>
                {
                    var samples = scheduler.CreateSamples(LongMethod, "S1");
                    scheduler.Execution.ExecuteSample(scheduler.ClientId, samples[0]);
                    scheduler.WaitForState("S1", SampleState.Running);
                    // The normal scheduler holds the robot lock while S1 runs.
                    Assert.True(Controller(scheduler).Locking.HasRobotLock(SchedulerKind.NormalScheduler));
                    Thread.Sleep(500);

                    scheduler.Execution.AbortMySamples(scheduler.ClientId);
                    scheduler.WaitForState("S1", SampleState.Aborted, 3);

                    // Going idle after the abort must give the robot lock back within 5 seconds.
                    TestScheduler.WaitUntil(() => !Controller(scheduler).Locking.HasRobotLock(SchedulerKind.NormalScheduler), 5);
                    Assert.Equal(0, Count(scheduler, "ResetAfterSample"));
                    Assert.Equal(resetWhenIdle ? 1 : 0, Count(scheduler, "Reset", "Cleanup"));
                });
            }
        }

        [Fact]
        public void CleanupControlResetsOncePerSampleAndMovesTheArmsHome()
        {
            using (var scheduler = new TestScheduler())
            {
                var context = PreparedContext(scheduler);
                var cleanup = Controller(scheduler).Cleanup;

                cleanup.MoveRobotArmsToHome(context);
                cleanup.ResetAfterSample(context);
                // The second call executes nothing; the context remembers the reset through
                // ResetAfterSampleDone.
                cleanup.ResetAfterSample(context);

                Assert.Equal(new[] { "MoveToHome", "ResetAfterSample" }, scheduler.Machine.ExecutedActivities.Select(a => a.Name));
                Assert.True(context.ResetAfterSampleDone);
                // CleaningUp is false again once these calls return.
                Assert.False(context.Sample.Batch.CleaningUp);
            }
        }

        [Fact]
        public void CdsReadinessIsSetPerClientAndAClientWithoutDataSystemIsTold()
        {
            using (var scheduler = new TestScheduler())
            {
                // Before any readiness has been set for the client, the query throws a
                // PalException whose message names "no CDS", instead of returning false.
                var missing = Assert.ThrowsAny<PalException>(() => scheduler.Execution.IsCdsReady(scheduler.ClientId));
                Assert.Contains("no CDS", missing.Message);

                scheduler.Execution.SetCdsReady(scheduler.ClientId, false);
                Assert.False(scheduler.Execution.IsCdsReady(scheduler.ClientId));


                scheduler.Execution.SetCdsReady(scheduler.ClientId, true);
                Assert.True(scheduler.Execution.IsCdsReady(scheduler.ClientId));
            }
        }

        [Fact]
        public void FakeInjectionWaitsForTheDataSystemAndRunsOnTheRolesChromatograph()
        {
            using (var scheduler = new TestScheduler())
            {
                // With the data system marked not ready, DoFakeInjection blocks, so it runs on its
                // own thread and nothing is executed during the first 500 ms.
                scheduler.Execution.SetCdsReady(scheduler.ClientId, false);
                var context = PreparedContext(scheduler);
                var fakeInjection = Controller(scheduler).FakeInjection;

                var injection = new Thread(() => fakeInjection.DoFakeInjection(context));
                injection.Start();
                Thread.Sleep(500);
                Assert.Equal(0, Count(scheduler, "FakeInjection"));

                // Marking the data system ready releases the waiting call; Join fails the test if
                // this takes more than 5 seconds.
                scheduler.Execution.SetCdsReady(scheduler.ClientId, true);
                Assert.True(injection.Join(5000));
                var fake = scheduler.Machine.ExecutedActivities.Single(a => a.Name == "FakeInjection");
                // The fake injection targets the machine object named after the client's role.
                Assert.Equal(TestScheduler.Role, fake.Parameters["Target"]);

                context.ClientRoleName = "MS1";
                // With role "MS1" set, the call throws PalActivityRuntimeError.
                Assert.Throws<PalActivityRuntimeError>(() => fakeInjection.DoFakeInjection(context));
            }
        }

        [Fact]
        public void FakeInjectionAtAppropriateTimeOnlyOnceStartedAndBeforeTheInjectionEnds()
        {
            using (var scheduler = new TestScheduler())
            {
                scheduler.Machine.GetMachineObject(TestScheduler.Role).SetValue("RunTime", 0.1);
                var context = PreparedContext(scheduler);
                var fakeInjection = Controller(scheduler).FakeInjection;

                // With no job in the environment, the call returns true.
                Assert.True(fakeInjection.DoFakeInjectionAtAppropriateTime(context));

                var job = new Job(context.Sample);
                var handlingBlock = new RobotActionBlock(ActionBlockType.SampleHandling);
                var injectionBlock = new RobotActionBlock(ActionBlockType.Injection);
                job.ActionBlocks.Add(handlingBlock);
                context.Environment.Job = job;
                // A job holding only the unfinished handling block also gives true.
                Assert.True(fakeInjection.DoFakeInjectionAtAppropriateTime(context));

                job.ActionBlocks.Add(injectionBlock);
                // With an unfinished injection block added, the call gives false while the
                // handling block is still open.
                Assert.False(fakeInjection.DoFakeInjectionAtAppropriateTime(context));

                handlingBlock.Finish();
                // With the handling block finished and the injection block open, the call gives
                // true again; with both finished it gives false.
                Assert.True(fakeInjection.DoFakeInjectionAtAppropriateTime(context));

                injectionBlock.Finish();
                Assert.False(fakeInjection.DoFakeInjectionAtAppropriateTime(context));
                // Three true results and three executed FakeInjection activities: every true call
                // ran one fake injection and every false call ran none.
                Assert.Equal(3, Count(scheduler, "FakeInjection"));
            }
        }

        /// <summary>
        /// The context of a sample queued (and prepared) while the executor is disabled, with an activity session
        /// opened on the machine as a running sample has one.
        /// </summary>
        private static ISampleContext PreparedContext(TestScheduler scheduler)
        {
            // With the executor disabled, the queued sample is prepared but never started, so the
            // test drives its context by hand.
            scheduler.Testing.DisableExecutor();
            var sample = scheduler.CreateSamples(ShortMethod, "P1")[0];
            scheduler.Execution.ExecuteSample(scheduler.ClientId, sample);
            // Opens a Robot activity session under the scheduler's client id, so activities called
            // through the context run on the machine.
            sample.Context.Environment.ActivitySession = scheduler.Machine.ExecutionService.BeginActivitySession(
                MachineAccessHelper.SchedulerClientId, Telbezo.Palplus.Base.RobotResources.Robot, "Test");
            return sample.Context;
        }
    }
}
