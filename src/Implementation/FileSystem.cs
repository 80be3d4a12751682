namespace Telbezo.Palplus.Scheduler.Implementation
{
    /// <summary>
    ///     Represents Filesystem
    /// </summary>
    internal class FileSystem
    {
        /// <summary>
        ///     Gets or sets free space.
        /// </summary>
        public long FreeSpace { get; set; }
    }
}
