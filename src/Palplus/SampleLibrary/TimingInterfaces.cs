using System.Collections.Generic;

using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// A schedule: shared action block entries, the samples referring to them and the resources.
    /// </summary>
    public interface ITimingInformation
    {
        /// <summary>
        /// The shared action block entries.
        /// </summary>
        IList<IActionBlockTimingInformation> ActionBlockTimings { get; set; }

        /// <summary>
        /// The resources available to the schedule.
        /// </summary>
        IEnumerable<IResourceDescription> AllocatedResources { get; set; }

        /// <summary>
        /// The samples of the schedule.
        /// </summary>
        IEnumerable<ISampleTimingInformation> SampleTimings { get; }
    }

    /// <summary>
    /// The timing of one sample (one method).
    /// </summary>
    public interface ISampleTimingInformation
    {
        /// <summary>
        /// The action blocks of the sample; start times are offsets from the sample start.
        /// </summary>
        IEnumerable<IActionBlockTimingInformation> ActionBlocks { get; }
    }

    /// <summary>
    /// The timing of one action block.
    /// </summary>
    public interface IActionBlockTimingInformation
    {
        /// <summary>Id of the block.</summary>
        int Id { get; }

        /// <summary>Kind of the block.</summary>
        ActionBlockType Type { get; }

        /// <summary>Kind of resource it occupies.</summary>
        ResourceType AssignedResourceType { get; }

        /// <summary>Identifier of the resource it occupies.</summary>
        string AssignedResourceId { get; set; }

        /// <summary>Position on the resource.</summary>
        int AssignedResourceIndex { get; }

        /// <summary>Start, seconds from the sample start.</summary>
        int StartTime { get; set; }

        /// <summary>Length in seconds.</summary>
        int Duration { get; set; }

        /// <summary>State of the block.</summary>
        ActionBlockState State { get; }
    }

    /// <summary>
    /// Extensions of <see cref="IActionBlockTimingInformation"/>.
    /// </summary>
    public static class ActionBlockTimingInformationExtensions
    {
        /// <summary>
        /// StartTime + Duration.
        /// </summary>
        public static int EndTime(this IActionBlockTimingInformation actionBlock)
        {
            return actionBlock.StartTime + actionBlock.Duration;
        }
    }
}
