/*
 * Keeps per-method timing entries as XML files in the configured directory and keeps activity
 * duration estimates in memory. The estimates are loaded from and saved to a separate XML file. It
 * is a single shared instance, and every public member takes the same lock, so reads, writes,
 * pruning and estimate changes within the process happen one at a time. The directory is read from
 * SchedulerConfiguration on each call and created when missing. An entry's file name comes from a
 * SHA-256 of its method name and hash, so each key has exactly one file, and writing it again
 * replaces it. Each write prunes the oldest entries beyond the configured count. Estimates stay
 * empty until LoadActivityDurationEstimates runs, so every activity counts as one second before
 * that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

using NLog;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using Telbezo.Palplus.Scheduler.DtoImplementation;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    /// Stored timing information per method (name + hash), one XML file each, and the activity-duration estimates.
    /// </summary>
    public sealed class TimingInformationStore
    {
        /// <summary>
        /// The prefix is also the file filter, so counting, pruning and deleting all never touch
        /// the estimates file.
        /// </summary>
        private const string EntryFilePrefix = "Timing_";
        private const string EstimatesFileName = "ActivityDurationEstimates.xml";
        private const double DefaultActivityDuration = 1.0;

        private static readonly Logger logger = LogManager.GetLogger(typeof(TimingInformationStore).FullName);
        private static readonly TimingInformationStore instance = new TimingInformationStore();
        /// <summary>
        /// The serializers are built once and reused by every call.
        /// </summary>
        private static readonly XmlSerializer entrySerializer = new XmlSerializer(typeof(StoredTimingInformation));
        private static readonly XmlSerializer estimatesSerializer = new XmlSerializer(typeof(List<StoredEstimate>));

        private readonly object syncObject = new object();
        /// <summary>
        /// Guarded by syncObject; empty until the estimates are loaded.
        /// </summary>
        private readonly Dictionary<string, double> activityDurationEstimates = new Dictionary<string, double>();

        private TimingInformationStore()
        {
        }

        /// <summary>The store.</summary>
        public static TimingInformationStore Instance
        {
            get { return instance; }
        }

        /// <summary>Number of stored entries.</summary>
        public int StoredTimingInformationCount
        {
            get
            {
                lock (syncObject)
                {
                    // Counts the files on disk at each call, including entries written by other
                    // store instances or processes.
                    return GetEntryFiles().Length;
                }
            }
        }

        /// <summary>
        /// The stored entry, or null.
        /// </summary>
        public SampleTimingInfoEntity ReadTimingInformation(string methodName, string methodHash)
        {
            lock (syncObject)
            {
                var path = GetEntryPath(methodName, methodHash);
                // A missing file gives null. XML the serializer cannot read is logged and also
                // gives null; other I/O errors propagate.
                if (!File.Exists(path))
                {
                    return null;
                }
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        return ((StoredTimingInformation)entrySerializer.Deserialize(stream)).ToEntity();
                    }
                }
                catch (InvalidOperationException exception)
                {
                    logger.Warn(string.Format(CultureInfo.InvariantCulture, "Unreadable timing information '{0}' ignored: {1}", path, exception.Message));
                    return null;
                }
            }
        }

        /// <summary>
        /// The stored entry and its header, or nulls.
        /// </summary>
        public void ReadTimingInformation(string methodName, string methodHash, out ISampleTimingInformationEx sampleTimingInformation, out ISampleMetaData sampleMetaData)
        {
            var entity = ReadTimingInformation(methodName, methodHash);
            // Both outputs are the same entity object, or both are null.
            sampleTimingInformation = entity;
            sampleMetaData = entity;
        }

        /// <summary>
        /// Stores an entry, replacing one with the same key. The oldest entries go beyond the configured count.
        /// </summary>
        public void WriteTimingInformation(string methodName, string methodHash, SampleTimingInfoEntity sampleTimingInformation)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentException("is null or empty", "methodName");
            }
            if (string.IsNullOrEmpty(methodHash))
            {
                throw new ArgumentException("is null or empty", "methodHash");
            }
            if (sampleTimingInformation == null)
            {
                throw new ArgumentNullException("sampleTimingInformation");
            }
            lock (syncObject)
            {
                // The caller's entity is changed: its key fields and LastModified are set before
                // it is saved.
                sampleTimingInformation.MethodName = methodName;
                sampleTimingInformation.MethodHash = methodHash;
                sampleTimingInformation.LastModified = DateTime.Now;
                // File.Create truncates an existing file, so writing an existing key replaces that
                // entry.
                using (var stream = File.Create(GetEntryPath(methodName, methodHash)))
                {
                    entrySerializer.Serialize(stream, StoredTimingInformation.FromEntity(sampleTimingInformation));
                }
                // At least one entry is always kept, even if the setting is 0 or negative. With a
                // limit of 3 and five files, the two least recently written are deleted; the file
                // just written is the newest.
                var maxCount = Math.Max(1, SchedulerConfiguration.Instance.TimingInformationStoreMaxCount);
                foreach (var file in GetEntryFiles().OrderByDescending(f => f.LastWriteTimeUtc).Skip(maxCount))
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Writes an entry again.
        /// </summary>
        public void UpdateTimingInformation(string methodName, string methodHash, SampleTimingInfoEntity sampleTimingInformation)
        {
            // Simply writes the entry, creating it if it does not exist.
            WriteTimingInformation(methodName, methodHash, sampleTimingInformation);
        }

        /// <summary>
        /// Deletes an entry.
        /// </summary>
        public void DeleteTimingInformation(string methodName, string methodHash)
        {
            lock (syncObject)
            {
                var path = GetEntryPath(methodName, methodHash);
                // Deleting a key with no entry does nothing.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Deletes all entries.
        /// </summary>
        public void DeleteAllTimingInformation()
        {
            lock (syncObject)
            {
                foreach (var file in GetEntryFiles())
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Estimated seconds of an activity; 1 s when none is known.
        /// </summary>
        public double GetActivityDurationEstimate(string activityName)
        {
            lock (syncObject)
            {
                double seconds;
                // A null or unknown name gets the default of 1.0 second.
                return activityName != null && activityDurationEstimates.TryGetValue(activityName, out seconds) ? seconds : DefaultActivityDuration;
            }
        }

        /// <summary>
        /// Loads the estimates from their file.
        /// </summary>
        public void LoadActivityDurationEstimates()
        {
            lock (syncObject)
            {
                var path = Path.Combine(GetDirectory(), EstimatesFileName);
                // Cleared first, so a missing or unreadable file leaves only the defaults; when a
                // name appears twice, the later value wins.
                activityDurationEstimates.Clear();
                if (!File.Exists(path))
                {
                    return;
                }
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        foreach (var estimate in (List<StoredEstimate>)estimatesSerializer.Deserialize(stream))
                        {
                            activityDurationEstimates[estimate.Name] = estimate.Seconds;
                        }
                    }
                }
                catch (InvalidOperationException exception)
                {
                    logger.Warn(string.Format(CultureInfo.InvariantCulture, "Unreadable activity duration estimates ignored: {0}", exception.Message));
                }
            }
        }

        /// <summary>
        /// Saves the estimates to their file.
        /// </summary>
        public void SaveActivityDurationEstimates()
        {
            lock (syncObject)
            {
                // The whole file is rewritten from the current map.
                var estimates = activityDurationEstimates.Select(e => new StoredEstimate { Name = e.Key, Seconds = e.Value }).ToList();
                using (var stream = File.Create(Path.Combine(GetDirectory(), EstimatesFileName)))
                {
                    estimatesSerializer.Serialize(stream, estimates);
                }
            }
        }

        private static string GetDirectory()
        {
            var directory = SchedulerConfiguration.Instance.TimingInformationStorageDirectory;
            // Creating a directory that already exists does nothing, so each call can safely
            // ensure it exists.
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static FileInfo[] GetEntryFiles()
        {
            return new DirectoryInfo(GetDirectory()).GetFiles(EntryFilePrefix + "*.xml");
        }

        private static string GetEntryPath(string methodName, string methodHash)
        {
            using (var sha = SHA256.Create())
            {
                // The newline keeps keys apart: ("ab", "c") hashes "ab\nc" and ("a", "bc") hashes
                // "a\nbc". The first 16 bytes become 32 lowercase hex characters.
                var key = sha.ComputeHash(Encoding.UTF8.GetBytes(methodName + "\n" + methodHash));
                var name = string.Concat(key.Take(16).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return Path.Combine(GetDirectory(), EntryFilePrefix + name + ".xml");
            }
        }

        /// <summary>
        /// File form of an entry.
        /// </summary>
        public class StoredTimingInformation
        {
            /// <summary>Method name.</summary>
            public string MethodName { get; set; }

            /// <summary>Method hash.</summary>
            public string MethodHash { get; set; }

            /// <summary>Last write.</summary>
            public DateTime LastModified { get; set; }

            /// <summary>Where the timing came from.</summary>
            public TimingInfoSource Source { get; set; }

            /// <summary>The blocks.</summary>
            public List<ActionBlockTimingInformation> Blocks { get; set; }

            internal static StoredTimingInformation FromEntity(SampleTimingInfoEntity entity)
            {
                // Blocks are rebuilt as concrete objects to fit the Blocks property type.
                return new StoredTimingInformation
                           {
                               MethodName = entity.MethodName,
                               MethodHash = entity.MethodHash,
                               LastModified = entity.LastModified,
                               Source = entity.Source,
                               Blocks = entity.ActionBlocks.Select(b => new ActionBlockTimingInformation(b.Id, b.Type, b.AssignedResourceType, b.AssignedResourceId,
                                                                                                         b.AssignedResourceIndex, b.StartTime, b.Duration, b.State)).ToList()
                           };
            }

            internal SampleTimingInfoEntity ToEntity()
            {
                var entity = new SampleTimingInfoEntity
                                 {
                                     MethodName = MethodName,
                                     MethodHash = MethodHash,
                                     LastModified = LastModified,
                                     Source = Source
                                 };
                // A file without blocks gives an entity with an empty block list rather than a
                // null one.
                entity.Blocks.AddRange(Blocks ?? new List<ActionBlockTimingInformation>());
                return entity;
            }
        }

        /// <summary>
        /// File form of an activity-duration estimate.
        /// </summary>
        public class StoredEstimate
        {
            /// <summary>Activity name.</summary>
            public string Name { get; set; }

            /// <summary>Seconds.</summary>
            public double Seconds { get; set; }
        }
    }
}
