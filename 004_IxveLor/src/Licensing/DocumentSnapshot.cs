/*
 * An immutable record of one settings document's version, deleted flag, state and one further
 * string, which the watcher compares between polls.
 */
using IxveLor.SDK.Settings;

namespace Licensing
{
    /// <summary>
    /// What the watcher last saw of one settings document.
    /// </summary>
    internal readonly struct DocumentSnapshot
    {
        private readonly long version;
        private readonly bool isDeleted;
        private readonly CloudSettingsDocumentState state;
        /// <summary>
        /// Filled from the entry's Owner value by the watcher and returned by GetHash.
        /// </summary>
        private readonly string hash;

        internal DocumentSnapshot(long version, bool isDeleted, CloudSettingsDocumentState state, string hash)
        {
            this.version = version;
            this.isDeleted = isDeleted;
            this.state = state;
            this.hash = hash;
        }

        internal long GetVersion()
        {
            return version;
        }

        internal bool IsDeleted()
        {
            return isDeleted;
        }

        internal CloudSettingsDocumentState GetState()
        {
            return state;
        }

        internal string GetHash()
        {
            return hash;
        }
    }
}
