// Stand-in for the robot's controller (a device): resource locks and the activity execution mode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.Machine
{
    /// <summary>
    /// One owner per RobotResources flag; the activity execution mode needs the robot lock.
    /// </summary>
    public sealed class MachineControlService : IMachineControlService
    {
        private readonly object syncObject = new object();
        private readonly Dictionary<RobotResources, Guid> owners = new Dictionary<RobotResources, Guid>();

        /// <summary>The client that holds the flag, or Guid.Empty.</summary>
        public Guid GetOwner(RobotResources resource)
        {
            lock (this.syncObject)
            {
                return this.GetOwnerLocked(resource);
            }
        }

        /// <summary>True when every requested flag is free or held by the client.</summary>
        public bool CanLockResource(Guid clientId, RobotResources resources)
        {
            lock (this.syncObject)
            {
                return Flags(resources).All(flag => this.IsFreeFor(clientId, flag));
            }
        }

        /// <summary>Locks every requested flag for the client, or none of them.</summary>
        public bool LockResource(Guid clientId, RobotResources resources)
        {
            lock (this.syncObject)
            {
                var flags = Flags(resources).ToList();
                if (!flags.All(flag => this.IsFreeFor(clientId, flag)))
                {
                    return false;
                }

                foreach (var flag in flags)
                {
                    this.owners[flag] = clientId;
                }

                return true;
            }
        }

        /// <summary>Releases the requested flags the client holds; others stay.</summary>
        public void UnlockResource(Guid clientId, RobotResources resources)
        {
            lock (this.syncObject)
            {
                foreach (var flag in Flags(resources).Where(f => this.GetOwnerLocked(f) == clientId))
                {
                    this.owners.Remove(flag);
                }
            }
        }

        /// <summary>Enters the activity execution mode for the client holding the robot lock.</summary>
        public void EnterActivityExecutionMode(Guid clientId)
        {
            lock (this.syncObject)
            {
                if (this.GetOwnerLocked(RobotResources.Robot) != clientId)
                {
                    throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "Client '{0}' does not hold the robot lock.", clientId));
                }
            }
        }

        private bool IsFreeFor(Guid clientId, RobotResources flag)
        {
            var owner = this.GetOwnerLocked(flag);
            return owner == Guid.Empty || owner == clientId;
        }

        private Guid GetOwnerLocked(RobotResources flag)
        {
            Guid owner;
            return this.owners.TryGetValue(flag, out owner) ? owner : Guid.Empty;
        }

        private static IEnumerable<RobotResources> Flags(RobotResources resources)
        {
            return Enum.GetValues(typeof(RobotResources)).Cast<RobotResources>()
                .Where(flag => flag != RobotResources.None && ((int)flag & ((int)flag - 1)) == 0 && (resources & flag) == flag)
                .Distinct();
        }
    }
}
