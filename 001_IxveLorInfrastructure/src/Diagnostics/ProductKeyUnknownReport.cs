using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using WebApiDataModels = IxveLor.Diagnostics;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Client-side record of product keys the server refused with <c>PRODUCT_NOT_FOUND</c>. Each key
/// is stored only as the 8-byte SHA-256 prefix from <see cref="KeyHash"/>, with its last-sight UTC
/// stamp, in a local JSON file. At most one signal per key is sent within
/// <see cref="SuppressionWindow"/>, stamps older than 30 days are pruned, and
/// <see cref="HasRecentUnknownKey"/> tells the GUI whether to show its banner. Never throws: a
/// file fault loses that one write.
/// </summary>
public static class ProductKeyUnknownReport
{
    /// <summary>The signal kind token.</summary>
    public const string SignalKind = "stale-product-key";

    /// <summary>The server error code the classifier matches.</summary>
    public const string ErrorCode = "PRODUCT_NOT_FOUND";

    /// <summary>How long a key, once signalled, stays quiet — and how long the banner counts a key as recent.</summary>
    public static readonly TimeSpan SuppressionWindow = TimeSpan.FromHours(24d);

    /// <summary>Stamps older than this are dropped from the file on the next write.</summary>
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(30d);

    /// <summary>The clock every consumer here reads.</summary>
    private static Func<DateTime> nowProvider = () => DateTime.UtcNow;

    /// <summary>Serialises every read-modify-write of the file.</summary>
    private static readonly SemaphoreSlim storeLock = new SemaphoreSlim(1, 1);

    /// <summary>The clock every consumer here reads; replaceable for tests.</summary>
    public static Func<DateTime> Now
    {
        get { return ProductKeyUnknownReport.nowProvider; }
        set { ProductKeyUnknownReport.nowProvider = value; }
    }

    /// <summary><c>null</c> uses the real store path; a non-null one lands the file anywhere — a
    /// test isolation seam.</summary>
    public static string? StorePathOverride
    {
        get { return ProductKeyUnknownReport.storePathOverride; }
        set { ProductKeyUnknownReport.storePathOverride = value; }
    }

    private static string? storePathOverride;

    private const string StoreFileName = "telemetry-unknown-keys.json";

    private const int HashBuilderCapacity = 16;

    /// <summary>
    /// Records that <paramref name="productKey"/> is unknown to the server. A key with no usable
    /// hash is skipped; a key already stamped within <see cref="SuppressionWindow"/> is left
    /// alone; otherwise one signal is sent and the key's stamp is written to the file.
    /// </summary>
    public static void Report(string productKey, string? pluginVersion, string? sdkVersion)
    {
        try
        {
            // Hashing happens before the lock, so a key too short or blank to hash returns without
            // touching the file.
            var hash = ProductKeyUnknownReport.KeyHash(productKey);
            if (hash.Length == 0)
            {
                return;
            }

            // A synchronous wait; Report, MarkResolved and this read-modify-write must not
            // interleave, or one writer's stamp would be lost.
            ProductKeyUnknownReport.storeLock.Wait();
            try
            {
                var storePath = ProductKeyUnknownReport.ResolvePath();
                var firstMemberUtc = ProductKeyUnknownReport.FirstMemberUtc(storePath, hash);
                // Suppression uses the key's latest stamp, so any report within 24 hours of the
                // previous one sends nothing; for example a stamp 23 hours old is skipped, one 25
                // hours old signals again.
                if (firstMemberUtc.HasValue
                    && ProductKeyUnknownReport.Now() - firstMemberUtc.Value
                        < ProductKeyUnknownReport.SuppressionWindow)
                {
                    return;
                }

                // The signal is sent before the stamp is written, so a write fault can let the
                // same key signal again on the next call.
                SignalSink.Current.Accept(new SignalDraft(WebApiDataModels.SignalKinds.StaleProductKey, WebApiDataModels.SignalSources.Client)
                {
                    Summary = $"{WebApiDataModels.ErrorCodes.ProductNotFound} · unknown key {hash} · {IxveLor.Infrastructure.Logging.LogMasking.MaskProductKey(productKey)} · plugin {pluginVersion ?? CoreResources.StatusCurrent} · sdk {sdkVersion ?? CoreResources.StatusCurrent}",
                    Route = Strings.IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_000,
                    Method = WebApiDataModels.HttpMethods.Post,
                    StatusCode = 404,
                    ErrorCode = WebApiDataModels.ErrorCodes.ProductNotFound,
                    Severity = Strings.IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_001,
                    SdkVersion = sdkVersion,
                });

                ProductKeyUnknownReport.RecordUnknown(storePath, hash);
            }
            finally
            {
                ProductKeyUnknownReport.storeLock.Release();
            }
        }
        catch (Exception ex)
        {
            // A report fault is never user-visible; the banner simply does not appear.
            try
            {
                // Only the exception type name is logged, keeping the message and the product key
                // out of the log.
                LoggerFactory.Default.CreateLogger(CallSiteLit.LicenseInvalidProductActionProduceId).Warning(CallSiteLit.LicenseInvalidProductActionProduceId + " " + ex.GetType().Name, null);
            }
            catch
            {
                // Reporting a report fault must not re-enter the failure this catch swallows.
            }
        }
    }

