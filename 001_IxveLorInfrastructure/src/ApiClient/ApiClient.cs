/*
 * Data shapes for admin API responses, each property tied to a fixed JSON name by
 * JsonPropertyName, which overrides any serializer naming policy. The classes hold no logic or
 * shared state; System.Text.Json fills them through their public setters.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Platform.Security;

namespace IxveLor.Infrastructure.ApiClient;

#region Admin DTOs
/// <summary>
/// Revenue is decimal, so summed currency amounts keep exact base-10 values instead of binary
/// floating-point rounding.
/// </summary>
public class AdminDashboardToday
{
    [JsonPropertyName("since")]        public DateTime Since { get; set; }
    [JsonPropertyName("registrations")] public int Registrations { get; set; }
    [JsonPropertyName("purchases")]    public int Purchases { get; set; }
    [JsonPropertyName("revenue")]      public decimal Revenue { get; set; }
    [JsonPropertyName("installations")] public int Installations { get; set; }
}
public class AdminReleaseAgreement
{
    /// <summary>
    /// String properties start non-null, so a field missing from the JSON leaves the initializer
    /// value in place.
    /// </summary>
    [JsonPropertyName("agreementCode")] public string AgreementCode { get; set; } = string.Empty;
    [JsonPropertyName("revisionId")]    public Guid RevisionId { get; set; }
    [JsonPropertyName("title")]         public string Title { get; set; } = string.Empty;
    [JsonPropertyName("textMarkdown")]  public string TextMarkdown { get; set; } = string.Empty;
    [JsonPropertyName("textSha256")]    public string TextSha256 { get; set; } = string.Empty;
    [JsonPropertyName("usesTelemetry")] public bool UsesTelemetry { get; set; }
    [JsonPropertyName("isNewRevision")] public bool IsNewRevision { get; set; }
    /// <summary>
    /// Nullable, so an absent or null JSON value deserializes to null.
    /// </summary>
    [JsonPropertyName("previousRevisionId")] public Guid? PreviousRevisionId { get; set; }
    [JsonPropertyName("previousTextSha256")] public string? PreviousTextSha256 { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("diff")]          public List<string> Diff { get; set; } = new();
}
public class AdminAccountMachineInfo
{
    [JsonPropertyName("id")]               public Guid Id { get; set; }
    [JsonPropertyName("machineName")]      public string? MachineName { get; set; }
    [JsonPropertyName("operatingSystem")]  public string? OperatingSystem { get; set; }
    /// <summary>
    /// Nullable, so a missing timestamp deserializes to null instead of DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("lastSeenAt")]       public DateTime? LastSeenAt { get; set; }
    [JsonPropertyName("autocadVersion")]   public string? AutocadVersion { get; set; }
    [JsonPropertyName("activeAssignments")] public int ActiveAssignments { get; set; }
}
#endregion
