/*
 * Holds the scheduler's storage folders, file extensions and size and count limits as one shared
 * instance, built when the type is first used. The private constructor replaces the folder paths
 * given by the field initializers with folders under the local application data folder and creates
 * three of them. It then sets fixed limits and checks two of them against their rules, correcting
 * and logging any value that breaks a rule. After construction nothing changes the values, and
 * they are read through get-only properties, so every caller sees the same data.
 */
namespace Telbezo.Palplus.Scheduler.Implementation
{
    #region using

    using System;
    using System.IO;

    using NLog;

    using Telbezo.Palplus.Base;

    #endregion using

    /// <summary>
    /// Configuration for samples and scripts stored and loaded by the scheduler.
    /// This class is thread save.
    /// </summary>
    internal class SchedulerConfiguration
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(SchedulerConfiguration).FullName);

        /// <summary>
        /// Built once by the static initializer, which runs the private constructor. Its folder
        /// creation and warnings happen at that point, and an exception thrown there surfaces as a
        /// type initialization failure.
        /// </summary>
        private static readonly SchedulerConfiguration instance = new SchedulerConfiguration();
        public static SchedulerConfiguration Instance
        {
            get { return instance; }
        }

        private const string SampleFileExtensionName = ".sample";
        private const string MethodFileExtensionName = ".method";
        private const string CycleFileExtensionName = ".cycle";
        private const string MaximumScriptSizeSettingName = "SchedulerMaximumScriptSize";
        private const string MustRemainFreeDiskSpaceSettingName = "SchedulerMustRemainFreeDiskSpace";
        private const string StoreExecutionLogCountSettingName = "SchedulerExecutionLogStoreCount";
        private const string TimingInformationStoreMaxCountSettingName = "SchedulerTimingInformationStoreMaxCount";
        private const string MaxNumberOfConnectedCdsSettingName = "SchedulerMaxNumberOfConnectedCds";
        private const string ExecutionLogExceptionDetailsSettingName = "SchedulerLogExceptionDetails";

        private readonly long maximumScriptSize;
        private readonly long mustRemainFreeDiskSpace;
        private readonly bool executionLogExceptionDetails;

        private readonly string sampleListStorageDirectory = Path.Combine(AppEnvironment.TempPath, "SchedulerSampleList");
        private readonly string scriptStorageDirectory = Path.Combine(AppEnvironment.ObjectDataStorePath, "SchedulerScriptStorage");
        private readonly string executionLogStorageDirectory = Path.Combine(AppEnvironment.ObjectDataStorePath, "SchedulerExecutionLogStorage");
        private readonly string timingInformationStorageDirectory = Path.Combine(AppEnvironment.ObjectDataStorePath, "SchedulerTimingInformationStorage");

        /// <summary>
        /// Only the first of these keeps its initializer value of 100; the constructor assigns the
        /// other two again.
        /// </summary>
        private readonly int timingInformationStoreMaxCount = 100;
        private readonly int executionLogStoreCount = 5;
        private readonly int maxNumberOfConnectedCds = 2;

        private SchedulerConfiguration()
        {
            String appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            appDataPath = Path.Combine(appDataPath, "Pal3UnitTest"); //special handling for UnitTest

            // Directory.CreateDirectory keeps a folder that already exists. The timing folder
            // below is only combined into a path, not created.
            sampleListStorageDirectory = Path.Combine(appDataPath, @"SampleListStorage");
            Directory.CreateDirectory(sampleListStorageDirectory);
            
            scriptStorageDirectory = Path.Combine(appDataPath, @"ScriptStorage");
            Directory.CreateDirectory(scriptStorageDirectory);
            
            executionLogStorageDirectory = Path.Combine(appDataPath, @"ExecutionLogStorage");
            Directory.CreateDirectory(executionLogStorageDirectory);
            
            timingInformationStorageDirectory = Path.Combine(appDataPath, @"TimingInformationStorage");
            
            maximumScriptSize = 2000000;
            // With a script size of 2000000 this gives 4000001, one more than twice the script
            // size, so the check below leaves it unchanged.
            mustRemainFreeDiskSpace = (maximumScriptSize * 2) + 1;
            maxNumberOfConnectedCds = 2;
            executionLogStoreCount = 10;
            executionLogExceptionDetails = false;

            // Rule: the free space that must remain has to be strictly above twice the maximum
            // script size. Otherwise it is raised to the smallest value that satisfies the rule, 2
            // * size + 1.
            if (this.MustRemainFreeDiskSpace <= 2 * this.MaximumScriptSize)
            {
                logger.Warn("MustRemainFreeDiskSpace must be larger than 2*MaximumScriptSize. Adapting MustRemainFreeDiskSpace!");
                mustRemainFreeDiskSpace = 2 * this.MaximumScriptSize + 1;
            }

            // The valid range is 1 to 100 inclusive, and an out-of-range count falls back to 5.
            // The value 10 set above lies inside that range, so it is kept.
            if (this.executionLogStoreCount < 1 || this.executionLogStoreCount > 100)
            {
                logger.Warn("SchedulerExecutionLogStoreCountexceeds valid range. Reset to default");
                this.executionLogStoreCount = 5;
            }
        }

        public long MaximumScriptSize
        {
            get { return maximumScriptSize; }
        }

        public long MustRemainFreeDiskSpace
        {
            get { return mustRemainFreeDiskSpace; }
        }

        public string SampleListStorageDirectory
        {
            get { return this.sampleListStorageDirectory; }
        }

        /// <summary>
        /// The extension getters return the constants as they stand, leading dot included.
        /// </summary>
        public string MethodFileExtension
        {
            get { return MethodFileExtensionName; }
        }

        public string CycleFileExtension
        {
            get { return CycleFileExtensionName; }
        }

        public string SampleFileExtension
        {
            get { return SampleFileExtensionName; }
        }

        public string ScriptStorageDirectory
        {
            get { return this.scriptStorageDirectory; }
        }

        public string ExecutionLogStorageDirectory
        {
            get { return this.executionLogStorageDirectory; }
        }

        public string TimingInformationStorageDirectory
        {
            get { return this.timingInformationStorageDirectory; }
        }

        public int TimingInformationStoreMaxCount
        {
            get { return this.timingInformationStoreMaxCount; }
        }

        public int MaxNumberOfConnectedCds
        {
            get { return maxNumberOfConnectedCds; }
        }

        public int ExecutionLogStoreCount
        {
            get { return executionLogStoreCount; }
        }

        public bool ExecutionLogExceptionDetails
        {
            get { return executionLogExceptionDetails; }
        }
    }
}
