using System;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// An answer to a request for an installer download: where to download it and what to check the file against.
    /// The URL is valid until <see cref="ExpiresAtUtc"/>.
    /// </summary>
    public class AppReleaseDownloadTicket
    {
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other strings this has no default and may be null.
        /// </summary>
        public string Sha256 { get; set; }
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Compared against the clock after which Url is no longer usable.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; }
    }
}
