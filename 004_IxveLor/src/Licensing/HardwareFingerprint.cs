/*
 * Derives a host identity by SHA-256 hashing processor, board and disk serials from a
 * WmiProbeCache, the registry machine GUID and the current user SID, joining those hashes and
 * hashing the joined text again. The probe result, fingerprint, summary and SID are kept in fields
 * after success, so repeated calls return the same values for the instance's life. A missing or
 * incomplete probe throws ProbeException, which TryGetFingerprint turns into a false result; other
 * failures inside ComputeFingerprint yield a fallback hash of the machine GUID. IsSimilarTo
 * instead compares raw values using fixed weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using App.Json;
using App.Strings;
using IxveLor.SDK;
using Microsoft.Win32;

namespace Licensing;

/// <summary>
/// Computes the host fingerprint from processor, board and disk serials, the machine GUID
/// and the current Windows user SID.
/// </summary>
internal sealed class HardwareFingerprint
{
    private readonly ILicenseLogger? logger;
    private readonly WmiProbeCache probeCache;
    /// <summary>
    /// Set only after a probe with all data; a failed probe is asked again on the next call.
    /// </summary>
    private ProbeResult? probeResult;
    /// <summary>
    /// Set only on the normal path; the fallback value from the catch block is recomputed on every
    /// call.
    /// </summary>
    private string? fingerprint;
    private string? fingerprintSummary;
    private string? userSid;

    /// <summary>
    /// Weights used by IsSimilarTo; 30+25+20+15+10 sums to 100, matching maxScore there.
    /// </summary>
    private const int PrimarySerialWeight = 30;
    private const int SecondarySerialWeight = 25;
    private const int MacAddressWeight = 20;
    private const int MachineGuidWeight = 15;
    private const int DiskSerialWeight = 10;
    /// <summary>
    /// Minimum percentage at which IsSimilarTo reports a match.
    /// </summary>
    private const int SimilarityThreshold = 70;

    public const string FingerprintVersion = "v3";
    public const string SchemeVersion = "s2";

    private const string UnknownCpu = "UNKNOWN_CPU";
    private const string UnknownBoard = "UNKNOWN_MB";
    private const string UnknownMac = "UNKNOWN_MAC";

    /// <summary>
    /// False for null, empty or whitespace-only values, or for an exact ordinal match with the
    /// sentinel.
    /// </summary>
    internal static bool IsDistinctValue(string value, string sentinel)
    {
        return !string.IsNullOrWhiteSpace(value) && value != sentinel;
    }

    /// <summary>
    /// Both the processor and the board serial must be real values.
    /// </summary>
    internal static bool IsValidSerialPair(string primarySerial, string secondarySerial)
    {
        return IsDistinctValue(primarySerial, StringCache.GetString282())
            && IsDistinctValue(secondarySerial, StringCache.GetString283());
    }

    /// <summary>
    /// The processor serial is required, and either the board serial or the MAC address covers the
    /// rest; a real CPU serial, a board sentinel and a real MAC give true.
    /// </summary>
    internal static bool IsValidSerialTriple(string primarySerial, string secondarySerial, string macAddress)
    {
        return IsDistinctValue(primarySerial, StringCache.GetString282())
            && (IsDistinctValue(secondarySerial, StringCache.GetString283())
                || IsDistinctValue(macAddress, StringCache.GetString284()));
    }

    public HardwareFingerprint(ILicenseLogger? logger = null)
        : this(logger, WmiProbeCache.Instance())
    {
    }

    internal HardwareFingerprint(ILicenseLogger? logger, WmiProbeCache probeCache)
    {
        this.logger = logger;
        this.probeCache = probeCache ?? throw new ArgumentNullException(StringCache.GetString285());
    }

    /// <summary>
    /// Only asks the probe cache to start; the fields cached here are left untouched.
    /// </summary>
    internal void ResetProvider()
    {
        probeCache.EnsureStarted();
    }

    /// <summary>
    /// An incomplete probe gives null with success false; other exceptions are handled inside
    /// ComputeFingerprint, which still returns a fallback value and leaves success false.
    /// </summary>
    internal string? TryGetFingerprint(out bool success)
    {
        try
        {
            return ComputeFingerprint(out success);
        }
        catch (ProbeException)
        {
            success = false;
            return null;
        }
    }

    private ProbeResult GetProbeResult()
    {
        if (probeResult != null)
        {
            return probeResult;
        }

        // The result is accepted only when non-null and HasAllData is true; otherwise a warning is
        // logged, ProbeException is thrown and nothing is cached.
        ProbeResult result = probeCache.WaitForProbe();
        if (result == null || !result.HasAllData())
        {
            logger?.Warning(StringCache.GetString286());
            throw new ProbeException();
        }

        probeResult = result;
        return result;
    }

    public string GetFingerprint()
    {
        return ComputeFingerprint(out _);
    }

    private string ComputeFingerprint(out bool success)
    {
        success = false;
        if (fingerprint != null)
        {
            success = true;
            return fingerprint;
        }

        try
        {
            ProbeResult probe = GetProbeResult();
            FingerprintParts parts = HashParts(probe);
            // Each part is hashed before joining, so the final hash covers part hashes rather than
            // raw values.
            var builder = new StringBuilder();

            // The raw serials read here feed only the diagnostic check below; the builder uses the
            // hashed parts.
            string primarySerial = GetPrimarySerial(probe);
            builder.Append(StringCache.GetString287()).Append(parts.PrimarySerial).Append(StringCache.GetString16());

            string secondarySerial = GetSecondarySerial(probe);
            builder.Append(StringCache.GetString288()).Append(parts.SecondarySerial).Append(StringCache.GetString16());

            // The MAC address is read only for that diagnostic and is not part of the hashed text.
            string macAddress = GetMacAddress();
            builder.Append(StringCache.GetString289()).Append(parts.MachineGuid).Append(StringCache.GetString16());
            builder.Append(StringCache.GetString290()).Append(parts.DiskSerial).Append(StringCache.GetString16());
            // The user SID hash comes last with no trailing separator; GetFingerprintSummary
            // leaves it out.
            builder.Append(StringCache.GetString291()).Append(parts.UserSid);

            // Missing serials are logged but do not stop a fingerprint from being produced.
            if (!IsValidSerialPair(primarySerial, secondarySerial))
            {
                logger?.Error(string.Concat(new[]
                {
                    StringCache.GetString292(),
                    IsDistinctValue(primarySerial, StringCache.GetString282()) ? StringCache.GetString294() : StringCache.GetString293(),
                    StringCache.GetString295(),
                    IsDistinctValue(secondarySerial, StringCache.GetString283()) ? StringCache.GetString294() : StringCache.GetString293(),
                    StringCache.GetString296(),
                    IsDistinctValue(macAddress, StringCache.GetString284()) ? StringCache.GetString294() : StringCache.GetString293(),
                    StringCache.GetString297(),
                }));
            }

            string result = StringCache.GetString298() + ComputeHash(builder.ToString());
            success = true;
            fingerprint = result;
            // Only the first 16 characters of the result are logged.
            logger?.Debug(StringCache.GetString299() + result.Substring(0, 16) + StringCache.GetString268());
            return result;
        }
        catch (ProbeException)
        {
            // Rethrown so the general catch below does not turn an incomplete probe into the
            // fallback hash.
            throw;
        }
        catch (Exception ex)
        {
            logger?.Error(StringCache.GetString300() + ex.Message);
            logger?.Error(StringCache.GetString301());
            // The fallback hashes a constant prefix plus the machine GUID; it is not stored in the
            // fingerprint field and success stays false.
            return StringCache.GetString298() + ComputeHash(StringCache.GetString302() + GetMachineGuid());
        }
    }

    public string GetWindowsUserSid()
    {
        if (userSid != null)
        {
            return userSid;
        }

        try
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // A null User becomes a fixed placeholder, which is cached like a real SID; an
            // exception returns the placeholder without caching it, so the next call tries again.
            userSid = identity.User?.Value ?? StringCache.GetString303();
            return userSid;
        }
        catch (Exception ex)
        {
            logger?.Warning(StringCache.GetString304() + ex.Message);
            return StringCache.GetString303();
        }
    }

    public FingerprintData BuildFingerprintData()
    {
        // The probe is fetched first, so an incomplete probe throws before any field is read; all
        // fields except Fingerprint hold raw values.
        ProbeResult probe = GetProbeResult();
        return new FingerprintData
        {
            PrimarySerial = GetPrimarySerial(probe),
            SecondarySerial = GetSecondarySerial(probe),
            MacAddress = GetMacAddress(),
            MachineGuid = GetMachineGuid(),
            DiskSerial = GetDiskSerial(probe),
            UserSid = GetWindowsUserSid(),
            Fingerprint = GetFingerprint(),
        };
    }

    /// <summary>
    /// Uses the same hashed parts as the fingerprint except the user SID, under its own prefix, and
    /// is cached after the first computation.
    /// </summary>
    public string GetFingerprintSummary()
    {
        if (fingerprintSummary != null)
        {
            return fingerprintSummary;
        }

        ProbeResult probe = GetProbeResult();
        FingerprintParts parts = HashParts(probe);
        var builder = new StringBuilder();
        builder.Append(StringCache.GetString287()).Append(parts.PrimarySerial).Append(StringCache.GetString16());
        builder.Append(StringCache.GetString288()).Append(parts.SecondarySerial).Append(StringCache.GetString16());
        builder.Append(StringCache.GetString289()).Append(parts.MachineGuid).Append(StringCache.GetString16());
        builder.Append(StringCache.GetString290()).Append(parts.DiskSerial);

        fingerprintSummary = StringCache.GetString305() + ComputeHash(builder.ToString());
        return fingerprintSummary;
    }

    public bool IsHardwareValid()
    {
        return HasValidHardware(GetProbeResult());
    }

    /// <summary>
    /// All four values must differ from their sentinels; the MAC address is not checked.
    /// </summary>
    private bool HasValidHardware(ProbeResult probe)
    {
        return GetPrimarySerial(probe) != StringCache.GetString282()
            && GetSecondarySerial(probe) != StringCache.GetString283()
            && GetMachineGuid() != StringCache.GetString306()
            && GetDiskSerial(probe) != StringCache.GetString307();
    }

    public bool HasMacAddress()
    {
        return !string.Equals(GetMacAddress(), StringCache.GetString284(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Matching ignores case; on a mismatch only 16-character prefixes of both values are logged.
    /// </summary>
    public bool MatchesFingerprint(string expectedFingerprint)
    {
        if (string.IsNullOrEmpty(expectedFingerprint))
        {
            return false;
        }

        string current = GetFingerprint();
        if (string.Equals(current, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        logger?.Warning(StringCache.GetString308() + Prefix(expectedFingerprint)
            + StringCache.GetString309() + Prefix(current)
            + StringCache.GetString268());
        return false;
    }

    private static string Prefix(string value)
    {
        return value.Length > 16 ? value.Substring(0, 16) : value;
    }

    public bool IsSimilarTo(FingerprintData other)
    {
        if (other == null)
        {
            return false;
        }

        // Current raw data is rebuilt on each call, and a ProbeException propagates to the caller.
        FingerprintData current = BuildFingerprintData();
        int score = 0;
        int maxScore = 100;

        // Fields are compared case-insensitively, and the same sentinel on both sides also counts
        // as a match.
        if (string.Equals(current.PrimarySerial, other.PrimarySerial, StringComparison.OrdinalIgnoreCase))
        {
            score += PrimarySerialWeight;
        }

        if (string.Equals(current.SecondarySerial, other.SecondarySerial, StringComparison.OrdinalIgnoreCase))
        {
            score += SecondarySerialWeight;
        }

        if (string.Equals(current.MacAddress, other.MacAddress, StringComparison.OrdinalIgnoreCase))
        {
            score += MacAddressWeight;
        }

        if (string.Equals(current.MachineGuid, other.MachineGuid, StringComparison.OrdinalIgnoreCase))
        {
            score += MachineGuidWeight;
        }

        if (string.Equals(current.DiskSerial, other.DiskSerial, StringComparison.OrdinalIgnoreCase))
        {
            score += DiskSerialWeight;
        }

        // Example: processor, board and MAC match but GUID and disk differ, giving 30+25+20 = 75,
        // so 75% passes the 70% threshold; processor and board alone give 55 and fail.
        int percent = score * 100 / maxScore;
        logger?.Debug($"{StringCache.GetString310()}{percent}{StringCache.GetString311()}{SimilarityThreshold}{StringCache.GetString312()}");
        return percent >= SimilarityThreshold;
    }

    /// <summary>
    /// Takes the first non-empty processor serial; unlike FirstValidSerial, whitespace-only values
    /// are accepted here.
    /// </summary>
    private string GetPrimarySerial(ProbeResult probe)
    {
        IReadOnlyList<string> serials = probe.Processors();
        foreach (string serial in serials)
        {
            if (!string.IsNullOrEmpty(serial))
            {
                return serial;
            }
        }

        // The list itself may be a ProbeError, whose message is logged before the sentinel is
        // returned.
        if (serials is ProbeError error)
        {
            logger?.Warning(StringCache.GetString313() + error.Message());
        }

        return StringCache.GetString282();
    }

    private string GetSecondarySerial(ProbeResult probe)
    {
        IReadOnlyList<string> serials = probe.Boards();
        string serial = FirstValidSerial(serials);
        // Warns only when no usable serial was found and the list carries a probe error.
        if (serial == StringCache.GetString283() && serials is ProbeError error)
        {
            logger?.Warning(StringCache.GetString314() + error.Message());
        }

        return serial;
    }

    /// <summary>
    /// Skips null and blank entries and any entry equal, after trimming, to one excluded value; the
    /// returned serial itself is not trimmed.
    /// </summary>
    internal static string FirstValidSerial(IEnumerable<string> serials)
    {
        foreach (string serial in serials)
        {
            if (!string.IsNullOrWhiteSpace(serial)
                && !string.Equals(serial.Trim(), StringCache.GetString315(), StringComparison.Ordinal))
            {
                return serial;
            }
        }

        return StringCache.GetString283();
    }

    private string GetMacAddress()
    {
        try
        {
            // Among adapters that are up and neither loopback nor tunnel, picks the fastest,
            // breaking ties by ordinal adapter Id so repeated calls choose the same one.
            NetworkInterface? adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(nic => nic.Speed)
                .ThenBy(nic => nic.Id ?? string.Empty, StringComparer.Ordinal)
                .FirstOrDefault();
            if (adapter != null)
            {
                // Formats the address bytes with BitConverter, replacing its separators; no
                // adapter or any exception yields the MAC sentinel.
                return BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes())
                    .Replace(StringCache.GetString21(), StringCache.GetString316());
            }
        }
        catch (Exception ex)
        {
            logger?.Warning(StringCache.GetString317() + ex.Message);
        }

        return StringCache.GetString284();
    }

    private string GetMachineGuid()
    {
        try
        {
            // Read from the registry on every call without caching; a missing key, missing value
            // or empty value gives the sentinel.
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(StringCache.GetString318()))
            {
                string? value = key?.GetValue(StringCache.GetString319())?.ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
        }
        catch (Exception ex)
        {
            logger?.Warning(StringCache.GetString320() + ex.Message);
        }

        return StringCache.GetString306();
    }

    /// <summary>
    /// Follows the same rules as GetPrimarySerial, applied to drive serials.
    /// </summary>
    private string GetDiskSerial(ProbeResult probe)
    {
        IReadOnlyList<string> serials = probe.Drives();
        foreach (string serial in serials)
        {
            if (!string.IsNullOrEmpty(serial))
            {
                return serial;
            }
        }

        if (serials is ProbeError error)
        {
            logger?.Warning(StringCache.GetString321() + error.Message());
        }

        return StringCache.GetString307();
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text, formatted by BitConverter with its separators replaced, then
    /// lowercased.
    /// </summary>
    private static string ComputeHash(string value)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return BitConverter.ToString(sha256.ComputeHash(bytes))
                .Replace(StringCache.GetString21(), StringCache.GetString22())
                .ToLowerInvariant();
        }
    }

    /// <summary>
    /// Runs every source getter again, so the registry lookup repeats on each call while the SID
    /// comes from its cache once it has been read.
    /// </summary>
    private FingerprintParts HashParts(ProbeResult probe)
    {
        return new FingerprintParts
        {
            PrimarySerial = ComputeHash(GetPrimarySerial(probe)),
            SecondarySerial = ComputeHash(GetSecondarySerial(probe)),
            MachineGuid = ComputeHash(GetMachineGuid()),
            DiskSerial = ComputeHash(GetDiskSerial(probe)),
            UserSid = ComputeHash(GetWindowsUserSid()),
        };
    }

    /// <summary>
    /// Exposes the five part hashes joined by the fingerprint's separator, without the per-part
    /// prefixes and without the final hash.
    /// </summary>
    public string GetFingerprintDetails()
    {
        FingerprintParts parts = HashParts(GetProbeResult());
        return $"{parts.PrimarySerial}{StringCache.GetString16()}{parts.SecondarySerial}{StringCache.GetString16()}{parts.MachineGuid}{StringCache.GetString16()}{parts.DiskSerial}{StringCache.GetString16()}{parts.UserSid}";
    }

    /// <summary>
    /// Holds per-part hashes, unlike FingerprintData, which holds raw values.
    /// </summary>
    private sealed class FingerprintParts
    {
        public string PrimarySerial { get; set; } = string.Empty;

        public string SecondarySerial { get; set; } = string.Empty;

        public string MachineGuid { get; set; } = string.Empty;

        public string DiskSerial { get; set; } = string.Empty;

        public string UserSid { get; set; } = string.Empty;
    }
}
