/*
 * Tracks which clients hold the robot lock, the role each known client announced, and which lock
 * holders lost their lock by timing out, all under one lock object. Session events arrive through
 * OnClientStateChanged: an initialized client registers its role, a timeout sets its lock entry
 * aside, a close drops both lock and role, and a timed-out client that initializes again regains
 * its lock through the normal Lock path. Lock succeeds only when CanLock's limits allow it, the
 * client has a known role, and the machine control service reports the robot resource as lockable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.Session;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.PalPlusApi.Scheduler;
using Telbezo.Palplus.SampleLibrary;
using NLog;
using System.Globalization;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public class LockAndRoleManager
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(LockAndRoleManager).FullName);

        /// <summary>
        /// Static, so every instance shares one limit; each constructor call and the
        /// NumberOfAllowedCds setter overwrite it.
        /// </summary>
        private static int maxNumberOfAllowedCds;
        private readonly SchedulerSettings schedulerSettings;
        /// <summary>
        /// Current lock holders; Lock adds a client only when it is not already present, so each
        /// client id appears at most once.
        /// </summary>
        private readonly IList<CdsValueObject> clientsWithLock = new List<CdsValueObject>();
        /// <summary>
        /// Former holders whose session timed out, kept with their description so their lock can be
        /// restored when they initialize again.
        /// </summary>
        private readonly IList<CdsValueObject> timedOutClients = new List<CdsValueObject>();
        /// <summary>
        /// Maps client id to role; it is filled on initialization and cleared on close, and a
        /// client must be here for CanLock and Lock to succeed.
        /// </summary>
        private readonly IDictionary<string, string> knownClientRoles = new Dictionary<string, string>();
        private readonly object syncObject = new object();
        private readonly IMachineControlService machineControlService;

        public LockAndRoleManager(int numberOfAllowedCds, IMachineControlService machineControlService)
        {
            if (numberOfAllowedCds <= 0)
            {
                throw new ArgumentOutOfRangeException("numberOfAllowedCds", "must be larger than 0");
            }

            maxNumberOfAllowedCds = numberOfAllowedCds;
            this.schedulerSettings = SchedulerSettings.Instance();
            this.machineControlService = machineControlService;
        }

        internal static int NumberOfAllowedCds
        {
            get { return maxNumberOfAllowedCds; }
            set { maxNumberOfAllowedCds = value; }
        }

        public int NumberOfReservedLocks
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.clientsWithLock.Count;
                }
            }
        }

        public bool HasLock(string clientId)
        {
            return this.DoesLockingListContain(clientId);
        }

        /// <summary>
        /// Throws PalAccessDeniedException when the client holds no lock, including for a null or
        /// empty id.
        /// </summary>
        public void HasLockAndThrowExceptionIfNot(string clientId)
        {
            if (!this.HasLock(clientId))
            {
                throw new PalAccessDeniedException("Cannot proceed.\nThe robot is already locked by another client.");
            }
        }

        /// <summary>
        /// A null description throws, but an empty one is stored as Unknown. Returns whether the
        /// client holds the lock afterwards; lockingStateHasChanged is true only when a new entry
        /// was added. The debug report runs after the lock is released.
        /// </summary>
        public bool Lock(string clientId, string cdsDescription, out bool lockingStateHasChanged)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException("clientId");
            }

            if (cdsDescription == null)
            {
                throw new ArgumentNullException("cdsDescription");
            }

            if (string.IsNullOrEmpty(cdsDescription))
            {
                cdsDescription = "Unknown";
            }

            // The checks and the add are taken together, so two clients cannot both pass the
            // checks before either is added.
            bool lockResult;
            lock (this.syncObject)
            {
                lockResult = this.LockInternal(clientId, cdsDescription, out lockingStateHasChanged);
            }

            this.ReportAllStoredClients();

            return lockResult;
        }

        /// <summary>
        /// Called with syncObject held. An existing holder gets true with no change only while the
        /// robot is lockable; otherwise that holder passes CanLock and the role check, then reaches
        /// the final branch and gets false while keeping its entry.
        /// </summary>
        private bool LockInternal(string clientId, string cdsDescription, out bool lockingStateHasChanged)
        {
            lockingStateHasChanged = false;

            // Asks on behalf of the scheduler's own client id, not the calling client, whether the
            // robot resource can be locked.
            bool canIndividuallyLockRobot = this.machineControlService.CanLockResource(MachineAccessHelper.SchedulerClientId, RobotResources.Robot);

            if (this.DoesLockingListContain(clientId) && canIndividuallyLockRobot)
            {
                return true;
            }

            if (!this.CanLock(clientId))
            {
                return false;
            }

            string role;
            if (!this.TryGetAssignedRole(clientId, out role))
            {
                return false;
            }

            if (canIndividuallyLockRobot)
            {
                lock (this.syncObject)
                {
                    this.clientsWithLock.Add(new CdsValueObject(clientId, cdsDescription, role));
                }

                logger.Info("New Lock aquired: ClientId '{0}' ({1}), Role: {2}", clientId, cdsDescription, role);
                lockingStateHasChanged = true;

                return true;
            }
            else
            {
                // Robot may be busy and cannot be locked
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the client held a lock; its role and any timed-out entry are left
        /// as they are.
        /// </summary>
        public bool Unlock(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException("clientId");
            }

            return this.RemoveFromLockingList(clientId);
        }

        /// <summary>
        /// Checks run in order: an existing holder is allowed at once; otherwise the holder count
        /// must be below the limit, Exclusive mode allows no other holder, the client's role must
        /// be known, and no current holder may share that role. Example: limit 2, non-exclusive, A
        /// holds role X; B with role X is refused, C with role Y is accepted, and once C locks, any
        /// third client is refused by the count.
        /// </summary>
        public bool CanLock(string clientId)
        {
            if (clientId == null)
            {
                throw new ArgumentNullException("clientId");
            }

            if (this.DoesLockingListContain(clientId))
            {
                return true;
            }

            // Read through the property, which takes the lock on its own; the checks below are
            // atomic together only when the caller already holds syncObject, as LockInternal does.
            int numberOfReservedLocks = this.NumberOfReservedLocks;
            if (numberOfReservedLocks >= maxNumberOfAllowedCds)
            {
                logger.Warn("Cannot Lock due LockCount {0} > {1} AllowedCount", numberOfReservedLocks, maxNumberOfAllowedCds);
                return false;
            }

            if ((this.schedulerSettings.ReadSettings().AccessMode == SchedulerAccessMode.Exclusive) && (numberOfReservedLocks != 0))
            {
                logger.Warn("Cannot Lock Exclusive with {0} clients bearing lock", numberOfReservedLocks);
                return false;
            }

            string role;
            if (!this.TryGetAssignedRole(clientId, out role))
            {
                logger.Warn("Cannot Lock, Role must be available and not yet occupied: Role:{0} Client:{1}", role, clientId);
                return false;
            }

            CdsValueObject valueWithSameRole;
            lock (this.syncObject)
            {
                valueWithSameRole = this.clientsWithLock.FirstOrDefault(p => p.Role == role);
            }

            if (valueWithSameRole != null)
            {
                logger.Warn("Cannot Lock : No Client with Role {0} found", role);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns GetAssignedRole's PalOperationFailedException into false, leaving role empty.
        /// </summary>
        public bool TryGetAssignedRole(string clientId, out string role)
        {
            role = string.Empty;
            try
            {
                role = this.GetAssignedRole(clientId);
                return true;
            }
            catch (PalOperationFailedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws PalOperationFailedException for an unknown client or one stored with a null role;
        /// an empty role string is returned as it is.
        /// </summary>
        public string GetAssignedRole(string clientId)
        {
            string role;
            lock (this.syncObject)
            {
                if (!this.knownClientRoles.TryGetValue(clientId, out role))
                {
                    throw new PalOperationFailedException(string.Format(CultureInfo.InvariantCulture, "Client with ID {0} unknown", clientId));
                }
            }

            if (role == null)
            {
                throw new PalOperationFailedException(string.Format(CultureInfo.InvariantCulture, "Client with ID {0} has empty role", clientId));
            }

            return role;
        }

        /// <summary>
        /// Only TimedOut, Closed, and Initialized with a non-null role change state; other states
        /// are only logged and reported.
        /// </summary>
        public void OnClientStateChanged(IClient changedClient, ClientSessionState newState)
        {
            if (changedClient == null)
            {
                throw new ArgumentNullException("changedClient");
            }

            logger.Info(
                "Client state changed: New State: {0}, ClientId '{1}', Role: {2}, Description: {3}",
                newState,
                changedClient.ClientId,
                string.IsNullOrEmpty(changedClient.Role) ? "none" : changedClient.Role,
                string.IsNullOrEmpty(changedClient.Description) ? "none" : changedClient.Description);

            if (newState == ClientSessionState.TimedOut)
            {
                lock (this.syncObject)
                {
                    // A timed-out holder is recorded before it is unlocked, so a later Initialized
                    // event can restore its lock.
                    var clientWithLock = this.clientsWithLock.FirstOrDefault(p => p.ClientId == changedClient.ClientId.ToString());
                    if (clientWithLock != null)
                    {
                        this.timedOutClients.Add(clientWithLock);
                        logger.Debug("Client timed out and lost lock: ClientId '{0}' ({1}), Role: {2}", clientWithLock.Description, clientWithLock.ClientId, clientWithLock.Role);
                    }

                    this.Unlock(changedClient.ClientId.ToString());
                }
            }

            if (newState == ClientSessionState.Closed)
            {
                // Closing drops both the lock and the role, so the client cannot lock again until
                // it initializes again.
                this.Unlock(changedClient.ClientId.ToString());
                lock (this.syncObject)
                {
                    this.knownClientRoles.Remove(changedClient.ClientId.ToString());
                }

                logger.Debug("Client closed session: ClientId '{0}', Role: {1}", changedClient.ClientId, changedClient.Role);
            }

            if (newState == ClientSessionState.Initialized && changedClient.Role != null)
            {
                lock (this.syncObject)
                {
                    // Removing before adding replaces an existing role, because Dictionary.Add
                    // throws on a duplicate key.
                    this.knownClientRoles.Remove(changedClient.ClientId.ToString());
                    this.knownClientRoles.Add(changedClient.ClientId.ToString(), changedClient.Role);

                    logger.Debug("New Client connected: ClientId '{0}', Role: {1}", changedClient.ClientId, changedClient.Role);

                    // Re enable client timedout earlier
                    var clientTimedout = this.timedOutClients.FirstOrDefault(p => p.ClientId == changedClient.ClientId.ToString());
                    if (clientTimedout != null)
                    {
                        logger.Debug("New Client's connection has timed out earlier");
                        // Lock re-enters syncObject on this thread, which the re-entrant Monitor
                        // allows. The timed-out entry is kept when CanLock or Lock refuses, so a
                        // later initialization retries.
                        bool dummy;
                        if (this.CanLock(clientTimedout.ClientId) && this.Lock(clientTimedout.ClientId, clientTimedout.Description, out dummy))
                        {
                            this.timedOutClients.Remove(clientTimedout);
                            logger.Debug("New Client's Lock restored");
                        }
                    }
                }
            }

            this.ReportAllStoredClients();
        }

        /// <summary>
        /// Removes the first entry with this id; Lock never adds a second one.
        /// </summary>
        private bool RemoveFromLockingList(string clientId)
        {
            lock (this.syncObject)
            {
                // is it a client with a lock
                var clientWithLock = this.clientsWithLock.FirstOrDefault(p => p.ClientId == clientId);
                if (clientWithLock != null)
                {
                    this.clientsWithLock.Remove(clientWithLock);
                    logger.Info("Lock returned: ClientId '{0}' ({1}), Role: {2}", clientWithLock.Description, clientWithLock.ClientId, clientWithLock.Role);
                    return true;
                }

                return false;
            }
        }

        private bool DoesLockingListContain(string clientId)
        {
            // Null or empty ids are never treated as holders.
            if (string.IsNullOrEmpty(clientId))
            {
                return false;
            }

            lock (this.syncObject)
            {
                return this.clientsWithLock.FirstOrDefault(p => p.ClientId == clientId) != null;
            }
        }

        public IEnumerable<string> GetConnectedClientsDescription()
        {
            lock (this.syncObject)
            {
                // A copy taken under this lock, so later locks and unlocks do not reach it.
                return this.clientsWithLock.Select(clientWithLock => clientWithLock.Description).ToList();
            }
        }

        public IEnumerable<string> GetConnectedClientsId()
        {
            lock (this.syncObject)
            {
                // A copy of the holder ids, taken under the lock just as in
                // GetConnectedClientsDescription.
                return this.clientsWithLock.Select(clientWithLock => clientWithLock.ClientId).ToList();
            }
        }

        /// <summary>
        /// Clears only the holders; known roles and timed-out entries stay, so a timed-out client
        /// can still regain its lock when it initializes again.
        /// </summary>
        public void UnlockAll()
        {
            lock (this.syncObject)
            {
                this.clientsWithLock.Clear();
            }
        }

        private void ReportAllStoredClients()
        {
            // Returns before taking the lock when debug logging is off.
            if (!logger.IsDebugEnabled)
            {
                return;
            }

            lock (this.syncObject)
            {
                logger.Debug("Clients with Lock:");
                foreach (var clientWithLock in this.clientsWithLock)
                {
                    logger.Debug(CultureInfo.InvariantCulture, "    {0} ({1}), Role: {2}", clientWithLock.Description, clientWithLock.ClientId, clientWithLock.Role);
                }

                logger.Debug("Clients which timed out:");
                foreach (var client in this.timedOutClients)
                {
                    logger.Debug(CultureInfo.InvariantCulture, "    {0} ({1}), Role: {2}", client.Description, client.ClientId, client.Role);
                }

                logger.Debug("Clients which are known:");
                foreach (var knownClient in this.knownClientRoles)
                {
                    logger.Debug(CultureInfo.InvariantCulture, "    {0}, Role: {1}", knownClient.Key, knownClient.Value);
                }
            }
        }
    }
}
