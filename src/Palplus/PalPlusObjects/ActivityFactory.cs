using System;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.PalPlusObjects
{
    /// <summary>
    /// Creates typed activities with the default parameters of the machine's activity description.
    /// </summary>
    public class ActivityFactory
    {
        private readonly IMachineDataService dataService;

        /// <summary>
        /// Creates a factory that reads the activity descriptions from the data service.
        /// </summary>
        public ActivityFactory(IMachineDataService dataService)
        {
            if (dataService == null)
            {
                throw new ArgumentNullException("dataService");
            }

            this.dataService = dataService;
        }

        /// <summary>
        /// A new activity of the type, with the defaults of the description of the same name when
        /// the machine has one.
        /// </summary>
        public T Create<T>() where T : ActivityData, new()
        {
            var activity = new T();
            var description = this.dataService.GetActivityDescription(activity.ActivityName);
            var template = description != null ? description.Create() : null;
            if (template != null)
            {
                foreach (var name in template.ParameterNames)
                {
                    activity.SetValue(name, template.GetValue(name));
                }
            }

            return activity;
        }
    }
}
