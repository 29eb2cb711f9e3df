/*
 * Outcome codes for manifest healing, kept as uppercase strings; comparisons depend on the exact
 * text, so a lowercase or reworded value would not match.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Configuration;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Исходы восстановления манифеста.
/// </summary>
public static class ManifestHealOutcomes
{
    public const string Healed   = "HEALED";
    public const string Deferred = "DEFERRED";
    public const string Refused  = "REFUSED";
    public const string Incomplete = "INCOMPLETE";
}
