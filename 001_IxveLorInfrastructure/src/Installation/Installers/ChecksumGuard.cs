using System.Security.Cryptography;

namespace IxveLor.Infrastructure.Installation.Installers;

/// <summary>SHA-256 checksums as the server writes them: 64 hex digits, maybe with a "sha256:" prefix.</summary>
public static class ChecksumGuard
{
    private const string Prefix = "sha256:";

    /// <summary>Trims, drops the "sha256:" prefix and lower-cases; null stays null.</summary>
    public static string? Normalize(string? value)
    {
        if (value is null) return null;
        var v = value.Trim();
        if (v.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) v = v[Prefix.Length..].Trim();
        return v.ToLowerInvariant();
    }

    public static bool IsValidSha256Hex(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>Lower-case hex SHA-256 of a file.</summary>
    public static string ComputeFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>True when the file's SHA-256 equals <paramref name="expected"/> (in any accepted form).</summary>
    public static bool Matches(string path, string? expected)
    {
        var normalized = Normalize(expected);
        return IsValidSha256Hex(normalized) && string.Equals(ComputeFile(path), normalized, StringComparison.Ordinal);
    }
}
