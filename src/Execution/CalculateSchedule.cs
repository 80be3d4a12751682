/*
 * Schedules work on a shared job list: each sample goes to the list's own scheduling, whose result
 * is returned, while the static path adds one job as overlapped and always succeeds.
 */
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.Scheduler.Execution
{
    internal class CalculateSchedule : SampleProcessor
    {
        private readonly JobList jobs;

        public CalculateSchedule(JobList jobList)
        {
            this.jobs = jobList;
        }

        protected override bool DoProcess(ISample sample)
        {
            return jobs.AddToSchedule(sample);
        }

        internal static bool DoProcess(Job job, JobList jobs)
        {
            jobs.AddOverlapped(job);
            return true;
        }
    }
}
