using System.Collections.Generic;
using System.Linq;

using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// A schedule: shared block entries, the samples referring to them, and the resources.
    /// </summary>
    public class TimingInformation : ITimingInformation
    {
        private readonly List<SampleTimingInformation> sampleTimings = new List<SampleTimingInformation>();

        /// <summary>
        /// Creates an empty schedule.
        /// </summary>
        public TimingInformation()
        {
            ActionBlockTimings = new List<IActionBlockTimingInformation>();
            AllocatedResources = new List<IResourceDescription>();
        }

        /// <summary>The shared block entries.</summary>
        public IList<IActionBlockTimingInformation> ActionBlockTimings { get; set; }

        /// <summary>The resources available to the schedule.</summary>
        public IEnumerable<IResourceDescription> AllocatedResources { get; set; }

        /// <summary>The samples of the schedule.</summary>
        public IEnumerable<ISampleTimingInformation> SampleTimings
        {
            get { return sampleTimings; }
        }

        /// <summary>
        /// Adds a sample. References read from XML are bound to the shared entry with their ReferenceId.
        /// </summary>
        public void AddSampleTimingInfo(SampleTimingInformation sampleTimingInformation)
        {
            foreach (var reference in sampleTimingInformation.ActionBlocks.OfType<ActionBlockTimingInformationReference>())
            {
                var target = ActionBlockTimings.FirstOrDefault(ab => ab.Id == reference.ReferenceId);
                if (target != null)
                {
                    reference.SetReference(target);
                }
            }
            sampleTimings.Add(sampleTimingInformation);
        }
    }
}
