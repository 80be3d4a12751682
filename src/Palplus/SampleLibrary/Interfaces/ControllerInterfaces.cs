using System;

namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// The parts of the scheduler that samples and executors use.
    /// </summary>
    public interface ISchedulerController
    {
        /// <summary>Access to the machine layer.</summary>
        IMachineLayerAccess MachineAccess { get; }

        /// <summary>Access to the resources.</summary>
        IResourceAccess ResourceAccess { get; }

        /// <summary>Access to the settings.</summary>
        IConfigurationAccess Configuration { get; }

        /// <summary>Cleanup after samples and batches.</summary>
        ICleanupControl Cleanup { get; }

        /// <summary>Fake injections.</summary>
        IFakeInjectionControl FakeInjection { get; }

        /// <summary>The robot lock of the schedulers.</summary>
        IResourceLocking Locking { get; }
    }

    /// <summary>
    /// The robot lock held by one scheduler kind at a time.
    /// </summary>
    public interface IResourceLocking
    {
        /// <summary>Raised after the lock was returned.</summary>
        event Action RobotLockFree;

        /// <summary>Takes the robot lock for the scheduler kind; true when it was acquired.</summary>
        bool AcquireLock(SchedulerKind schedulerKind);

        /// <summary>Returns the robot lock of the scheduler kind.</summary>
        void ReturnLock(SchedulerKind schedulerKind);

        /// <summary>True when the scheduler kind holds the robot lock.</summary>
        bool HasRobotLock(SchedulerKind schedulerKind);

        /// <summary>True when any scheduler holds the robot lock.</summary>
        bool HasAnyLock();
    }

    /// <summary>
    /// Cleanup activities after samples and batches.
    /// </summary>
    public interface ICleanupControl
    {
        /// <summary>Runs the cleanup after the sample.</summary>
        void ResetAfterSample(ISampleContext context);

        /// <summary>Moves the robot arms to their home position.</summary>
        void MoveRobotArmsToHome(ISampleContext context);

        /// <summary>Resets the robot.</summary>
        void ResetRobot(ISampleBatch batch);
    }

    /// <summary>
    /// Fake injections on the chromatograph of a sample's client role.
    /// </summary>
    public interface IFakeInjectionControl
    {
        /// <summary>Does the fake injection when the sample is at a point that allows it; true when it was done.</summary>
        bool DoFakeInjectionAtAppropriateTime(ISampleContext sampleContext);

        /// <summary>Does the fake injection.</summary>
        void DoFakeInjection(ISampleContext sampleContext);
    }

    /// <summary>
    /// Reading and writing of the scheduler settings.
    /// </summary>
    public interface IConfigurationAccess
    {
        /// <summary>A copy of the stored settings.</summary>
        ISchedulerSettings ReadSchedulerSettings();

        /// <summary>Stores the settings for a client that holds the lock.</summary>
        ISchedulerSettings WriteSchedulerSettings(string clientId, ISchedulerSettings newSettings);

        /// <summary>The machine's system information as text.</summary>
        string GetSystemInformation();

        /// <summary>Sets the access mode for a client that holds the lock.</summary>
        void SetAccessMode(string clientId, SchedulerAccessMode accessMode);

        /// <summary>The stored access mode.</summary>
        SchedulerAccessMode GetAccessMode();
    }
}
