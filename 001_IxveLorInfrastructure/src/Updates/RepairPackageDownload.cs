using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Outcome of a package download: the staged package path on success, or a
/// refusal with the reason.
/// </summary>
public sealed record RepairPackageDownload(string? Path, string? Refusal)
{
    /// <summary>A download that produced no staged package.</summary>
    public static RepairPackageDownload Refused(string reason) => new(null, reason);
}
