using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// <c>GET api/admin/overview/installations</c> — installations by day/product, plus how many
/// machines with an accepted licence reached the server in the last 7 days.
/// </summary>
public sealed class AdminOverviewInstallations
{
    /// <summary>
    /// From and To bound the range that ByDay and ByProduct cover.
    /// </summary>
    [JsonPropertyName("from")]
    public DateTime From { get; set; }

    [JsonPropertyName("to")]
    public DateTime To { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }

    /// <summary>
    /// Nullable: null means the server sent no count, which differs from zero machines.
    /// </summary>
    [JsonPropertyName("machinesCheckedLicence7d")]
    public int? MachinesCheckedLicence7d { get; set; }

    /// <summary>
    /// Both lists start empty, so a response missing them still gives empty lists rather than null.
    /// </summary>
    [JsonPropertyName("byDay")]
    public List<AdminOverviewInstallationsDay> ByDay { get; set; } = new();

    [JsonPropertyName("byProduct")]
    public List<AdminOverviewInstallationsProduct> ByProduct { get; set; } = new();
}
