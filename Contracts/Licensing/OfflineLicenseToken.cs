namespace IxveLor.Contracts.Licensing;

/// <summary>A persisted offline activation token, as the panel reads it back at start-up.</summary>
public sealed class OfflineLicenseToken
{
    /// <summary>PEM of the key the token was signed with; may be absent.</summary>
    public string? PublicKeyPem { get; set; }
}
