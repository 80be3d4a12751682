using System;
using System.Collections.Generic;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler.Implementation;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Administration of the scheduler: schedule, settings, access mode, locks and queue counts.
    /// </summary>
    public interface ISchedulerAdministrationService
    {
        /// <summary>Raised when the schedule changed.</summary>
        event EventHandler ScheduleUpdated;

        /// <summary>Raised when a sequence was aborted.</summary>
        event EventHandler SequenceAborted;

        /// <summary>Raised when a sequence started.</summary>
        event EventHandler<SequenceEventArgs> SequenceStarted;

        /// <summary>Raised when a sequence finished.</summary>
        event EventHandler<SequenceEventArgs> SequenceFinished;

        /// <summary>Creates a sample from its description.</summary>
        ISample CreateSample(string sampleId, SampleDescription sampleDescription);

        /// <summary>Calculates the schedule of the samples.</summary>
        void CalculateSchedule(string clientId, IEnumerable<ISample> samples);

        /// <summary>Deletes the schedule.</summary>
        void DeleteSchedule();

        /// <summary>The whole current schedule.</summary>
        ITimingInformation ReadEntireSchedule();

        /// <summary>The schedule of the samples.</summary>
        [Obsolete("Use ReadEntireSchedule")]
        ITimingInformation ReadSchedule(IList<string> sampleIds, bool includeResources);

        /// <summary>The scheduler settings.</summary>
        ISchedulerSettings ReadSchedulerSettings();

        /// <summary>Writes the scheduler settings for the client.</summary>
        ISchedulerSettings WriteSchedulerSettings(string clientId, ISchedulerSettings newSettings);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        ISchedulerSettings WriteSchedulerSettings(ISchedulerSettings newSettings);

        /// <summary>Text on the system configuration.</summary>
        string GetSystemConfigurationInformation();

        /// <summary>Sets the access mode for the client.</summary>
        void SetAccessMode(string clientId, SchedulerAccessMode newMode);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        void SetAccessMode(SchedulerAccessMode newMode);

        /// <summary>The access mode.</summary>
        SchedulerAccessMode GetAccessMode();

        /// <summary>True when the client could take the lock.</summary>
        bool CanLock(string clientId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        bool CanLock();

        /// <summary>Takes the lock for the client; true on success.</summary>
        bool Lock(string clientId, string cdsDescription);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        bool Lock(string cdsDescription);

        /// <summary>Returns the client's lock.</summary>
        void Unlock(string clientId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        void Unlock();

        /// <summary>Descriptions of the data systems holding a lock.</summary>
        IEnumerable<string> GetConnectedCds();

        /// <summary>Number of queued samples of all clients.</summary>
        int GetTotalNumberOfQueuedSamples();

        /// <summary>Number of queued samples of the client.</summary>
        int GetNumberOfQueuedSamples(string clientId);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        int GetNumberOfQueuedSamples();

        /// <summary>Number of running samples.</summary>
        int GetTotalNumberOfRunningSamples();
    }
}
