using System;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// Robot resources a machine client can lock or run activities on.
    /// </summary>
    [Flags]
    public enum RobotResources
    {
        /// <summary>No resource.</summary>
        None = 0,

        /// <summary>The whole robot.</summary>
        Robot = 1,

        /// <summary>The terminal stop key.</summary>
        Key = 2,

        /// <summary>The left robot arm.</summary>
        LeftArm = 4,

        /// <summary>The right robot arm.</summary>
        RightArm = 8,

        /// <summary>The Azusa module.</summary>
        Azusa = 16,

        /// <summary>Same as <see cref="Robot"/>.</summary>
        Robot1 = Robot
    }
}
