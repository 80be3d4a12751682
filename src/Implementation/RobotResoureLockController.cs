using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using NLog;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// Handles the robot resource locking.
    /// </summary>
    public class RobotResoureLockController : IResourceLocking
    {
        /// <summary>
        /// Whether the robot is locked, and by which scheduler. whoHasLock is meaningful only while
        /// hasLock is true.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("Telbezo.Palplus.Scheduler.RobotResoureLockController");
        private readonly IMachineControlService controlService;
        private bool hasLock;

        public event Action RobotLockFree;

        private SchedulerKind whoHasLock;

        /// <summary>
        /// Create instance of resource lock controller
        /// </summary>
        /// <param name="controlService">Machine control service instance.</param>
        public RobotResoureLockController(IMachineControlService controlService)
        {
            if (controlService == null) throw new ArgumentNullException("controlService");

            this.controlService = controlService;
            hasLock = false;
            whoHasLock = SchedulerKind.OfflineScheduler; // Some dummy value, does not matter this value since hasLock is false
        }

        /// <summary>
        /// Acquire locks for scheduler.
        /// </summary>
        /// <param name="schedulerKind">Which task is trying to reserve locks.</param>
        /// <returns>true if lock is acquired, removed; otherwise false is returned.</returns>
        public bool AcquireLock(SchedulerKind schedulerKind)
        {
            // Only one holder at a time; a second acquire throws even for the same scheduler kind.
            if (hasLock) throw new InvalidOperationException("Has already robot resource lock!");

            var parameterDao = SchedulerSettings.Instance().ReadSettings();
            var lockResources = RobotResources.Robot;
            // The terminal Key is locked as well when DisableTerminalStopDuringRun is set. The
            // setting is read only at acquire time.
            if (parameterDao.DisableTerminalStopDuringRun) lockResources |= RobotResources.Key;
            bool lockSuccess = controlService.LockResource(MachineAccessHelper.SchedulerClientId, lockResources);
            
            if (!lockSuccess)
            {
                logger.Error(CultureInfo.InvariantCulture, "Could not acquire robot resource lock");
            }
            else
            {
                logger.Info(string.Format(CultureInfo.InvariantCulture, "Acquired robot resource lock successfully for {0}", schedulerKind));

                // Enter activity execution mode
                try
                {
                    controlService.EnterActivityExecutionMode(MachineAccessHelper.SchedulerClientId);
                }
                catch (PalException e)
                {
                    logger.ErrorException("Unable to enter Activity execution mode.", e);
                    // Releases the resources just locked, so nothing stays held without a recorded
                    // lock.
                    controlService.UnlockResource(MachineAccessHelper.SchedulerClientId, lockResources);
                    hasLock = false;
                    lockSuccess = false;
                }
            }
            hasLock = lockSuccess;
            // Set even on failure; it is ignored while hasLock is false.
            whoHasLock = schedulerKind;
            return lockSuccess;
        }

        /// <summary>
        /// Free locks and gives back.
        /// </summary>
        /// <param name="schedulerKind">Which task is trying to remove locks.</param>
        public void ReturnLock(SchedulerKind schedulerKind)
        {
            if (!hasLock) throw new InvalidOperationException("Has no robot resource lock, cannot return lock!");
            if (whoHasLock != schedulerKind) throw new InvalidOperationException("Other scheduler returns robot resource lock than has lock");

            logger.Info(string.Format(CultureInfo.InvariantCulture, "Returning robot resource lock for {0}", schedulerKind));

            // Always unlocks Robot and Key, whether or not Key was part of the acquired lock.
            controlService.UnlockResource(MachineAccessHelper.SchedulerClientId, RobotResources.Robot | RobotResources.Key);

            // Cleared before raising RobotLockFree so handlers can call AcquireLock without it
            // throwing.
            hasLock = false;

            if (RobotLockFree != null)
            {
                RobotLockFree();
            }
        }

        /// <summary>
        /// Check if a specific scheduler has robot lock.
        /// </summary>
        /// <param name="schedulerKind">Which scheduler to check, if it has robot lock.</param>
        /// <returns>true if specified scheduler has robot lock; otherwise false is returned.</returns>
        public bool HasRobotLock(SchedulerKind schedulerKind)
        {
            if (!hasLock) return false;
            if (whoHasLock != schedulerKind) return false;

            return true;
        }

        /// <summary>
        /// Check if less any scheduler has robot lock.
        /// </summary>
        /// <returns>true if less one scheduler has robot lock; otherwise false is returned.</returns>
        public bool HasAnyLock()
        {
            // Covers only these two scheduler kinds.
            return HasRobotLock(SchedulerKind.OfflineScheduler) || HasRobotLock(SchedulerKind.OnlineScheduler);
        }
    }
}
