namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// Class encapsulating id incrementing
    /// </summary>
    /// <remarks>
    /// Do not use in multi-threaded environment!
    /// </remarks>
    public class AutoIncrementId
    {
        /// <summary>
        /// The first call returns 1: the counter starts at 0 and is incremented before being read.
        /// </summary>
        public int NewId()
        {
            IncrementIdCounter();
            return id;
        }

        private void IncrementIdCounter()
        {
            id++;
        }

        private int id;
    }
}
