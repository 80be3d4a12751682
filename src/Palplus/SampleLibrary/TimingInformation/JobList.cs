using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using NLog;

namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// The jobs of a batch in sample order, and one live collection of all their blocks.
    /// </summary>
    public class JobList : IEnumerable<Job>
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(JobList).FullName);

        private readonly List<Job> jobs = new List<Job>();
        private readonly ActionBlockCollection actionBlocks = new ActionBlockCollection();

        /// <summary>Number of jobs.</summary>
        public int Count
        {
            get
            {
                lock (jobs)
                {
                    return jobs.Count;
                }
            }
        }

        /// <summary>The blocks of all jobs, ordered by ScheduledStartTime. The same instance for the list's lifetime.</summary>
        public ActionBlockCollection ActionBlocks
        {
            get { return actionBlocks; }
        }

        /// <summary>
        /// Appends the job and its blocks as they are.
        /// </summary>
        public void Add(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            lock (jobs)
            {
                if (!jobs.Contains(job))
                {
                    jobs.Add(job);
                }
            }
            job.Owner = this;
            actionBlocks.AddRange(job.ActionBlocks.ToArray());
        }

        /// <summary>
        /// Places the sample's job at the earliest start, not before the previous job's start, at which
        /// every block finds its resource free; books the resources and appends the job.
        /// </summary>
        public bool AddToSchedule(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            var job = sample.Context.Environment.Job;
            if (job == null || job.ActionBlocks.Any(ab => ab.AssignedResource == null))
            {
                sample.Refuse("No job to schedule.");
                return false;
            }

            var previous = GetLast();
            var earliest = previous != null ? previous.StartTime : 0;
            var latest = Math.Max(earliest, this.Select(j => j.EndTime).DefaultIfEmpty(0).Max()) + 1;
            for (var start = earliest; start <= latest; start++)
            {
                var positions = FindPositions(job, start);
                if (positions != null)
                {
                    job.StartTime = start;
                    for (var i = 0; i < job.ActionBlocks.Count; i++)
                    {
                        job.ActionBlocks[i].AssignedResourceIndex = positions[i];
                    }
                    job.AllocateResources();
                    Add(job);
                    logger.Debug(string.Format(CultureInfo.InvariantCulture, "Scheduled {0}", job.ToLogString(false)));
                    return true;
                }
            }

            sample.Refuse(string.Format(CultureInfo.InvariantCulture, "No place found in the schedule for sample {0}.", sample.SampleId));
            return false;
        }

        /// <summary>
        /// Adds a job whose start is already chosen: books its resources and appends it.
        /// </summary>
        public void AddOverlapped(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            var positions = FindPositions(job, job.StartTime);
            if (positions != null)
            {
                for (var i = 0; i < job.ActionBlocks.Count; i++)
                {
                    job.ActionBlocks[i].AssignedResourceIndex = positions[i];
                }
            }
            job.AllocateResources();
            Add(job);
        }

        /// <summary>
        /// Moves the schedule so that the earliest job starts at 0.
        /// </summary>
        public void AlignSchedule()
        {
            var all = ToArray();
            if (all.Length == 0)
            {
                return;
            }
            var offset = all.Min(j => j.StartTime);
            if (offset != 0)
            {
                foreach (var job in all)
                {
                    job.StartTime -= offset;
                }
            }
        }

        /// <summary>
        /// True when second starts before first has finished its last robot block.
        /// </summary>
        public static bool AreNested(Job first, Job second)
        {
            if (first == null || second == null)
            {
                return false;
            }
            var lastRobot = first.GetLastRoboticActionBlock();
            return lastRobot != null && second.StartTime < lastRobot.ScheduledEndTime();
        }

        /// <summary>
        /// Removes the job and its blocks.
        /// </summary>
        public bool Remove(Job job)
        {
            return Remove(job, false);
        }

        /// <summary>
        /// Removes the job and its blocks; deallocate also frees its bookings.
        /// </summary>
        public bool Remove(Job job, bool deallocate)
        {
            if (job == null)
            {
                return false;
            }
            bool removed;
            lock (jobs)
            {
                removed = jobs.Remove(job);
            }
            if (job.Owner == this)
            {
                job.Owner = null;
            }
            foreach (var actionBlock in job.ActionBlocks.ToArray())
            {
                actionBlocks.Remove(actionBlock);
            }
            if (deallocate)
            {
                job.DeallocateResources();
            }
            return removed;
        }

        /// <summary>
        /// Removes all jobs and blocks.
        /// </summary>
        public void Clear()
        {
            lock (jobs)
            {
                foreach (var job in jobs.Where(j => j.Owner == this))
                {
                    job.Owner = null;
                }
                jobs.Clear();
            }
            actionBlocks.Clear();
        }

        /// <summary>
        /// Appends jobs with their blocks.
        /// </summary>
        public void AddRange(IEnumerable<Job> range)
        {
            foreach (var job in range.ToArray())
            {
                Add(job);
            }
        }

        /// <summary>
        /// Removes count jobs from index, with their blocks.
        /// </summary>
        public void RemoveRange(int index, int count)
        {
            foreach (var job in GetRange(index, count).ToArray())
            {
                Remove(job);
            }
        }

        /// <summary>
        /// count jobs from index.
        /// </summary>
        public IEnumerable<Job> GetRange(int index, int count)
        {
            lock (jobs)
            {
                return jobs.GetRange(index, count);
            }
        }

        /// <summary>
        /// The last job, or null.
        /// </summary>
        public Job GetLast()
        {
            lock (jobs)
            {
                return jobs.LastOrDefault();
            }
        }

        /// <summary>
        /// Position of the job, or -1.
        /// </summary>
        public int IndexOf(Job job)
        {
            lock (jobs)
            {
                return jobs.IndexOf(job);
            }
        }

        /// <summary>
        /// The job at index, or null when out of range.
        /// </summary>
        public Job GetJob(int index)
        {
            lock (jobs)
            {
                return index >= 0 && index < jobs.Count ? jobs[index] : null;
            }
        }

        /// <summary>
        /// The jobs that match.
        /// </summary>
        public List<Job> FindAll(Predicate<Job> match)
        {
            lock (jobs)
            {
                return jobs.FindAll(match);
            }
        }

        /// <summary>
        /// The job after the given one, or null.
        /// </summary>
        public Job FindAfter(Job job)
        {
            lock (jobs)
            {
                var index = jobs.IndexOf(job);
                return index >= 0 && index + 1 < jobs.Count ? jobs[index + 1] : null;
            }
        }

        /// <summary>
        /// The job before the given one, or null.
        /// </summary>
        public Job FindBefore(Job job)
        {
            lock (jobs)
            {
                var index = jobs.IndexOf(job);
                return index > 0 ? jobs[index - 1] : null;
            }
        }

        /// <summary>
        /// Number of jobs that match.
        /// </summary>
        public int Match(Predicate<Job> match)
        {
            lock (jobs)
            {
                return jobs.Count(j => match(j));
            }
        }

        /// <summary>
        /// Enumerates a snapshot of the jobs.
        /// </summary>
        public IEnumerator<Job> GetEnumerator()
        {
            return ((IEnumerable<Job>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private Job[] ToArray()
        {
            lock (jobs)
            {
                return jobs.ToArray();
            }
        }

        private static int[] FindPositions(Job job, int start)
        {
            var blocks = job.ActionBlocks;
            var positions = new int[blocks.Count];
            for (var i = 0; i < blocks.Count; i++)
            {
                var actionBlock = blocks[i];
                if (actionBlock.AssignedResource == null)
                {
                    positions[i] = 0;
                    continue;
                }
                var blockStart = start + actionBlock.StartTime;
                var position = actionBlock.AssignedResource.FindFreePosition(blockStart, blockStart + actionBlock.Duration);
                if (position < 0)
                {
                    return null;
                }
                positions[i] = position;
            }
            return positions;
        }
    }
}
