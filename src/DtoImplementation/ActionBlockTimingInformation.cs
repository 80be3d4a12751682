using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// Timing of one action block.
    /// </summary>
    public class ActionBlockTimingInformation : IActionBlockTimingInformation
    {
        /// <summary>
        /// Used for deserialization.
        /// </summary>
        public ActionBlockTimingInformation()
        {
        }

        /// <summary>
        /// Creates the timing of a block.
        /// </summary>
        public ActionBlockTimingInformation(int id, ActionBlockType type, ResourceType assignedResourceType, string assignedResourceId,
                                            int assignedResourceIndex, int startTime, int duration, ActionBlockState state)
        {
            Id = id;
            Type = type;
            AssignedResourceType = assignedResourceType;
            AssignedResourceId = assignedResourceId;
            AssignedResourceIndex = assignedResourceIndex;
            StartTime = startTime;
            Duration = duration;
            State = state;
        }

        /// <summary>Id of the block.</summary>
        public int Id { get; set; }

        /// <summary>Kind of the block.</summary>
        public ActionBlockType Type { get; set; }

        /// <summary>Kind of resource.</summary>
        public ResourceType AssignedResourceType { get; set; }

        /// <summary>Identifier of the resource.</summary>
        public string AssignedResourceId { get; set; }

        /// <summary>Position on the resource.</summary>
        public int AssignedResourceIndex { get; set; }

        /// <summary>Start, seconds from the sample start.</summary>
        public int StartTime { get; set; }

        /// <summary>Length in seconds.</summary>
        public int Duration { get; set; }

        /// <summary>State of the block.</summary>
        public ActionBlockState State { get; set; }
    }
}
