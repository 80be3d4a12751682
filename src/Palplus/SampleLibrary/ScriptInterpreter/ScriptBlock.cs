// Part of the stand-in for the script language (see ScriptInterpreter/ScriptLanguage.cs): the product's own interpreter is not available.
namespace Telbezo.Palplus.SampleLibrary.ScriptInterpreter
{
    using System.Collections.Generic;
    using System.Globalization;

    using Telbezo.Palplus.SampleLibrary.TimingInformation;

    /// <summary>
    /// One action block of a parsed script.
    /// </summary>
    public sealed class ScriptBlock
    {
        internal ScriptBlock(int index, ActionBlockType type, ResourceType resourceType, int waitSeconds)
        {
            this.Index = index;
            this.Type = type;
            this.ResourceType = resourceType;
            this.WaitSeconds = waitSeconds;
            this.Activities = new List<ScriptActivity>();
        }

        /// <summary>Position in SampleScript.Blocks.</summary>
        public int Index { get; private set; }

        /// <summary>Kind of the block.</summary>
        public ActionBlockType Type { get; private set; }

        /// <summary>Resource the block runs on.</summary>
        public ResourceType ResourceType { get; private set; }

        /// <summary>The block's activities in order.</summary>
        public IList<ScriptActivity> Activities { get; private set; }

        /// <summary>Seconds of a wait block; 0 otherwise.</summary>
        public int WaitSeconds { get; private set; }
    }

    /// <summary>
    /// One machine activity of a parsed script.
    /// </summary>
    public sealed class ScriptActivity
    {
        internal ScriptActivity(string name, IDictionary<string, string> parameters, int line)
        {
            this.Name = name;
            this.Parameters = parameters;
            this.Line = line;
        }

        /// <summary>Activity name.</summary>
        public string Name { get; private set; }

        /// <summary>Parameter texts by name.</summary>
        public IDictionary<string, string> Parameters { get; private set; }

        /// <summary>1-based line in the parsed text.</summary>
        public int Line { get; private set; }
    }

    /// <summary>
    /// A line of the script.
    /// </summary>
    public sealed class SourceBounds : ISourceBounds
    {
        /// <summary>
        /// Creates the bounds of a line.
        /// </summary>
        public SourceBounds(int line)
        {
            this.Line = line;
        }

        /// <summary>1-based line.</summary>
        public int Line { get; private set; }

        /// <summary>"line n".</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "line {0}", this.Line);
        }
    }
}
