namespace Telbezo.Palplus.SampleLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Collects the errors of parsing, validating and running a script.
    /// </summary>
    public class ErrorLogger
    {
        private readonly List<string> errors = new List<string>();
        private readonly object syncObject = new object();

        /// <summary>The errors in the order they were added.</summary>
        public IList<string> Errors
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.errors.ToArray();
                }
            }
        }

        /// <summary>True when at least one error was added.</summary>
        public bool HasErrors
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.errors.Count > 0;
                }
            }
        }

        /// <summary>The last error, or an empty string.</summary>
        public string LastErrorReason
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.errors.Count > 0 ? this.errors[this.errors.Count - 1] : string.Empty;
                }
            }
        }

        /// <summary>
        /// Adds an error.
        /// </summary>
        public void AddError(string reason)
        {
            lock (this.syncObject)
            {
                this.errors.Add(reason ?? string.Empty);
            }
        }

        /// <summary>
        /// Adds the message of an exception, with where it happened.
        /// </summary>
        public void AddErrorFromException(Exception exception, string where)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }
            this.AddError(string.Format(CultureInfo.InvariantCulture, "Error while {0}: {1}", where, exception.Message));
        }
    }
}
