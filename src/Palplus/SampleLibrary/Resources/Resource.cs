using System.Collections.Generic;
using System.Linq;

using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A resource the scheduler books action blocks on. A booking follows the block's scheduled times.
    /// </summary>
    public abstract class Resource
    {
        private readonly List<ActionBlock> allocations = new List<ActionBlock>();

        /// <summary>
        /// Creates the resource.
        /// </summary>
        protected Resource(string identifier, ResourceType resourceType, int positionCount)
        {
            Identifier = identifier;
            ResourceType = resourceType;
            PositionCount = positionCount;
        }

        /// <summary>Identifier of the resource.</summary>
        public string Identifier { get; private set; }

        /// <summary>Kind of the resource.</summary>
        public ResourceType ResourceType { get; private set; }

        /// <summary>Number of positions on the resource.</summary>
        public int PositionCount { get; private set; }

        /// <summary>
        /// A position free in [start, end), or -1. The robot takes one block at a time.
        /// </summary>
        public int FindFreePosition(int start, int end)
        {
            var positions = ResourceType == ResourceType.Robot ? 1 : System.Math.Max(1, PositionCount);
            for (var index = 0; index < positions; index++)
            {
                if (IsFree(start, end, index))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// True when no open booked block of a listed job overlaps [start, end) on that position.
        /// </summary>
        private bool IsFree(int start, int end, int index)
        {
            lock (allocations)
            {
                return !allocations.Any(ab => (ResourceType == ResourceType.Robot || ab.AssignedResourceIndex == index)
                                              && !ab.IsFinished
                                              && (ab.AssociatedJob == null || ab.AssociatedJob.Owner != null)
                                              && ab.ScheduledStartTime() < end
                                              && start < ab.ScheduledEndTime());
            }
        }

        /// <summary>
        /// Books the block.
        /// </summary>
        public void Allocate(ActionBlock actionBlock)
        {
            lock (allocations)
            {
                if (!allocations.Contains(actionBlock))
                {
                    allocations.Add(actionBlock);
                }
            }
        }

        /// <summary>
        /// Frees the block's booking.
        /// </summary>
        public void Deallocate(ActionBlock actionBlock)
        {
            lock (allocations)
            {
                allocations.Remove(actionBlock);
            }
        }

        /// <summary>
        /// Frees all bookings.
        /// </summary>
        public void ClearAllocations()
        {
            lock (allocations)
            {
                allocations.Clear();
            }
        }
    }

    /// <summary>
    /// Booking helpers on resources and jobs.
    /// </summary>
    public static class ResourceExtensions
    {
        /// <summary>
        /// Frees all bookings of the resources.
        /// </summary>
        public static void ClearAllocations(this IEnumerable<Resource> resources)
        {
            foreach (var resource in resources)
            {
                resource.ClearAllocations();
            }
        }

        /// <summary>
        /// Books the open blocks of the jobs again.
        /// </summary>
        public static void ReallocateResources(this List<Job> jobs)
        {
            foreach (var job in jobs)
            {
                job.AllocateResources();
            }
        }
    }
}