    /// <summary>
    /// The shared banner condition: true when some stored key was stamped within
    /// <see cref="SuppressionWindow"/>, unless the store was marked resolved within that window.
    /// Reads only.
    /// </summary>
    public static bool HasRecentUnknownKey()
    {
        try
        {
            var stored = ProductKeyUnknownReport.ReadStore(ProductKeyUnknownReport.ResolvePath());
            if (stored == null || stored.Keys.Count == 0)
            {
                return false;
            }

            var now = ProductKeyUnknownReport.Now();
            // A resolve stamp within the window hides the banner, even for keys stamped after the
            // resolve.
            if (DateTime.TryParse(stored.ResolvedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var resolvedUtc)
                && now - resolvedUtc < ProductKeyUnknownReport.SuppressionWindow)
            {
                return false;
            }

            foreach (var raw in stored.Keys.Values)
            {
                // An unparseable stamp is ignored here, so it never turns the banner on.
                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stampedUtc)
                    && now - stampedUtc < ProductKeyUnknownReport.SuppressionWindow)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            // Reader fault — no banner for this pass.
            return false;
        }
    }

    /// <summary>
    /// Stamps the store as resolved now, which silences the banner for
    /// <see cref="SuppressionWindow"/>. Atomic write via a temporary sibling file; a write fault
    /// leaves the banner as it was.
    /// </summary>
    public static void MarkResolved()
    {
        try
        {
            var path = ProductKeyUnknownReport.ResolvePath();
            ProductKeyUnknownReport.storeLock.Wait();
            try
            {
                // A missing or corrupt file is replaced by an empty store, so resolving also
                // discards unreadable contents.
                var stored = ProductKeyUnknownReport.ReadStore(path) ?? new ProductKeyUnknownReport.UnknownKeyStore();
                stored.ResolvedAt = ProductKeyUnknownReport.Now().ToString(WebApiDataModels.Rfc3339Timestamp.FractionalSeconds);
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var tempPath = path + SharedPaths.TempFileSuffix;
                File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(stored));
                // Writing to a temporary sibling and then replacing the file means a reader sees
                // either the old file or the new one, never a partial write.
                File.Move(tempPath, path, true);
            }
            finally
            {
                ProductKeyUnknownReport.storeLock.Release();
            }
        }
        catch (Exception ex)
        {
            // File-write fault only — the banner simply does not go away this pass.
            try
            {
                LoggerFactory.Default.CreateLogger(CallSiteLit.LicenseInvalidProductActionProduceId).Warning(CallSiteLit.LicenseInvalidProductActionProduceId + " " + ex.GetType().Name, null);
            }
            catch
            {
                return;
            }
        }
    }

    /// <summary>
    /// The stored identity of a product key: the first 8 bytes of its SHA-256 as hex, or an empty
    /// string for a blank key or one shorter than 8 characters.
    /// </summary>
    public static string KeyHash(string productKey)
    {
        // A key shorter than 8 characters yields an empty string, which Report treats as "skip";
        // the 8-byte prefix gives 16 hex characters.
        if (string.IsNullOrWhiteSpace(productKey) || productKey.Length < 8)
        {
            return string.Empty;
        }

        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(productKey));
        var builder = new System.Text.StringBuilder(ProductKeyUnknownReport.HashBuilderCapacity);
        for (var i = 0; i < 8; i++)
        {
            // Each byte becomes two hex characters, which is why the builder capacity is 16.
            builder.Append(hash[i].ToString(CoreConstants.HexByteFormat));
        }

        return builder.ToString();
    }

    /// <summary>The store file's path: the override when set, else the shared local root.</summary>
    private static string ResolvePath()
    {
        return ProductKeyUnknownReport.StorePathOverride ?? Path.Combine(SharedPaths.LocalRoot, Strings.IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_002, ProductKeyUnknownReport.StoreFileName);
    }

    /// <summary>
    /// The stored stamp for this key-hash, or null when the file, the key or a parseable stamp is
    /// missing.
    /// </summary>
    private static DateTime? FirstMemberUtc(string path, string hash)
    {
        var stored = ProductKeyUnknownReport.ReadStore(path);
        if (stored == null)
        {
            return null;
        }

        // Only the key's own stamp is read; the resolve stamp does not suppress a new signal.
        if (stored.Keys.TryGetValue(hash, out var raw)
            && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stampedUtc))
        {
            return stampedUtc;
        }

        return null;
    }

    /// <summary>Stamps this key-hash with the current time, drops stamps older than the retention
    /// window, and writes the file atomically via a temporary sibling. The caller holds the lock.</summary>
    private static void RecordUnknown(string path, string hash)
    {
        try
        {
            var stored = ProductKeyUnknownReport.ReadStore(path) ?? new ProductKeyUnknownReport.UnknownKeyStore();
            var nowUtc = ProductKeyUnknownReport.Now();
            // Stamping first means the current key is never pruned by the cutoff below.
            stored.Keys[hash] = nowUtc.ToString(WebApiDataModels.Rfc3339Timestamp.FractionalSeconds);

            // A stamp strictly before the cutoff is dropped; an unparseable one is kept.
            var cutoffUtc = nowUtc - ProductKeyUnknownReport.RetentionWindow;
            // This parse uses the current culture and then converts to UTC, unlike the invariant
            // round-trip parses elsewhere; an unparseable stamp stays in the file.
            foreach (var expired in stored.Keys
                .Where(kv => DateTime.TryParse(kv.Value, out var stampedUtc) && stampedUtc.ToUniversalTime() < cutoffUtc)
                .Select(kv => kv.Key)
                .ToList())
            {
                stored.Keys.Remove(expired);
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var tempPath = path + SharedPaths.TempFileSuffix;
            File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(stored));
            File.Move(tempPath, path, true);
        }
        catch (Exception)
        {
            // A failed write loses this one stamp only.
        }
    }

    /// <summary>Reads the JSON file, or null on any fault — missing file, corrupt JSON, a locked
    /// file.</summary>
    private static ProductKeyUnknownReport.UnknownKeyStore? ReadStore(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // A file whose JSON is the literal null deserialises to null, the same as a missing
            // file.
            return System.Text.Json.JsonSerializer.Deserialize<ProductKeyUnknownReport.UnknownKeyStore>(
                File.ReadAllText(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The file's schema v1.</summary>
    private sealed class UnknownKeyStore
    {
        private string? resolvedAt;

        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion
        {
            get { return this.schemaVersion; }
            init { this.schemaVersion = value; }
        }

        /// <summary>key (the <see cref="KeyHash"/> hash) → last-sight UTC timestamp.</summary>
        [JsonPropertyName("keys")]
        public Dictionary<string, string> Keys
        {
            get { return this.keys; }
            set { this.keys = value; }
        }

        /// <summary>UTC stamp of the last <see cref="ProductKeyUnknownReport.MarkResolved"/>;
        /// <c>null</c> when never resolved.</summary>
        [JsonPropertyName("resolvedAt")]
        public string? ResolvedAt
        {
            get { return this.resolvedAt; }
            set { this.resolvedAt = value; }
        }

        /// <summary>
        /// Read-only and initialised to 1, so every file written carries schema version 1.
        /// </summary>
        private readonly int schemaVersion = 1;

        /// <summary>
        /// Ordinal comparison, so hashes differing only in letter case are separate entries.
        /// </summary>
        private Dictionary<string, string> keys = new(StringComparer.Ordinal);
    }
}

/// <summary>
/// The host app, version and release code this process declared it serves; <c>null</c> while
/// nothing is declared.
/// </summary>
public static class RunningHost
{
    /// <summary>The live declaration, read and written with volatile semantics.</summary>
    private static RunningHost.Facts? current;

    /// <summary>The current declaration, or <c>null</c> when nothing declared one.</summary>
    public static RunningHost.Facts? Current
    {
        get { return Volatile.Read(ref RunningHost.current); }
    }

    /// <summary>Declares the host this process is serving. A blank field is stored as <c>null</c>,
    /// others are trimmed.</summary>
    public static void Declare(string? app, string? version, string? releaseCode)
    {
        var facts = new RunningHost.Facts(RunningHost.TrimmedOrNull(app), RunningHost.TrimmedOrNull(version), RunningHost.TrimmedOrNull(releaseCode));
        // Writes a complete new record, so a reader sees either the old facts or the new ones,
        // never a mix.
        Volatile.Write(ref RunningHost.current, facts);
    }

    /// <summary>Clears the declaration.</summary>
    public static void Clear()
    {
        Volatile.Write<RunningHost.Facts?>(ref RunningHost.current, null);
    }

    private static string? TrimmedOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Immutable host facts; a declaration builds a complete replacement.</summary>
    public sealed record Facts(string? App, string? Version, string? ReleaseCode);
}

/// <summary>
/// Client-side signal kind tokens.
/// </summary>
public static class SignalKinds
{
    /// <summary>A process crash.</summary>
    public const string Crash = "crash";

    /// <summary>A non-fatal logged exception.</summary>
    public const string LoggedError = "logged-error";

    /// <summary>A failed API call.</summary>
    public const string ApiFailure = "api-failure";

    /// <summary>An offline condition.</summary>
    public const string Offline = "offline";

    /// <summary>A free-text user report.</summary>
    public const string UserReport = "user-report";

    /// <summary>Local refusal — a remembered refusal held locally.</summary>
    public const string LocalRefusalMemory = "local-refusal-memory";

    /// <summary>Local refusal — an existing lease held during an offline stretch.</summary>
    public const string LocalRefusalLease = "local-refusal-lease";

    /// <summary>Local refusal — inferred clock manipulation.</summary>
    public const string LocalRefusalTimeInference = "local-refusal-time-inference";

    /// <summary>Local refusal — a signature could not be validated.</summary>
    public const string LocalRefusalSigned = "local-refusal-signed";

    /// <summary>A bundle marker that could not be read was healed.</summary>
    public const string ManifestHealed = "manifest-healed";

    /// <summary>Local refusal — no signing key was available.</summary>
    public const string LocalRefusalSigning = "local-refusal-signing";

    /// <summary>A product key the server did not recognise; produced by
    /// <see cref="ProductKeyUnknownReport"/>.</summary>
    public const string StaleProductKey = "stale-product-key";

    /// <summary>Whether <paramref name="kind"/> is one of the local-refusal kinds.</summary>
    public static bool IsLocalRefusal(string? kind)
    {
        // StaleProductKey, ManifestHealed and the other non-refusal kinds return false;
        // LocalRefusalSigning is counted as a local refusal.
        var result = kind is SignalKinds.LocalRefusalMemory
            or SignalKinds.LocalRefusalLease
            or SignalKinds.LocalRefusalTimeInference
            or SignalKinds.LocalRefusalSigned
            or SignalKinds.LocalRefusalSigning;

        return result;
    }
}
