using System;
using System.Collections.Generic;

namespace Licensing
{
    /// <summary>
    /// The documents of one product scope as the watcher last saw them.
    /// </summary>
    internal sealed class ProductSnapshot
    {
        /// <summary>
        /// A different folder id on the next read means the scope was reset, and the whole snapshot
        /// is dropped.
        /// </summary>
        internal Guid FolderId;
        internal long Revision;
        /// <summary>
        /// Keys compare ignoring case, so documents differing only in case share one slot.
        /// </summary>
        internal readonly Dictionary<string, DocumentSnapshot> Documents = new Dictionary<string, DocumentSnapshot>(StringComparer.OrdinalIgnoreCase);
    }
}
