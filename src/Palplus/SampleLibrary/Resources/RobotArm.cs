using Telbezo.Palplus.Base;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A robot arm of the machine; it takes one action block at a time.
    /// </summary>
    public class RobotArm : Resource
    {
        /// <summary>
        /// Creates the arm for the machine object of that name.
        /// </summary>
        public RobotArm(string identifier, RobotResources robotResource)
            : base(identifier, ResourceType.Robot, 1)
        {
        }
    }
}
