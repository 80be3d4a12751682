/*
 * Holds script declarations by name, converting each value text once in Set to a bool, a double or
 * the unchanged string, so TryGet hands back typed values; one lock guards the dictionary for
 * concurrent callers.
 */
namespace Telbezo.Palplus.SampleLibrary.Visitors
{
    using System.Collections.Generic;
    using System.Globalization;

    using Telbezo.Palplus.SampleLibrary.TimingInformation;

    /// <summary>
    /// The <c>@declare Name=Value</c> lines of a script.
    /// </summary>
    public class SchedulerDeclarations
    {
        /// <summary>
        /// Keys use the default case-sensitive ordinal comparer, so "Rate" and "rate" are separate
        /// entries, and a null name throws in both methods.
        /// </summary>
        private readonly Dictionary<string, ISchedulerDeclaration> declarations = new Dictionary<string, ISchedulerDeclaration>();
        private readonly object syncObject = new object();

        /// <summary>
        /// Gets a declaration by name.
        /// </summary>
        public bool TryGet(string name, out ISchedulerDeclaration declaration)
        {
            lock (this.syncObject)
            {
                return this.declarations.TryGetValue(name, out declaration);
            }
        }

        /// <summary>
        /// Adds or replaces a declaration; "true"/"false" become bool, numbers double, the rest stays text.
        /// </summary>
        public void Set(string name, string text)
        {
            object value = text;
            bool boolean;
            double number;
            // Tried first and case-insensitive, so "True" becomes a bool; null text fails both
            // parses and is stored as null.
            if (bool.TryParse(text, out boolean))
            {
                value = boolean;
            }
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // Invariant Float style turns "1.5e3" into 1500, while "1,5" fails and stays text.
                value = number;
            }

            lock (this.syncObject)
            {
                // The indexer replaces an existing entry, so the last Set of a name wins.
                this.declarations[name] = new SchedulerDeclaration(name, value);
            }
        }

        private sealed class SchedulerDeclaration : ISchedulerDeclaration
        {
            public SchedulerDeclaration(string name, object value)
            {
                this.Name = name;
                this.Value = value;
            }

            public string Name { get; private set; }

            public object Value { get; private set; }
        }
    }
}
