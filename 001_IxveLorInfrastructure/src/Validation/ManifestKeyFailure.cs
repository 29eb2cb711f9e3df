#nullable enable

namespace IxveLor.Infrastructure.Validation
{
    /// <summary>
    /// Why the manifest signing key could not be had (see <see cref="ManifestKeyUnavailableException"/>).
    /// </summary>
    public enum ManifestKeyFailure
    {
        /// <summary>The key service could not be reached or its answer not read.</summary>
        Network,

        /// <summary>The answer is not the key document, or it contradicts itself.</summary>
        NotOurResponse,

        /// <summary>The key is empty, unreadable or not pinned in this build.</summary>
        NotUsable,

        /// <summary>This machine's configuration forbids the request (no TLS off loopback).</summary>
        LocalConfiguration,
    }
}
