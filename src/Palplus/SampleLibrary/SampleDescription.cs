namespace Telbezo.Palplus.SampleLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.SampleLibrary.Implementation;
    using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;

    /// <summary>
    /// Describes samples of one method; creates them.
    /// </summary>
    public class SampleDescription : IJobBuilder
    {
        /// <summary>
        /// A description whose samples give no parameter values of their own.
        /// </summary>
        public SampleDescription(IMethod method)
            : this(method, null)
        {
        }

        /// <summary>
        /// A description whose samples give these sample-list parameter values.
        /// </summary>
        public SampleDescription(IMethod method, IEnumerable<IScriptParameter> sampleListParameters)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }
            this.ScriptDefinition = method;
            this.SampleListParameters = (sampleListParameters ?? Enumerable.Empty<IScriptParameter>()).ToList();
        }

        /// <summary>The method.</summary>
        public IMethod ScriptDefinition { get; private set; }

        /// <summary>The sample-list parameter values.</summary>
        public IList<IScriptParameter> SampleListParameters { get; private set; }

        /// <summary>
        /// Creates a sample in state Created.
        /// </summary>
        public ISample Create(string jobId, string displayName)
        {
            if (string.IsNullOrEmpty(jobId))
            {
                throw new ArgumentNullException("jobId");
            }

            var method = this.ScriptDefinition as Method;
            if (method == null)
            {
                throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Method '{0}' was not created by the ScriptFactory.", this.ScriptDefinition.Name));
            }

            var script = new SampleScript(new PlainTextScriptSource(method.Name, method.Text), method.MethodParameters,
                this.SampleListParameters, method.ReturnValueType);
            return new Sample(jobId, displayName, script);
        }
    }
}
