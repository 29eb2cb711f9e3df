namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Pre-signed upload target for a bundle, as returned by the server.</summary>
/// <remarks>
/// <para>Mirrors the server contract field for field; a rename here breaks the wire shape with
/// no compiler warning to catch it.</para>
/// <para>The <see cref="StorageKey"/> is handed out because the server needs it back to tie
/// the upload to its session.</para>
/// </remarks>
public class BundleUploadUrlDto
{
    /// <summary>Pre-signed PUT target for the bundle.</summary>
    public string UploadUrl { get; set; } = string.Empty;
    /// <summary>When the signature stops working.</summary>
    public DateTime ExpiresAtUtc { get; set; }
    /// <summary>Opaque correlation token for the upload.</summary>
    public string StorageKey { get; set; } = string.Empty;
}
