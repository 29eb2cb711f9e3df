using System;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Installation.Installers;

/// <summary>
/// A single entry in the protection-bypass ledger: one occurrence of a
/// fake-install code path running. Records WHEN + WHICH PRODUCT + WHY
/// so an operator investigating a flagged machine gets the forensic
/// trace rather than a vague marker.
///
/// **Design constraints:**
/// - Single record class so JSON shape stays one record-shaped record.
/// - No behaviour (just data + serialize/deserialize via System.Text.Json).
/// - <see cref="JsonPropertyNameAttribute"/>-annotated so the JSON
///   property names stay stable.
/// </summary>
public sealed class ProtectionBypass
{
    /// <summary>UTC timestamp the bypass fired.</summary>
    [JsonPropertyName("occurredAtUtc")]
    public DateTime OccurredAtUtc { get; set; }

    /// <summary>
    /// Slug of the product on which the bypass fired. May be empty when
    /// the bypass fires at process scope without a product context.
    /// </summary>
    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; }

    /// <summary>
    /// Operator-readable reason the bypass fired. Useful for grepping the
    /// ledger directory's bypass-*.json files by cause.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; set; }

    /// <summary>
    /// Snapshot of which UI surface or code path originated the
    /// bypass. Audit-only; doesn't drive behaviour.
    /// </summary>
    [JsonPropertyName("launchedFrom")]
    public string LaunchedFrom { get; set; }
}
