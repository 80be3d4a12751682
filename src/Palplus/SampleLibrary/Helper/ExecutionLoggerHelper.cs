namespace Telbezo.Palplus.SampleLibrary.Helper
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Helpers that write to a sample's execution log.
    /// </summary>
    public static class ExecutionLoggerHelper
    {
        /// <summary>
        /// Writes the sample's parameter values (method and sample list) to its execution log.
        /// </summary>
        public static void LogSmartToolsParameterValues(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }

            var executionLogger = sample.Context != null ? sample.Context.ExecutionLogger : null;
            if (executionLogger == null || sample.Script == null)
            {
                return;
            }

            foreach (var parameter in sample.Script.MethodParameters.Concat(sample.Script.SampleListParameters))
            {
                executionLogger.Info(string.Format(CultureInfo.InvariantCulture, "Parameter {0} = {1}{2}", parameter.Name,
                    Convert.ToString(parameter.Value, CultureInfo.InvariantCulture), parameter.HasUnit ? " " + parameter.Unit : string.Empty));
            }
        }
    }
}
