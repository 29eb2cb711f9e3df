using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Security;

/// <summary>
/// Persisted record of the last successful login.
/// Stored as encrypted JSON in the per-application last-login file.
/// </summary>
public class LastLoginInfo
{
    /// <summary>
    /// Load returns the email only when this equals CurrentSchemaVersion; records with any other
    /// version read as no saved email.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("savedAt")]
    public DateTime SavedAt { get; set; }
}
