using System.IO;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// Directories and facts of the environment the application runs in.
    /// </summary>
    public static class AppEnvironment
    {
        private static readonly string defaultRoot = Path.Combine(Path.GetTempPath(), "Telbezo.Palplus");

        private static readonly string objectDataStorePath = Path.Combine(defaultRoot, "ObjectDataStore");
        private static readonly string tempPath = Path.Combine(defaultRoot, "Temp");

        /// <summary>
        /// Directory for the application's persistent data; created when missing.
        /// </summary>
        public static string ObjectDataStorePath
        {
            get { return EnsureDirectory(objectDataStorePath); }
        }

        /// <summary>
        /// Directory for temporary data; created when missing.
        /// </summary>
        public static string TempPath
        {
            get { return EnsureDirectory(tempPath); }
        }

        /// <summary>
        /// False: the application does not run on Windows CE.
        /// </summary>
        public static bool IsWindowsCE
        {
            get { return false; }
        }

        /// <summary>
        /// Collects garbage to compact memory; waits for the finalizers when asked to.
        /// </summary>
        public static void RunOptimization(bool waitForPendingFinalizers)
        {
            System.GC.Collect();
            if (waitForPendingFinalizers)
            {
                System.GC.WaitForPendingFinalizers();
            }
        }

        private static string EnsureDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }
    }
}
