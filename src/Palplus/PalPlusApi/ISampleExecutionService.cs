using System;
using System.Collections.Generic;
using System.IO;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler;
using Telbezo.Palplus.Scheduler.DtoImplementation;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Running samples: execution, status, logs, stop, abort and data system readiness.
    /// </summary>
    public interface ISampleExecutionService
    {
        /// <summary>Raised for events of the schedule execution.</summary>
        event EventHandler<ScheduleEventArgs> ScheduleExecutionEvent;

        /// <summary>Raised when the state of a sample changed.</summary>
        event EventHandler<SampleStateChangedEventArgs> SampleStateChanged;

        /// <summary>The execution status of all samples.</summary>
        SampleExecutionStatus GetSampleExecutionStatus();

        /// <summary>The execution status of the client's samples.</summary>
        SampleExecutionStatus GetSampleExecutionStatus(string clientId);

        /// <summary>The status of the running sequence.</summary>
        SequenceStatus GetSequenceStatus();

        /// <summary>The status of the client's running sequence.</summary>
        SequenceStatus GetSequenceStatus(string clientId);

        /// <summary>Runs one sample for the client.</summary>
        void ExecuteSample(string clientId, ISample sample);

        /// <summary>Runs the samples for the client.</summary>
        void ExecuteSamples(string clientId, IEnumerable<ISample> samples, bool useOverlappableScheduler);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        void ExecuteSamples(IEnumerable<ISample> samples, bool useOverlappableScheduler);

        /// <summary>Runs the samples as a batch for the client and returns the batch id.</summary>
        uint ExecuteSampleBatch(string clientId, IEnumerable<ISample> samples, bool executeWithSchedule);

        /// <summary>True when the client can run a sample now.</summary>
        bool CanExecuteSample(string clientId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        bool CanExecuteSample();

        /// <summary>The execution log of the client's sample.</summary>
        IExecutionLogData GetExecutionLogAsDto(string clientId, string sampleId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        IExecutionLogData GetExecutionLogAsDto(string sampleId);

        /// <summary>The execution log file of the client's sample.</summary>
        Stream GetExecutionLog(string clientId, string sampleId);

        /// <summary>Stops the client's samples.</summary>
        void StopMySamples(string clientId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        void StopMySamples();

        /// <summary>Aborts the client's samples.</summary>
        void AbortMySamples(string clientId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        void AbortMySamples();

        /// <summary>Aborts the samples of the clients with the role.</summary>
        void AbortTheirSamples(string roleName);

        /// <summary>Aborts all samples.</summary>
        void AbortAllSamples();

        /// <summary>True when the client's data system is ready.</summary>
        bool IsCdsReady(string clientId);

        /// <summary>Sets whether the client's data system is ready.</summary>
        void SetCdsReady(string clientId, bool state);
    }
}
