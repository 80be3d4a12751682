namespace Telbezo.Palplus.SampleLibrary.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    using NLog;

    using Telbezo.Palplus.SampleLibrary.DtoImplementation;

    /// <summary>
    /// Base of a sample's execution log.
    /// </summary>
    public abstract class SampleExecutionLoggerBase : Telbezo.Palplus.SampleLibrary.ILogger
    {
        private const string FilePrefix = "ExecutionLog_";
        private const string FileExtension = ".xml";

        /// <summary>
        /// Creates the logger of a sample.
        /// </summary>
        protected SampleExecutionLoggerBase(string clientId, string sampleId, string methodName, bool logExceptionDetails, bool enableDebug)
        {
            this.ClientId = clientId ?? string.Empty;
            this.SampleId = sampleId ?? string.Empty;
            this.MethodName = methodName ?? string.Empty;
            this.LogExceptionDetails = logExceptionDetails;
            this.EnableDebug = enableDebug;
        }

        /// <summary>Client id.</summary>
        public string ClientId { get; private set; }

        /// <summary>Sample id.</summary>
        public string SampleId { get; private set; }

        /// <summary>Method name.</summary>
        public string MethodName { get; private set; }

        /// <summary>True when errors carry the exception's details.</summary>
        public bool LogExceptionDetails { get; private set; }

        /// <summary>True when debug lines are kept.</summary>
        public bool EnableDebug { get; private set; }

        /// <summary>
        /// Path of the execution log file of a sample.
        /// </summary>
        public static string ExecutionLogFilePathName(string directory, string clientId, string sampleId)
        {
            return Path.Combine(directory ?? string.Empty, FilePrefix + SafeName(clientId) + "_" + SafeName(sampleId) + FileExtension);
        }

        /// <summary>The pattern of execution log file names.</summary>
        protected static string FilePattern
        {
            get { return FilePrefix + "*" + FileExtension; }
        }

        /// <summary>Writes an information line.</summary>
        public void Info(string message)
        {
            this.Write("Info", message);
        }

        /// <summary>Writes a warning line.</summary>
        public void Warn(string message)
        {
            this.Write("Warn", message);
        }

        /// <summary>Writes a debug line when debug output is enabled.</summary>
        public void Debug(string message)
        {
            if (this.EnableDebug)
            {
                this.Write("Debug", message);
            }
        }

        /// <summary>Writes an error line.</summary>
        public void Error(string message, Exception exception)
        {
            string text = message;
            if (exception != null)
            {
                text = string.Format(CultureInfo.InvariantCulture, "{0} {1}", message, this.LogExceptionDetails ? exception.ToString() : exception.Message);
            }
            this.Write("Error", text);
        }

        /// <summary>The text written since the last call.</summary>
        public abstract string GetDeltaLog();

        /// <summary>Ends the log: the sample ended in that state.</summary>
        public abstract void Close(SampleState finalState);

        /// <summary>Stores one line.</summary>
        protected abstract void Write(string level, string message);

        private static string SafeName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }

    /// <summary>
    /// Keeps the execution log in memory and writes it as an XML file when the sample ends, keeping at most
    /// storeCount log files in the directory.
    /// </summary>
    public class SampleExecutionMemoryLogger : SampleExecutionLoggerBase
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(SampleExecutionMemoryLogger).FullName);
        private static readonly object fileSyncObject = new object();

        private readonly object syncObject = new object();
        private readonly Queue<KeyValuePair<long, ExecutionLogEntry>> entries = new Queue<KeyValuePair<long, ExecutionLogEntry>>();
        private readonly int maxEntries;
        private readonly string directory;
        private readonly int storeCount;
        private long written;
        private long delivered;
        private bool closed;

        /// <summary>
        /// Creates the logger; it keeps the last maxEntries lines.
        /// </summary>
        public SampleExecutionMemoryLogger(int maxEntries, string clientId, string sampleId, string methodName, string directory,
            int storeCount, bool logExceptionDetails, bool enableDebug)
            : base(clientId, sampleId, methodName, logExceptionDetails, enableDebug)
        {
            this.maxEntries = Math.Max(1, maxEntries);
            this.directory = directory;
            this.storeCount = storeCount;
        }

        /// <summary>Path of the file written at the end.</summary>
        public string FilePathName
        {
            get { return ExecutionLogFilePathName(this.directory, this.ClientId, this.SampleId); }
        }

        /// <summary>
        /// The lines written since the last call, one per line.
        /// </summary>
        public override string GetDeltaLog()
        {
            var builder = new StringBuilder();
            lock (this.syncObject)
            {
                foreach (var entry in this.entries.Where(e => e.Key >= this.delivered))
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1}: {2}", entry.Value.Time, entry.Value.Level, entry.Value.Message).AppendLine();
                }
                this.delivered = this.written;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes the XML file and removes the oldest files beyond storeCount. Later calls do nothing.
        /// </summary>
        public override void Close(SampleState finalState)
        {
            var data = new ExecutionLogData
            {
                ClientId = this.ClientId,
                SampleId = this.SampleId,
                MethodName = this.MethodName,
                FinalState = finalState.ToString()
            };
            lock (this.syncObject)
            {
                if (this.closed)
                {
                    return;
                }
                this.closed = true;
                foreach (var entry in this.entries)
                {
                    data.Entries.Add(entry.Value);
                }
            }

            if (string.IsNullOrEmpty(this.directory))
            {
                logger.Warn("No execution log directory; the log of Sample.{0} is not stored.", this.SampleId);
                return;
            }

            try
            {
                lock (fileSyncObject)
                {
                    Directory.CreateDirectory(this.directory);
                    var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                    var temporaryFile = this.FilePathName + ".tmp";
                    using (var writer = XmlWriter.Create(temporaryFile, settings))
                    {
                        data.WriteToXml(writer);
                    }
                    File.Move(temporaryFile, this.FilePathName, true);
                    this.RemoveOldFiles();
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is XmlException)
            {
                logger.ErrorException(string.Format(CultureInfo.InvariantCulture, "Writing the execution log {0} failed.", this.FilePathName), exception);
            }
        }

        /// <summary>Stores one line.</summary>
        protected override void Write(string level, string message)
        {
            lock (this.syncObject)
            {
                this.entries.Enqueue(new KeyValuePair<long, ExecutionLogEntry>(this.written++, new ExecutionLogEntry(DateTime.Now, level, message ?? string.Empty)));
                while (this.entries.Count > this.maxEntries)
                {
                    this.entries.Dequeue();
                }
            }
        }

        private void RemoveOldFiles()
        {
            if (this.storeCount <= 0)
            {
                return;
            }

            var files = new DirectoryInfo(this.directory).GetFiles(FilePattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(this.storeCount);
            foreach (var file in files)
            {
                try
                {
                    file.Delete();
                }
                catch (IOException exception)
                {
                    logger.WarnException(string.Format(CultureInfo.InvariantCulture, "Could not delete old execution log {0}.", file.FullName), exception);
                }
            }
        }
    }
}
