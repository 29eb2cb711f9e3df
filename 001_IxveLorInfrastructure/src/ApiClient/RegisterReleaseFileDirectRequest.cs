/*
 * Names a stored release file by path, empty by default, plus an optional file type.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class RegisterReleaseFileDirectRequest
{
    [JsonPropertyName("storagePath")]
    public string StoragePath { get; set; } = string.Empty;

    [JsonPropertyName("fileType")]
    public string? FileType { get; set; }
}
