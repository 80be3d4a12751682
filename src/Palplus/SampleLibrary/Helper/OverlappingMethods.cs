using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.Helper
{
    /// <summary>
    /// Resource booking of whole jobs.
    /// </summary>
    public static class OverlappingMethods
    {
        /// <summary>
        /// Books the job's open blocks on their resources.
        /// </summary>
        public static void AllocateResources(Job job)
        {
            if (job != null)
            {
                job.AllocateResources();
            }
        }

        /// <summary>
        /// Frees the job's bookings.
        /// </summary>
        public static void DeallocateResources(Job job)
        {
            if (job != null)
            {
                job.DeallocateResources();
            }
        }
    }
}
