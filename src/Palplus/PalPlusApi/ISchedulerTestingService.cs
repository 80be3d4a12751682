using System;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Testing of samples: stepwise execution and switching the executor off and on.
    /// </summary>
    public interface ISchedulerTestingService
    {
        /// <summary>Raised when stepwise execution stops before the next activity.</summary>
        event EventHandler<StoppedAtNextActivityEventArgs> StoppedAtNextActivity;

        /// <summary>Stops the executor from taking new samples.</summary>
        void DisableExecutor();

        /// <summary>Lets the executor take samples again.</summary>
        void EnableExecutor();

        /// <summary>Runs the sample for the client as a test.</summary>
        void ExecuteSampleForTesting(string clientId, ISample sample, bool executeStepwise, bool suppressAnyCleanupAndReset);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        void ExecuteSampleForTesting(ISample sample, bool executeStepwise, bool suppressAnyCleanupAndReset);

        /// <summary>Runs the next activity in stepwise execution.</summary>
        void StepToNextActivity();

        /// <summary>Ends stepwise execution.</summary>
        void DisableStepwiseExecution();
    }
}
