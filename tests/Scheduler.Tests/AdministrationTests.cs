/*
 * Tests the scheduler's administration API: which clients may take the scheduler lock and when
 * they lose it, the access mode, reading, writing and persisting settings, and the system
 * configuration text. Each client is a CDS session opened on the simulated machine with a role and
 * a description, and the lock holder is listed by that description. Settings written by one
 * scheduler survive into later ones, so the class writes default persistent settings both before
 * and after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler.DtoImplementation;
using Telbezo.Palplus.Scheduler.Implementation;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    public class AdministrationTests : IDisposable
    {
        public AdministrationTests()
        {
            // xUnit creates a new instance for each test, so calling Dispose here starts every
            // test from the default stored settings.
            Dispose();
        }

        public void Dispose()
        {
            // The stored settings are shared by every TestScheduler created later, including those
            // in other test classes.
            SchedulerSettings.Instance().WriteSettings(new PersistentSchedulerSettings());
        }

        private static string OpenClient(TestScheduler scheduler, string role, string description)
        {
            // The machine takes a Guid while the administration calls take its string form. A null
            // role is accepted here and gives a client without a role.
            var clientId = Guid.NewGuid();
            scheduler.Machine.OpenCdsClientSession(clientId, role, description);
            return clientId.ToString();
        }

        private static string Text(ISchedulerSettings settings)
        {
            // Compares settings by their text, so two separately read objects with the same values
            // compare as equal.
            return new SchedulerSettingsData(settings).ToString();
        }

        private static int LockingNotifications(TestScheduler scheduler)
        {
            return scheduler.Machine.StatusService.Notifications.Count(n => n == Notification.LockingStateChanged);
        }

        [Fact]
        public void ClientWithRoleLocksIsListedAndUnlocksWithNotifications()
        {
            // Passing false starts the client without the lock, as the empty GetConnectedCds right
            // after shows.
            using (var scheduler = new TestScheduler(false))
            {
                var admin = scheduler.Administration;
                Assert.True(admin.CanLock(scheduler.ClientId));
                Assert.Empty(admin.GetConnectedCds());

                Assert.True(admin.Lock(scheduler.ClientId, "Test CDS"));
                Assert.Equal(new[] { "Test CDS" }, admin.GetConnectedCds().ToArray());
                Assert.Equal(1, LockingNotifications(scheduler));
                Assert.True(admin.CanLock(scheduler.ClientId));

                // Locking again while already holding the lock succeeds and raises no further
                // LockingStateChanged notification.
                Assert.True(admin.Lock(scheduler.ClientId, "Test CDS"));
                Assert.Equal(1, LockingNotifications(scheduler));
                Assert.Equal(0, admin.GetNumberOfQueuedSamples(scheduler.ClientId));

                // The list taken before Unlock still holds the name afterwards, while a fresh call
                // returns an empty list.
                var connectedBefore = admin.GetConnectedCds();
                admin.Unlock(scheduler.ClientId);
                Assert.Equal(new[] { "Test CDS" }, connectedBefore);
                Assert.Empty(admin.GetConnectedCds());
                Assert.Equal(2, LockingNotifications(scheduler));
                // A second Unlock raises no notification; without the lock, the queued-sample
                // count is refused.
                admin.Unlock(scheduler.ClientId);
                Assert.Equal(2, LockingNotifications(scheduler));
                Assert.Throws<PalAccessDeniedException>(() => admin.GetNumberOfQueuedSamples(scheduler.ClientId));

                // An empty description is listed as "Unknown".
                Assert.True(admin.Lock(scheduler.ClientId, string.Empty));
                Assert.Equal(new[] { "Unknown" }, admin.GetConnectedCds().ToArray());
            }
        }

        [Fact]
        public void LockIsRefusedForSameRoleNoRoleUnknownClientClientsPastTheLimitAndBusyRobot()
        {
            using (var scheduler = new TestScheduler(true, "GC1", "GC2", "GC3"))
            {
                var admin = scheduler.Administration;
                var sameRole = OpenClient(scheduler, "GC1", "Same role");
                var noRole = OpenClient(scheduler, null, "No role");
                var unknown = Guid.NewGuid().ToString();
                var second = OpenClient(scheduler, "GC2", "Second");
                var third = OpenClient(scheduler, "GC3", "Third");

                // A second client with the holder's role, a client without a role, and an id with
                // no session are all refused.
                foreach (var refused in new[] { sameRole, noRole, unknown })
                {
                    Assert.False(admin.CanLock(refused));
                    Assert.False(admin.Lock(refused, "Refused"));
                }

                Assert.True(admin.Lock(second, "Second"));
                // With the test client and "Second" both holding the lock, "Third" is refused.
                // Sorting descending fixes the order because "Test CDS" sorts after "Second".
                Assert.False(admin.CanLock(third));
                Assert.False(admin.Lock(third, "Third"));
                Assert.Equal(new[] { "Test CDS", "Second" }, admin.GetConnectedCds().OrderByDescending(d => d).ToArray());

                admin.Unlock(second);
                var robotOwner = Guid.NewGuid();
                // While another owner holds the machine's robot resource, Lock returns false even
                // for the test client, which already holds the lock; once the robot is free,
                // "Third" gets in.
                Assert.True(scheduler.Machine.ControlService.LockResource(robotOwner, RobotResources.Robot));
                Assert.False(admin.Lock(third, "Third"));
                Assert.False(admin.Lock(scheduler.ClientId, "Test CDS"));
                scheduler.Machine.ControlService.UnlockResource(robotOwner, RobotResources.Robot);
                Assert.True(admin.Lock(third, "Third"));
                Assert.Equal(2, admin.GetConnectedCds().Count());
            }
        }

        [Fact]
        public void ExclusiveModeGivesTheLockOnlyToTheFirstClient()
        {
            using (var scheduler = new TestScheduler(true, "GC1", "GC2"))
            {
                var admin = scheduler.Administration;
                var other = OpenClient(scheduler, "GC2", "Other");
                // Exclusive mode is set by the lock holder.
                admin.SetAccessMode(scheduler.ClientId, SchedulerAccessMode.Exclusive);

                Assert.False(admin.CanLock(other));
                Assert.False(admin.Lock(other, "Other"));
                Assert.True(admin.Lock(scheduler.ClientId, "Test CDS"));

                admin.Unlock(scheduler.ClientId);
                // Once the holder unlocks, "Other" locks first and the original client is refused
                // in turn.
                Assert.True(admin.Lock(other, "Other"));
                Assert.False(admin.Lock(scheduler.ClientId, "Test CDS"));
                Assert.Equal(new[] { "Other" }, admin.GetConnectedCds().ToArray());
            }
        }

        [Fact]
        public void TimedOutSessionLosesTheLockAndGetsItBackWhenItsRoleIsFree()
        {
            using (var scheduler = new TestScheduler())
            {
                var admin = scheduler.Administration;
                var holder = new Guid(scheduler.ClientId);

                // A timed-out session drops out of the connected list and loses access to
                // lock-only calls.
                scheduler.Machine.TimeOutClientSession(holder);
                Assert.Empty(admin.GetConnectedCds());
                Assert.Throws<PalAccessDeniedException>(() => admin.GetNumberOfQueuedSamples(scheduler.ClientId));

                // Reinitializing the session gives the lock back.
                scheduler.Machine.ReinitializeClientSession(holder);
                Assert.Equal(new[] { "Test CDS" }, admin.GetConnectedCds().ToArray());
                Assert.Equal(0, admin.GetNumberOfQueuedSamples(scheduler.ClientId));

                scheduler.Machine.TimeOutClientSession(holder);
                var sameRole = OpenClient(scheduler, TestScheduler.Role, "Same role");
                // While the holder is timed out, a new client of the same role can take the lock,
                // and reinitializing the holder does not take it back.
                Assert.True(admin.Lock(sameRole, "Same role"));
                scheduler.Machine.ReinitializeClientSession(holder);
                Assert.Equal(new[] { "Same role" }, admin.GetConnectedCds().ToArray());

                admin.Unlock(sameRole);
                // After that client unlocks, reinitializing the old holder restores its lock.
                scheduler.Machine.ReinitializeClientSession(holder);
                Assert.Equal(new[] { "Test CDS" }, admin.GetConnectedCds().ToArray());
            }
        }

        [Fact]
        public void ClosedSessionLosesLockAndRole()
        {
            using (var scheduler = new TestScheduler())
            {
                var admin = scheduler.Administration;
                var sameRole = OpenClient(scheduler, TestScheduler.Role, "Same role");

                // Closing the session, unlike a timeout, leaves the client unable to lock and
                // frees its role for the other client.
                scheduler.Machine.CloseClientSession(new Guid(scheduler.ClientId));

                Assert.Empty(admin.GetConnectedCds());
                Assert.False(admin.CanLock(scheduler.ClientId));
                Assert.False(admin.Lock(scheduler.ClientId, "Test CDS"));
                Assert.True(admin.Lock(sameRole, "Same role"));
            }
        }

        [Fact]
        public void CallsThatNeedTheLockRefuseAClientWithout()
        {
            using (var scheduler = new TestScheduler(true, "GC1", "GC2"))
            {
                var admin = scheduler.Administration;
                var other = OpenClient(scheduler, "GC2", "Other");
                var samples = scheduler.CreateSamples(TestScheduler.Method, "S1");
                var settings = admin.ReadSchedulerSettings();

                // Each call that needs the lock refuses a client without it. Lock(null) throws
                // instead of returning false.
                Assert.Throws<PalAccessDeniedException>(() => admin.GetNumberOfQueuedSamples(other));
                Assert.Throws<PalAccessDeniedException>(() => admin.SetAccessMode(other, SchedulerAccessMode.Exclusive));
                Assert.Throws<PalAccessDeniedException>(() => admin.WriteSchedulerSettings(other, settings));
                Assert.Throws<PalAccessDeniedException>(() => admin.CalculateSchedule(other, samples));
                Assert.Throws<PalAccessDeniedException>(() => scheduler.Execution.ExecuteSamples(other, samples, false));
                Assert.Throws<PalAccessDeniedException>(() => scheduler.Execution.StopMySamples(other));
                Assert.Throws<PalAccessDeniedException>(() => scheduler.Creation.CurrentlyRunningSample(other));
                Assert.Throws<PalAccessDeniedException>(() => admin.Lock(null, "No id"));
                // GetAccessMode and GetTotalNumberOfQueuedSamples need no client id.
                Assert.Equal(SchedulerAccessMode.Free, admin.GetAccessMode());
                Assert.Equal(0, admin.GetTotalNumberOfQueuedSamples());
            }
        }

        [Fact]
        public void LockHolderSetsTheAccessModeAndReadsItBack()
        {
            using (var scheduler = new TestScheduler())
            {
                var admin = scheduler.Administration;
                Assert.Equal(SchedulerAccessMode.Free, admin.GetAccessMode());

                admin.SetAccessMode(scheduler.ClientId, SchedulerAccessMode.AnyMode);

                Assert.Equal(SchedulerAccessMode.AnyMode, admin.GetAccessMode());
                // The access mode is also part of the settings object that ReadSchedulerSettings
                // returns.
                Assert.Equal(SchedulerAccessMode.AnyMode, admin.ReadSchedulerSettings().AccessMode);
            }
        }

        [Fact]
        public void WrittenSettingsAreStoredAndReadByASchedulerCreatedAfterwards()
        {
            using (var scheduler = new TestScheduler())
            {
                var admin = scheduler.Administration;
                var settings = admin.ReadSchedulerSettings();
                // The constructor reset makes the first read equal to freshly constructed
                // persistent settings.
                Assert.Equal(Text(new PersistentSchedulerSettings()), Text(settings));

                settings.BufferTime = 3600;
                settings.AccessMode = SchedulerAccessMode.ServiceMode;
                settings.ResetRobotWhenGoingIdle = false;
                settings.TemporarySuppressResetRobot = true;
                settings.AutomaticResetOnAbort = false;
                settings.AutomaticResetOnError = false;
                settings.ErrorReactionMode = ErrorReaction.Continue;
                settings.EnableDebugInExecutionLog = true;
                settings.DisableTerminalStopDuringRun = true;
                // WriteSchedulerSettings returns settings with the same text as those written;
                // 3600 is accepted as BufferTime.
                Assert.Equal(Text(settings), Text(admin.WriteSchedulerSettings(scheduler.ClientId, settings)));

                // A scheduler created afterwards reads the written values back.
                using (var later = new TestScheduler(false))
                {
                    Assert.Equal(Text(settings), Text(later.Administration.ReadSchedulerSettings()));
                }

                var file = Path.Combine(AppEnvironment.ObjectDataStorePath, "Scheduler.config");
                using (var reader = new StreamReader(file, Encoding.UTF8))
                {
                    // The settings are stored as UTF-8 XML of PersistentSchedulerSettings in
                    // Scheduler.config under AppEnvironment.ObjectDataStorePath.
                    var stored = (ISchedulerSettings)XmlSerialization.GetXmlSerializer<PersistentSchedulerSettings>().Deserialize(reader);
                    Assert.Equal(Text(settings), Text(stored));
                }
            }
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(3601)]
        public void BufferTimeOutsideTheLimitsIsRefusedAndNotStored(int bufferTime)
        {
            using (var scheduler = new TestScheduler())
            {
                var admin = scheduler.Administration;
                var settings = admin.ReadSchedulerSettings();
                settings.BufferTime = bufferTime;
                settings.AccessMode = SchedulerAccessMode.AnyMode;

                // With 3600 accepted, -1 and 3601 both make the whole write fail.
                Assert.Throws<PalOperationFailedException>(() => admin.WriteSchedulerSettings(scheduler.ClientId, settings));

                // Nothing from the refused write is stored: BufferTime stays 0 and the access mode
                // change to AnyMode is dropped as well.
                Assert.Equal(0, admin.ReadSchedulerSettings().BufferTime);
                Assert.Equal(SchedulerAccessMode.Free, admin.GetAccessMode());
            }
        }

        [Fact]
        public void SystemConfigurationInformationIsTheMachinesText()
        {
            using (var scheduler = new TestScheduler(false))
            {
                var text = scheduler.Administration.GetSystemConfigurationInformation();

                // The text is the machine data service's system information string, and it
                // includes the test client's role.
                Assert.Equal(scheduler.Machine.DataService.GetSystemInformation().ToString(), text);
                Assert.Contains(TestScheduler.Role, text);
            }
        }
    }
}
