using System;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartedSchedulerAnswersAndStoppedOneRefuses()
        {
            using (var scheduler = new TestScheduler(false))
            {
                Assert.Equal("Scheduler", scheduler.Host.Scheduler.Name);
                Assert.Equal(ServiceState.Running, scheduler.Host.Scheduler.State);
                Assert.Equal(0, scheduler.Administration.GetTotalNumberOfQueuedSamples());

                scheduler.Host.Scheduler.Stop();

                Assert.Equal(ServiceState.Stopped, scheduler.Host.Scheduler.State);
                var refused = Assert.ThrowsAny<PalException>(() => scheduler.Administration.GetTotalNumberOfQueuedSamples());
                Assert.Contains("Scheduler Service not started", refused.Message);
            }
        }
    }
}
