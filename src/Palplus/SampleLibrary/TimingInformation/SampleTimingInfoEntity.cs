using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// Stored timing of a method: header and action blocks.
    /// </summary>
    public class SampleTimingInfoEntity : ISampleTimingInformationEx, ISampleMetaData
    {
        /// <summary>
        /// Creates an empty entity.
        /// </summary>
        public SampleTimingInfoEntity()
        {
            Blocks = new List<IActionBlockTimingInformation>();
            MethodName = string.Empty;
            MethodHash = string.Empty;
        }

        /// <summary>The blocks, changeable.</summary>
        public List<IActionBlockTimingInformation> Blocks { get; private set; }

        /// <summary>The blocks; start times are offsets from the sample start.</summary>
        public IEnumerable<IActionBlockTimingInformation> ActionBlocks
        {
            get { return Blocks; }
        }

        /// <summary>Where the timing came from.</summary>
        public TimingInfoSource Source { get; set; }

        /// <summary>Method name.</summary>
        public string MethodName { get; set; }

        /// <summary>Method hash.</summary>
        public string MethodHash { get; set; }

        /// <summary>Last write.</summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Log text.
        /// </summary>
        public string ToLogString()
        {
            var text = new StringBuilder();
            text.Append(string.Format(CultureInfo.InvariantCulture, "Timing[{0}, Source={1}]:", MethodName, Source));
            foreach (var block in Blocks.ToArray())
            {
                text.Append(string.Format(CultureInfo.InvariantCulture, " {0}:{1}@{2}+{3}", block.Id, block.Type, block.StartTime, block.Duration));
            }
            return text.ToString();
        }
    }
}
