namespace Telbezo.Palplus.SampleLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// Decrypted script texts by method hash.
    /// </summary>
    public class ScriptCache
    {
        private readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        private readonly object syncObject = new object();

        /// <summary>
        /// Stores the text under the hash, replacing an older one.
        /// </summary>
        public void AddOrUpdate(string methodHash, string text)
        {
            lock (this.syncObject)
            {
                this.scripts[methodHash] = text;
            }
        }

        /// <summary>
        /// Gets the text stored under the hash.
        /// </summary>
        public bool TryGet(string methodHash, out string text)
        {
            lock (this.syncObject)
            {
                return this.scripts.TryGetValue(methodHash, out text);
            }
        }
    }
}
