using System;
using System.Collections.Generic;
using Telbezo.Palplus.Base.ParameterFramework;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// An activity to run, with its parameters.
    /// </summary>
    public interface IActivityData : IParameterContainer
    {
        /// <summary>Name of the activity.</summary>
        string ActivityName { get; }

        /// <summary>Names of the parameters set.</summary>
        IEnumerable<string> ParameterNames { get; }
    }

    /// <summary>
    /// Description of an activity the machine can run.
    /// </summary>
    public interface IActivityDescriptionData
    {
        /// <summary>Name of the activity.</summary>
        string Name { get; }

        /// <summary>A new activity of this description, with its default parameters.</summary>
        IActivityData Create();
    }

    /// <summary>
    /// Result of an activity.
    /// </summary>
    public interface IActivityResultData
    {
        /// <summary>Name of the activity that ran.</summary>
        string ActivityName { get; }
    }

    /// <summary>
    /// A session in which a client runs activities.
    /// </summary>
    public interface IActivitySession : IDisposable
    {
        /// <summary>Starts the activity.</summary>
        IAsyncResult BeginExecuteActivity(IActivityData activity, AsyncCallback callback);

        /// <summary>Waits for the activity and returns its result; a failure is thrown as a PalException.</summary>
        IActivityResultData EndExecuteActivity(IAsyncResult asyncResult);

        /// <summary>The events of the activities run in this session.</summary>
        IEnumerable<ActivityEventData> GetActivityEvents();
    }

    /// <summary>
    /// An event of an activity, for example its start or end.
    /// </summary>
    public class ActivityEventData
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        public ActivityEventData(string activityName, DateTime timeStamp)
        {
            this.ActivityName = activityName;
            this.TimeStamp = timeStamp;
        }

        /// <summary>Name of the activity.</summary>
        public string ActivityName { get; private set; }

        /// <summary>When the event happened.</summary>
        public DateTime TimeStamp { get; private set; }
    }
}
