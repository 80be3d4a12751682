using System;
using System.Collections.Generic;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.PalPlusObjects
{
    /// <summary>
    /// A named activity with a bag of parameters.
    /// </summary>
    public class ActivityData : IActivityData
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        /// <summary>
        /// Creates the activity named like its class.
        /// </summary>
        public ActivityData()
        {
            this.ActivityName = this.GetType().Name;
        }

        /// <summary>
        /// Creates the activity of that name.
        /// </summary>
        public ActivityData(string activityName)
        {
            if (string.IsNullOrEmpty(activityName))
            {
                throw new ArgumentNullException("activityName");
            }

            this.ActivityName = activityName;
        }

        /// <summary>Name of the activity.</summary>
        public string ActivityName { get; private set; }

        /// <summary>Names of the parameters set.</summary>
        public IEnumerable<string> ParameterNames
        {
            get
            {
                lock (this.parameters)
                {
                    return new List<string>(this.parameters.Keys);
                }
            }
        }

        /// <summary>The value of the parameter, or null when it is not set.</summary>
        public object GetValue(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (this.parameters)
            {
                object value;
                return this.parameters.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>Sets the value of the parameter.</summary>
        public void SetValue(string name, object value)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (this.parameters)
            {
                this.parameters[name] = value;
            }
        }
    }
}
