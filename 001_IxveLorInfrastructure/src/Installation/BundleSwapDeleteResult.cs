using System.Collections.Generic;

namespace IxveLor.Infrastructure.Installation
{
    /// <summary>
    /// Result of deleting or moving a bundle aside, with any locked files
    /// reported by name.
    /// </summary>
    public sealed class BundleSwapDeleteResult
    {
        /// <summary>Whether the bundle is off the live path.</summary>
        public bool Success { get; internal set; }

        /// <summary>
        /// Names of files that blocked the delete or move; empty when nothing was locked.
        /// </summary>
        public List<string> LockedFiles { get; } = new();
        public string ErrorMessage { get; internal set; }
    }
}
