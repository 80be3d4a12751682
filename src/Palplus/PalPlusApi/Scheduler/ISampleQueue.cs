using System.Collections.Generic;
using Telbezo.Palplus.SampleLibrary;

namespace Telbezo.Palplus.PalPlusApi.Scheduler
{
    /// <summary>
    /// The queue of samples waiting to be run.
    /// </summary>
    public interface ISampleQueue : IEnumerable<ISample>
    {
    }
}
