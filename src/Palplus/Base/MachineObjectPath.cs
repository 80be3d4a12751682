using System;
using System.Collections.Generic;
using System.Linq;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// The path of a machine object: the object names from the root down to the object.
    /// </summary>
    public class MachineObjectPath
    {
        private readonly List<string> segments;

        private MachineObjectPath(IEnumerable<string> segments)
        {
            this.segments = segments.ToList();
        }

        /// <summary>
        /// The path of the names given, from the root down.
        /// </summary>
        public static MachineObjectPath FromPath(IEnumerable<string> path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            return new MachineObjectPath(path);
        }

        /// <summary>
        /// The names joined by '/'.
        /// </summary>
        public override string ToString()
        {
            return string.Join("/", this.segments);
        }
    }
}
