/*
 * Keeps a process-wide set of pinned SHA-256 thumbprints of PEM public keys, seeded from two
 * compiled-in values. Callers hash PEM text with ComputeThumbprint, IsTrusted checks the result
 * against the set, and AddPinnedThumbprint extends it at runtime. Every access to the set goes
 * through one lock.
 */
using System.Security.Cryptography;
using System.Text;
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.Licensing;

public static class TrustedOfflineKeys
{
    private static readonly string[] CompiledInThumbprints =
    [
        "e927dd1e3c017e035da78db16bdc1b3abecd13c5c135337e978013024289cea7",
        "af24081318d6ad3f4a647650053a76df884ca6881060936a96d812e205a6753f"
    ];

    /// <summary>
    /// The case-insensitive comparer lets upper- or lower-case hex match, and runtime additions
    /// last for the life of the process.
    /// </summary>
    private static readonly HashSet<string> _pinnedThumbprints =
        new(CompiledInThumbprints, StringComparer.OrdinalIgnoreCase);

    private static readonly object _lock = new();

    public static bool UsesPss(string publicKeyPem)
    {
        if (string.IsNullOrEmpty(publicKeyPem)) return false;
        var thumbprint = ComputeThumbprint(publicKeyPem);
        return UsesPssThumbprint(thumbprint);
    }

    /// <summary>
    /// A thumbprint for which VersionOf returns null is treated as version 1.
    /// </summary>
    private static bool UsesPssThumbprint(string thumbprint) =>
        TrustedCentralSigningKeys.UsesPss(TrustedCentralSigningKeys.VersionOf(thumbprint) ?? 1);

    public static bool IsTrusted(string publicKeyPem)
    {
        if (string.IsNullOrEmpty(publicKeyPem)) return false;
        var thumbprint = ComputeThumbprint(publicKeyPem);
        lock (_lock) { return _pinnedThumbprints.Contains(thumbprint); }
    }

    public static void AddPinnedThumbprint(string thumbprint)
    {
        // The input is not trimmed, so surrounding whitespace produces an entry that no computed
        // thumbprint can match.
        if (string.IsNullOrWhiteSpace(thumbprint)) return;
        lock (_lock) { _pinnedThumbprints.Add(thumbprint.ToLowerInvariant()); }
    }

    public static string ComputeThumbprint(string publicKeyPem)
    {
        // The hash covers the exact UTF-8 text, so PEMs that differ only in line endings get
        // different thumbprints; the 32 hash bytes become 64 lowercase hex characters.
        var bytes = Encoding.UTF8.GetBytes(publicKeyPem);
        var hash = SHA256.HashData(bytes);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Startup recovery pass over persisted activation tokens.
    /// Compiled-in thumbprints remain authoritative; persisted tokens never add pins.
    /// </summary>
    public static void RestoreFromTokens(IEnumerable<OfflineLicenseToken> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);

        lock (_lock)
        {
            foreach (var token in tokens)
            {
                if (!string.IsNullOrEmpty(token.PublicKeyPem))
                {
                    var thumb = ComputeThumbprint(token.PublicKeyPem);
                    _pinnedThumbprints.Contains(thumb);
                }
            }
        }
    }

    public static int Count
    {
        get { lock (_lock) { return _pinnedThumbprints.Count; } }
    }

    public static void ClearForTesting()
    {
        // This also removes the compiled-in pins and nothing re-adds them, so IsTrusted returns
        // false until AddPinnedThumbprint is called.
        lock (_lock) { _pinnedThumbprints.Clear(); }
    }
}
