/*
 * Runs small scripts through a TestScheduler and checks overlapped execution, the schedule preview
 * and the timing-information store. Each test builds a fresh scheduler in a using block and clears
 * or seeds the store before it starts, because stored entries outlive a scheduler. It subscribes
 * recorders to the execution events before starting and then waits on sample states. Finally it
 * asserts on the recorded events, state timestamps and the live schedule. Event handlers can run
 * on other threads, so every recorder list is locked on each add and each read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;
using Telbezo.Palplus.Scheduler.Local;
using System.Xml.Serialization;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    /// <summary>
    /// The overlapping scheduler, the schedule preview and the timing-information store, through the start
    /// and the stand-in machine.
    /// </summary>
    public class OverlappingSchedulerTests
    {
        /// <summary>Planned (estimated) as SampleHandling 0+1, Injection 1+1, Wait 2+3, Wash 5+1.</summary>
        private const string Overlappable = "@overlappable\n" +
                                            "procedure Main()\n" +
                                            "block SampleHandling Robot\n" +
                                            "Move Target=TrayHolder\n" +
                                            "block Injection Robot\n" +
                                            "Inject Target=GC1\n" +
                                            "wait 3\n" +
                                            "block Wash Robot\n" +
                                            "Wash\n" +
                                            "end\n";

        /// <summary>
        /// Three blocks on the Robot, Robot and Analyzer resources; the Analyze block runs
        /// WaitForChromatographReady, so its length follows GC1 and not the plan.
        /// </summary>
        private const string Analyzing = "procedure Main()\n" +
                                         "block SampleHandling Robot\n" +
                                         "Move Target=GC1\n" +
                                         "block WaitForInject Robot\n" +
                                         "Inject Target=GC1\n" +
                                         "block Analyze Analyzer\n" +
                                         "WaitForChromatographReady Target=GC1\n" +
                                         "end\n";

        /// <summary>
        /// No stored timing: the first sample runs alone and is measured, the third uses the robot while the
        /// second waits, and the engine reports the planned blocks. ~17 s: a timing run, then the overlapped run.
        /// </summary>
        [Fact]
        public void OverlappedRunMeasuresTheFirstSampleThenOverlapsTheOthers()
        {
            using (var scheduler = new TestScheduler())
            {
                // Clearing the store leaves no entry for this method, so S1 becomes the timing run
                // whose measurements feed the later samples.
                var store = Store(scheduler);
                store.DeleteAllTimingInformationData();
                // The recorders are attached before execution starts so that no early event is
                // missed.
                var events = Record(scheduler);
                var states = RecordStates(scheduler);
                var samples = scheduler.CreateSamples(Overlappable, "S1", "S2", "S3");
                var script = samples[0].Script;
                Assert.Null(store.ReadTimingInformationData(script.MethodName, script.MethodHash));

                scheduler.Execution.ExecuteSamples(scheduler.ClientId, samples, true);

                // The plan is read while S3 still runs, when the live schedule still holds planned
                // blocks.
                scheduler.WaitForState("S3", SampleState.Running, 30);
                var planned = scheduler.Administration.ReadEntireSchedule().SampleTimings
                                       .SelectMany(s => s.ActionBlocks).Select(b => b.Id).ToList();
                scheduler.WaitForState("S3", SampleState.Finished, 30);
                // Two ExecutionStopped events are the timing run and the overlapped run; 12
                // finished blocks are 3 samples times 4 blocks.
                TestScheduler.WaitUntil(() => Count(events, ScheduleRuntimeEvent.ExecutionStopped) == 2
                                              && Count(events, ScheduleRuntimeEvent.ActionBlockFinished) == 12, 10);

                // The state timestamps order the samples: S1 must have finished before S2 first
                // reports Running.
                Assert.True(Time(states, "S1", SampleState.Finished) < Time(states, "S2", SampleState.Running), "the timing run is alone");
                Assert.True(Time(states, "S3", SampleState.Running) < Time(states, "S2", SampleState.Finished), "S3 overlaps S2");
                // All three samples share one script and so one entry keyed by method name and
                // hash, holding the four measured blocks.
                Assert.Equal(1, store.GetNumberOfStoredTimingInfos());
                Assert.Equal(4, store.ReadTimingInformationData(script.MethodName, script.MethodHash).ActionBlocks.Count());

                List<ScheduleEventArgs> all;
                // The list is copied under its lock because handlers may still be adding to it
                // while LINQ enumerates.
                lock (events)
                {
                    all = events.ToList();
                }
                Assert.Equal(ScheduleRuntimeEvent.ExecutionStarted, all.First().Event);
                var started = all.Where(e => e.Event == ScheduleRuntimeEvent.ActionBlockStarted).Select(e => e.ActionBlockId).ToList();
                var finished = all.Where(e => e.Event == ScheduleRuntimeEvent.ActionBlockFinished).Select(e => e.ActionBlockId).ToList();
                // Block ids run 1 to 12 and each starts once; sorting ignores the interleaving
                // caused by overlap.
                Assert.Equal(Enumerable.Range(1, 12), started.OrderBy(id => id));
                Assert.Equal(started.OrderBy(id => id), finished.OrderBy(id => id));
                // With S1 already finished, the live schedule holds S2 and S3, giving 2 × 4 = 8
                // planned blocks. Every one of them must also appear among the started ids.
                Assert.Equal(8, planned.Count);
                Assert.Subset(new HashSet<int>(started), new HashSet<int>(planned));
            }
        }

        /// <summary>The sequence events carry the batch id; both statuses describe the run only while it lasts.</summary>
        [Fact]
        public void SampleBatchReportsSequenceAndStatusWhileItRuns()
        {
            using (var scheduler = new TestScheduler())
            {
                var sequences = new List<string>();
                // Sequence events arrive on other threads, so the list is locked on each add.
                scheduler.Administration.SequenceStarted += (s, e) => { lock (sequences) sequences.Add("started " + e.SequenceId); };
                scheduler.Administration.SequenceFinished += (s, e) => { lock (sequences) sequences.Add("finished " + e.SequenceId); };
                var samples = scheduler.CreateSamples(Overlappable, "B1", "B2");
                // A stored timing means no timing run is needed, so B1 and B2 run as a single
                // sequence.
                WriteTiming(Store(scheduler), samples[0], 1);

                var batchId = scheduler.Execution.ExecuteSampleBatch(scheduler.ClientId, samples, true);

                // Both statuses are read while B1 runs, because after the batch they report not
                // running and null.
                scheduler.WaitForState("B1", SampleState.Running);
                var status = scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId);
                var sequence = scheduler.Execution.GetSequenceStatus(scheduler.ClientId);
                Assert.True(status.IsRunning);
                Assert.Equal(new[] { "B1", "B2" }, status.SampleStates.Select(s => s.SampleId));
                Assert.Equal(SampleState.Running, status.SampleStates[0].State);
                Assert.Equal("B1", sequence.CurrentSample.SampleId);
                Assert.Equal("B2", sequence.NextSample.SampleId);
                Assert.True(sequence.StartTime < sequence.EndTime && sequence.NextSample.StartTime < sequence.EndTime);

                scheduler.WaitForState("B2", SampleState.Finished);
                // The last sample can report Finished before the execution status clears, so the
                // test polls instead of asserting at once.
                TestScheduler.WaitUntil(() => !scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId).IsRunning, 10);
                Assert.Null(scheduler.Execution.GetSequenceStatus(scheduler.ClientId));
                // Exactly one start and one finish, both carrying the id that ExecuteSampleBatch
                // returned.
                TestScheduler.WaitUntil(() => { lock (sequences) return sequences.Count == 2; }, 10);
                Assert.Equal(new[] { "started " + batchId, "finished " + batchId }, sequences);
            }
        }

        /// <summary>
        /// An injection planned for 1 s takes 7 s: it is reported as jittering, the jitter strategy moves the
        /// job's later blocks, the batch still finishes, and the stored timing takes the 7 s (only overruns of more
        /// than 5 s are stored). ~16 s: the overrun and the wait follow each other.
        /// </summary>
        [Fact]
        public void OverrunningBlockIsReportedAndMovesTheLaterBlocks()
        {
            using (var scheduler = new TestScheduler())
            {
                var events = Record(scheduler);
                // Duration=7 makes J1's injection really take 7 s, while its stored timing below
                // says 1 s.
                var late = scheduler.CreateSamples(Overlappable.Replace("Inject Target=GC1", "Inject Target=GC1 Duration=7"), "J1");
                var punctual = scheduler.CreateSamples(Overlappable, "J2");
                // The two scripts differ in text, so each gets its own entry. Writing both means
                // neither sample needs a timing run.
                WriteTiming(Store(scheduler), late[0], 1);
                WriteTiming(Store(scheduler), punctual[0], 1);

                scheduler.Execution.ExecuteSamples(scheduler.ClientId, late.Concat(punctual).ToList(), true);

                scheduler.WaitForState("J1", SampleState.Running);
                // Block reads the live schedule, so the block's id and offsets are those of the
                // current plan.
                var injection = Block(scheduler, "J1", ActionBlockType.Injection);
                TestScheduler.WaitUntil(() => Ids(events, ScheduleRuntimeEvent.ActionBlockJitters).Contains(injection.Id), 10);
                Assert.Contains(injection.Id, scheduler.Execution.GetSampleExecutionStatus(scheduler.ClientId).JitteringActionBlocks);
                // The wait was planned at offset 2, just after the 1 s injection; the jitter
                // strategy has to move it later.
                Assert.True(Block(scheduler, "J1", ActionBlockType.Wait).StartTime > 2, "the wait after the late injection is postponed");

                scheduler.WaitForState("J2", SampleState.Finished, 30);
                Assert.Equal(SampleState.Finished, scheduler.StatesOf("J1").Last());
                // A single ExecutionStopped shows there was no separate timing run.
                TestScheduler.WaitUntil(() => Count(events, ScheduleRuntimeEvent.ExecutionStopped) == 1, 10);
                var script = late[0].Script;
                // Storing the measured duration can lag the Finished state, so the store is polled
                // until the injection reads 7 s or more.
                TestScheduler.WaitUntil(() => Store(scheduler).ReadTimingInformationData(script.MethodName, script.MethodHash)
                                                              .ActionBlocks.Single(b => b.Type == ActionBlockType.Injection).Duration >= 7, 10);
            }
        }

        /// <summary>An invalid sample of an overlapping batch is refused; the others run and the next batch is taken.</summary>
        [Fact]
        public void InvalidSampleOfOverlappingBatchIsRefusedAndTheOthersRun()
        {
            using (var scheduler = new TestScheduler())
            {
                var valid = scheduler.CreateSamples(Overlappable, "X1", "X3", "X4");
                // Replacing Wash with Polish gives X2 an unknown activity, so it is refused at
                // validation while its batch goes on.
                var invalid = scheduler.CreateSamples(Overlappable.Replace("Wash\n", "Polish\n"), "X2");
                // X1, X3 and X4 share the valid script and so share this one entry; X2's script
                // differs and has none.
                WriteTiming(Store(scheduler), valid[0], 1);

                scheduler.Execution.ExecuteSampleBatch(scheduler.ClientId, new List<ISample> { valid[0], invalid[0], valid[1] }, true);

                scheduler.WaitForState("X2", SampleState.Refused);
                scheduler.WaitForState("X1", SampleState.Finished);
                scheduler.WaitForState("X3", SampleState.Finished);
                Assert.Contains("unknown activity 'Polish'", invalid[0].Context.ErrorLogger.LastErrorReason);
                // A second batch is accepted after the first one finishes, even though that batch
                // held a refused sample.
                scheduler.Execution.ExecuteSampleBatch(scheduler.ClientId, new List<ISample> { valid[2] }, true);
                scheduler.WaitForState("X4", SampleState.Finished);
            }
        }

        /// <summary>The analyzer step (planned 1 s) lasts until the ready signal, 3 s after the injection.</summary>
        [Fact]
        public void AnalyzerStepFinishesOnTheChromatographsReadySignal()
        {
            using (var scheduler = new TestScheduler())
            {
                // GC1's RunTime of 3 s sets how long after the injection the ready signal comes.
                scheduler.Machine.GetMachineObject("GC1").SetValue("RunTime", 3.0d);
                var events = Record(scheduler);
                var states = RecordStates(scheduler);
                var samples = scheduler.CreateSamples(Analyzing, "A1");
                // The explicit entries replace the default layout, so the injection argument 0 is
                // unused. Analyze is planned for only 1 s.
                WriteTiming(Store(scheduler), samples[0], 0,
                            Entry(1, ActionBlockType.SampleHandling, ResourceType.Robot, 0, 1),
                            Entry(2, ActionBlockType.WaitForInject, ResourceType.Main, 1, 1),
                            Entry(3, ActionBlockType.Analyze, ResourceType.Analyzer, 2, 1));

                scheduler.Execution.ExecuteSamples(scheduler.ClientId, samples, true);

                scheduler.WaitForState("A1", SampleState.Running);
                var analyze = Block(scheduler, "A1", ActionBlockType.Analyze);
                scheduler.WaitForState("A1", SampleState.Finished);
                TestScheduler.WaitUntil(() => Ids(events, ScheduleRuntimeEvent.ActionBlockFinished).Contains(analyze.Id), 10);

                // The machine objects timestamp the injection and the ready signal, so the test
                // measures the real gap.
                var ready = (DateTime)scheduler.Machine.GetMachineObject("GC1.Ready").GetValue("Timestamp");
                var injected = (DateTime)scheduler.Machine.GetMachineObject("GC1.Injected").GetValue("Timestamp");
                // 2.9 s instead of 3 allows for timer resolution.
                Assert.True(ready - injected >= TimeSpan.FromSeconds(2.9));
                Assert.True(Time(states, "A1", SampleState.Finished) >= ready);
                lock (events)
                {
                    // The finished event of the Analyze block cannot come before the ready signal.
                    Assert.True(events.Single(e => e.Event == ScheduleRuntimeEvent.ActionBlockFinished && e.ActionBlockId == analyze.Id).TimeStamp >= ready);
                }
            }
        }

        /// <summary>A failed timing run drops its stored entry and aborts the batch's other samples.</summary>
        [Fact]
        public void FailedTimingRunDropsTheEntryAndAbortsTheOtherSamples()
        {
            using (var scheduler = new TestScheduler())
            {
                var store = Store(scheduler);
                // With no stored entry, F1 is a timing run.
                store.DeleteAllTimingInformationData();
                var samples = scheduler.CreateSamples(Overlappable.Replace("Wash\n", "Fail\n"), "F1", "F2");

                scheduler.Execution.ExecuteSamples(scheduler.ClientId, samples, true);

                scheduler.WaitForState("F1", SampleState.Running);
                // The timing run's entry already exists while F1 runs, before any measurement is
                // complete.
                Assert.Equal(1, store.GetNumberOfStoredTimingInfos());
                scheduler.WaitForState("F2", SampleState.Aborted);
                Assert.NotEqual(SampleState.Finished, scheduler.StatesOf("F1").Last());
                // F2 is aborted from the queue without ever starting.
                Assert.DoesNotContain(SampleState.Running, scheduler.StatesOf("F2"));
                // The failure removes the entry, so the next run of this method is a fresh timing
                // run.
                Assert.Equal(0, store.GetNumberOfStoredTimingInfos());
            }
        }

        /// <summary>
        /// The preview plans without running or storing: empty before, then each sample's start and blocks.
        /// Waits of an @overlappable method free the robot (the second sample nests into the first one's wait);
        /// those of a plain method keep it.
        /// </summary>
        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 6)]
        public void SchedulePreviewPlansTheSamplesWithoutRunningThem(bool overlappable, int secondStart)
        {
            using (var scheduler = new TestScheduler())
            {
                var store = Store(scheduler);
                store.DeleteAllTimingInformationData();
                // Counts ScheduleUpdated events; the preview is calculated asynchronously, so the
                // test waits for the first update.
                var updates = 0;
                scheduler.Administration.ScheduleUpdated += (s, e) => updates++;
                var before = scheduler.Administration.ReadEntireSchedule();
                // Nothing is planned before CalculateSchedule, so both timing lists start empty.
                Assert.Empty(before.SampleTimings);
                Assert.Empty(before.ActionBlockTimings);

                // Without the @overlappable line the script is planned as a plain method.
                var script = overlappable ? Overlappable : Overlappable.Replace("@overlappable\n", string.Empty);
                scheduler.Administration.CalculateSchedule(scheduler.ClientId, scheduler.CreateSamples(script, "P1", "P2"));
                TestScheduler.WaitUntil(() => updates > 0, 10);

                var plan = scheduler.Administration.ReadEntireSchedule();
                var samples = plan.SampleTimings.Cast<SampleTimingInformation>().ToList();
                Assert.Equal(new[] { "P1", "P2" }, samples.Select(s => s.JobId));
                // Overlappable: P1's wait (2 to 5) frees the robot, so P2 starts at 2; P2's
                // handling and injection use 2 to 4 and its wash runs 7 to 8, after P1's wash ends
                // at 6. Plain: the robot is held until P1 ends at 6.
                Assert.Equal(new[] { 0, secondStart }, samples.Select(s => s.StartTime));
                var blocks = samples[1].ActionBlocks.ToList();
                Assert.Equal(new[] { ActionBlockType.SampleHandling, ActionBlockType.Injection, ActionBlockType.Wait, ActionBlockType.Wash }, blocks.Select(b => b.Type));
                // Block StartTimes are offsets within the job, so P2's blocks repeat P1's 0, 1, 2,
                // 5 whatever P2's own start.
                Assert.Equal(new[] { 0, 1, 2, 5 }, blocks.Select(b => b.StartTime));
                Assert.Equal(new[] { 1, 1, 3, 1 }, blocks.Select(b => b.Duration));
                Assert.Equal("RobotArmLeft", blocks[0].AssignedResourceId);
                // An overlappable wait is moved onto Main, index 1; a plain wait stays on Robot,
                // index 0.
                Assert.Equal(overlappable ? ResourceType.Main : ResourceType.Robot, blocks[2].AssignedResourceType);
                Assert.Equal(overlappable ? 1 : 0, blocks[2].AssignedResourceIndex);
                Assert.Contains(plan.AllocatedResources, r => r.Identifier == "Agitator" && r.PositionCount == 4);
                var references = blocks.Cast<ActionBlockTimingInformationReference>().ToList();
                // An XML round trip of the block references must keep every ReferenceId in order.
                var serializer = new XmlSerializer(typeof(List<ActionBlockTimingInformationReference>));
                var xml = new StringWriter();
                serializer.Serialize(xml, references);
                var read = (List<ActionBlockTimingInformationReference>)serializer.Deserialize(new StringReader(xml.ToString()));
                Assert.Equal(references.Select(r => r.ReferenceId), read.Select(r => r.ReferenceId));
                // A preview executes no activity and writes no timing entry.
                Assert.Empty(scheduler.Machine.ExecutedActivities);
                Assert.Equal(0, store.GetNumberOfStoredTimingInfos());

                // The sample is created before Unlock; after it, the same client may no longer
                // calculate a schedule.
                var unlocked = scheduler.CreateSamples(script, "P3");
                scheduler.Administration.Unlock(scheduler.ClientId);
                Assert.ThrowsAny<PalException>(() => scheduler.Administration.CalculateSchedule(scheduler.ClientId, unlocked));
            }
        }

        /// <summary>
        /// The preview with a buffer time: each wait between robot actions gets a buffer of at most its gap, and a
        /// single landing block is taken out of the plan while the other blocks stay.
        /// </summary>
        [Fact]
        public void SchedulePreviewBuffersEachWaitAndTakesOutOnlyTheLandingBlock()
        {
            // The settings are written through the shared instance, so the finally block resets
            // them for later tests.
            var settings = SchedulerSettings.Instance();
            var buffered = settings.ReadSettings();
            buffered.BufferTime = 2;
            settings.WriteSettings(buffered);
            try
            {
                using (var scheduler = new TestScheduler())
                {
                    var updates = 0;
                    scheduler.Administration.ScheduleUpdated += (s, e) => updates++;
                    // The script becomes SampleHandling, wait 1, Injection, wait 3,
                    // LandingActionBlock, Wash. Only the landing block is expected to drop out of
                    // the plan.
                    var script = Overlappable.Replace("wait 3\n", "wait 3\nblock LandingActionBlock Robot\nMove Target=TrayHolder\n")
                                             .Replace("block Injection Robot\n", "wait 1\nblock Injection Robot\n");
                    scheduler.Administration.CalculateSchedule(scheduler.ClientId, scheduler.CreateSamples(script, "L1"));
                    TestScheduler.WaitUntil(() => updates > 0, 10);

                    var blocks = scheduler.Administration.ReadEntireSchedule().SampleTimings.Single().ActionBlocks.ToList();
                    Assert.Equal(new[] { ActionBlockType.SampleHandling, ActionBlockType.Wait, ActionBlockType.Buffer, ActionBlockType.Injection,
                                         ActionBlockType.Wait, ActionBlockType.Buffer, ActionBlockType.Wash }, blocks.Select(b => b.Type));
                    // Each buffer is the smaller of BufferTime and its wait: min(2, 1) = 1 and
                    // min(2, 3) = 2.
                    Assert.Equal(new[] { 1, 2 }, blocks.Where(b => b.Type == ActionBlockType.Buffer).Select(b => b.Duration));
                }
            }
            finally
            {
                // Writing a new PersistentSchedulerSettings restores the defaults rather than the
                // values read before the test.
                settings.WriteSettings(new PersistentSchedulerSettings());
            }
        }

        /// <summary>
        /// Write, read, count, delete and delete-all on the store the runs use; entries outlive the scheduler.
        /// </summary>
        [Fact]
        public void TimingInformationIsStoredReadAndDeletedAndOutlivesTheScheduler()
        {
            // The sample is declared outside the first using block so that its method name and
            // hash can be read under the second scheduler.
            ISample sample;
            using (var scheduler = new TestScheduler())
            {
                var store = Store(scheduler);
                store.DeleteAllTimingInformationData();
                sample = scheduler.CreateSamples(Overlappable, "T1")[0];
                Assert.Null(store.ReadTimingInformationData("Unknown", "0"));
                WriteTiming(store, sample, 0);
                // A second entry under a different key checks that the count covers all keys and
                // that deleting one key leaves the other.
                store.WriteTimingInformationData("Other", "1", new SampleTimingInformation(string.Empty, 0, new List<IActionBlockTimingInformation>
                {
                    Entry(1, ActionBlockType.Wash, ResourceType.Robot, 0, 4)
                }));
                Assert.Equal(2, store.GetNumberOfStoredTimingInfos());
                // An empty method name is rejected with an ArgumentException rather than read as
                // an unknown key.
                Assert.ThrowsAny<ArgumentException>(() => store.ReadTimingInformationData(string.Empty, "1"));
            }

            // A new scheduler sees the entries written under the first one.
            using (var scheduler = new TestScheduler())
            {
                var store = Store(scheduler);
                var read = store.ReadTimingInformationData(sample.Script.MethodName, sample.Script.MethodHash).ActionBlocks.ToList();
                Assert.Equal(new[] { ActionBlockType.SampleHandling, ActionBlockType.Injection, ActionBlockType.Wait, ActionBlockType.Wash }, read.Select(b => b.Type));
                Assert.Equal(new[] { 0, 1, 2, 5 }, read.Select(b => b.StartTime));
                Assert.Equal(new[] { 1, 1, 3, 1 }, read.Select(b => b.Duration));

                store.DeleteTimingInformationData(sample.Script.MethodName, sample.Script.MethodHash);
                Assert.Null(store.ReadTimingInformationData(sample.Script.MethodName, sample.Script.MethodHash));
                Assert.Equal(1, store.GetNumberOfStoredTimingInfos());
                store.DeleteAllTimingInformationData();
                Assert.Equal(0, store.GetNumberOfStoredTimingInfos());
            }
        }

        private static LocalSchedulerService Store(TestScheduler scheduler)
        {
            // The timing-store operations are reached by casting the host's service to
            // LocalSchedulerService.
            return (LocalSchedulerService)scheduler.Host.Service;
        }

        private static IActionBlockTimingInformation Entry(int id, ActionBlockType type, ResourceType resourceType, int start, int duration)
        {
            // Builds a block with an empty resource id, index 0 and state Created; only type,
            // resource type, start and duration vary.
            return new ActionBlockTimingInformation(id, type, resourceType, string.Empty, 0, start, duration, ActionBlockState.Created);
        }

        /// <summary>Stores the timing of Overlappable (with the injection's planned length) or the given blocks.</summary>
        private static void WriteTiming(LocalSchedulerService store, ISample sample, int injection, params IActionBlockTimingInformation[] blocks)
        {
            // With no blocks given, Overlappable's layout is used. Math.Max(1, injection) makes 0
            // and 1 both give 1 s, and only the injection's length changes, while the later starts
            // stay fixed.
            if (blocks.Length == 0)
            {
                blocks = new[]
                {
                    Entry(1, ActionBlockType.SampleHandling, ResourceType.Robot, 0, 1),
                    Entry(2, ActionBlockType.Injection, ResourceType.Robot, 1, Math.Max(1, injection)),
                    Entry(3, ActionBlockType.Wait, ResourceType.Robot, 2, 3),
                    Entry(4, ActionBlockType.Wash, ResourceType.Robot, 5, 1)
                };
            }
            // Entries are keyed by method name and hash, so every sample of the same script shares
            // the entry written here.
            store.WriteTimingInformationData(sample.Script.MethodName, sample.Script.MethodHash,
                                             new SampleTimingInformation(string.Empty, 0, blocks.ToList()));
        }

        /// <summary>
        /// Callers must lock the returned list itself, the same object the handler locks on when it
        /// adds.
        /// </summary>
        private static List<ScheduleEventArgs> Record(TestScheduler scheduler)
        {
            var events = new List<ScheduleEventArgs>();
            scheduler.Execution.ScheduleExecutionEvent += (s, e) => { lock (events) events.Add(e); };
            return events;
        }

        private static List<int> Ids(List<ScheduleEventArgs> events, ScheduleRuntimeEvent kind)
        {
            // The ids are copied under the lock, so callers can poll them while events still
            // arrive.
            lock (events)
            {
                return events.Where(e => e.Event == kind).Select(e => e.ActionBlockId).ToList();
            }
        }

        private static int Count(List<ScheduleEventArgs> events, ScheduleRuntimeEvent kind)
        {
            return Ids(events, kind).Count;
        }

        /// <summary>The sample's block of that type in the live schedule; its StartTime is the offset in the job.</summary>
        private static IActionBlockTimingInformation Block(TestScheduler scheduler, string sampleId, ActionBlockType type)
        {
            // Single throws if the sample is no longer in the live schedule or if the type occurs
            // twice in it, so it must be called while the sample is planned.
            var sample = scheduler.Administration.ReadEntireSchedule().SampleTimings.Cast<SampleTimingInformation>().Single(s => s.JobId == sampleId);
            return sample.ActionBlocks.Single(b => b.Type == type);
        }

        private static List<SampleStateChangedEventArgs> RecordStates(TestScheduler scheduler)
        {
            var changes = new List<SampleStateChangedEventArgs>();
            // The state-change handler locks on the list it returns, like Record.
            scheduler.Execution.SampleStateChanged += (s, e) => { lock (changes) changes.Add(e); };
            return changes;
        }

        private static DateTime Time(List<SampleStateChangedEventArgs> changes, string sampleId, SampleState state)
        {
            lock (changes)
            {
                // First throws if the state has not been recorded yet, so callers wait for that
                // state before reading its time.
                return changes.First(e => e.SampleId == sampleId && e.NewState == state).Timestamp;
            }
        }
    }
}
