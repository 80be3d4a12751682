/*
 * Inserts robot buffer blocks between robot actions separated by overlap waits, for samples whose
 * settings ask for a positive buffer time. CanProcess admits a job only if it has more than one
 * robot action block and at least one overlap wait. DoProcess then passes the job, the first robot
 * resource and the buffer time to the static worker, which coalesces waits, inserts the buffers
 * and expands the waits again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Scheduler.Exceptions;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.Scheduler.Execution
{
	internal class HandleBufferTime : SampleProcessor
	{
		private readonly IEnumerable<Resource> resources;

		public HandleBufferTime(IEnumerable<Resource> resources)
		{
			this.resources = resources;
		}

		protected override bool CanProcess(ISample sample)
		{
			if (sample.Context.SchedulerSettings.BufferTime > 0)
			{
				if (sample.Context.Environment.Job == null)
				{
					// Without a job nothing can be checked, so the sample is refused and the
					// method falls through to return false.
					sample.Refuse("Pre-processor 'HandleBufferTime' invoked without an associated job!");
				}
				else
				{
					var job = sample.Context.Environment.Job;
					return job.ActionBlocks.Count(ab => ab.Type.IsRobotActionBlock()) > 1 
						&& job.ActionBlocks.OfType<WaitOverlapActionBlock>().Any();
				}
			}
			return false;
		}
		
		protected override bool DoProcess(ISample sample)
		{
			// First throws if no resource has the robot type.
			var robotResource = resources.First(resource => resource.ResourceType == ResourceType.Robot);
			var bufferTime = sample.Context.SchedulerSettings.BufferTime;
			return DoProcess(sample.Context.Environment.Job, robotResource, bufferTime);
		}
		
		internal static bool DoProcess(Job job, Resource robotResource, int bufferTime)
		{
			// Records whether any waits were merged, so that only then are they expanded again.
			var haveOverlapsBeenCoalesced = job.CoalesceOverlappingWaits().Any();

			try
			{
				var waits = job.ActionBlocks.OfType<WaitOverlapActionBlock>().ToArray();
				foreach (var wait in waits)
				{
					var antecedentRobotAction = job.GetAntecedentRobotAction(wait);
					var followingRobotAction = job.GetFollowingRobotAction(wait);
					if ((antecedentRobotAction != null) && (followingRobotAction != null))
					{
						var timeBetweenRobotActions = followingRobotAction.StartTime - antecedentRobotAction.EndTime;
						// buffer time is the minimum time available between the robot actions
						var waitBufferTime = bufferTime > timeBetweenRobotActions ? timeBetweenRobotActions : bufferTime;

						var bufferStartTime = followingRobotAction.StartTime - waitBufferTime;
						// Inserted directly before the following robot action, ending at that
						// action's start.
						job.ActionBlocks.Insert(
							job.ActionBlocks.IndexOf(followingRobotAction),
							new BufferActionBlock
							{
								Id = -1,
								AssignedResource = robotResource,
								AssociatedJob = job,
								Duration = waitBufferTime,
								StartTime = bufferStartTime,
								State = ActionBlockState.Ordered
							});

						// if possible, add BufferTime before DuringSetBusy (#20438)
						if (followingRobotAction.Type == ActionBlockType.TransferActionBlock)
						{
							var setBusy = job.ActionBlocks.OfType<SetBusyActionBlock>().FirstOrDefault();
							if (setBusy != null)
							{
								// The first SetBusy block is stretched back to the buffer start
								// with its end kept: start 20, duration 10 and buffer start 15
								// give start 15, duration 15.
								var setBusyMoveDuration = setBusy.StartTime - bufferStartTime;
								if (setBusyMoveDuration > 0)
								{
									setBusy.StartTime -= setBusyMoveDuration;
									setBusy.Duration += setBusyMoveDuration;
								}
							}
						}
						
					}
				}
			}
			finally
			{
				// Runs even when the insertion throws, so the job is not left with merged waits.
				if (haveOverlapsBeenCoalesced)
				{
					job.ExpandOverlappingWaits();
				}
			}

			return true;
		}
	}
}
