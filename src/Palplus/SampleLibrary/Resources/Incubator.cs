using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// An incubator with a number of positions.
    /// </summary>
    public class Incubator : Resource
    {
        /// <summary>
        /// Creates the incubator for the machine object of that name.
        /// </summary>
        public Incubator(string name, int positionCount)
            : base(name, ResourceType.Main, positionCount)
        {
        }
    }
}
