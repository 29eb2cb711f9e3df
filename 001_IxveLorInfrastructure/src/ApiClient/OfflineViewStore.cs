using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Serialization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The dealer portal's last-known view of the account, so the portal shows the account after the network is gone.
/// </summary>
/// <remarks>
/// A cached read is not a promise. The portal already retries its reads and surfaces a connection
/// error instead of an empty screen, so the feature means: once that retry has given up, show what
/// was last seen, labelled as such, rather than leaving nothing. Every screen that consumes this
/// store must state which it is displaying — never present a stored view as current.
/// </remarks>
public sealed class OfflineViewStore
{
    /// <summary>The devices seated on the account. The body the Devices screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string DevicesView = "devices";
    /// <summary>The licences on the account. The body the Licences screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string LicensesView = "licenses";
    /// <summary>Releases installed on the account's devices. The body the Installed screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string InstalledView = "installed";
    /// <summary>Whether the shared pool is active. The body the Pool screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string PoolSubscriptionView = "pool-subscription";
    /// <summary>The dealer profile. The body the Dealer profile fetches — what it renders, which is what offline mode serves.</summary>
    public const string ProfileView = "profile";
    /// <summary>Open support tickets. The body the Support screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string SupportTicketsView = "support-tickets-open";
    /// <summary>Team members. The body the Team screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string TeamView = "team";
    /// <summary>The update catalogue. The body the Downloads screen fetches — what it renders, which is what offline mode serves.</summary>
    public const string UpdatesView = "updates";
    /// <summary>Reviews the seat has authored, active and retracted. The body My Reviews fetches — what it renders, which is what offline mode serves.</summary>
    public const string MyReviewsView = "my-reviews";

    /// <summary>How deep the schema fingerprint walks into nested types.</summary>
    private const int MaxSchemaDepth = 3;

    /// <summary>
    /// Keyed by the closed type, so each T is described and hashed once per process; GetOrAdd may
    /// run the factory twice under contention, which is harmless because the result is
    /// deterministic.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> SchemaCache = new();

    // ProtectedData entropy is not key material — it is a fixed domain-separation constant:
    // the same user key with a different entropy fails to decrypt.
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("IxveLor.OfflineViewStore.v1");

    /// <summary>
    /// Owned by the caller and never null after construction; every failure path reports here
    /// instead of throwing.
    /// </summary>
    private readonly ILogger _logger;
    private readonly string? _directory;
    /// <summary>
    /// A null directory is the only disabled state: Save returns at once and Load reports Disabled
    /// without touching the disk.
    /// </summary>
    private bool IsDisabled => _directory == null;
    /// <summary>
    /// One lock per instance serialises the write of a view against its read, so Load never sees a
    /// half-written file from this store; two instances on one directory do not share it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Creates a store. With no signed-in account there is no per-account directory, so the store is disabled:
    /// nothing is written to a shared location and every read misses.
    /// </summary>
    public OfflineViewStore(ILogger logger, Guid? accountId = null, string? customDirectory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // An explicit directory wins over the account, and the legacy shared directory is left
        // alone on that path.
        if (customDirectory != null)
        {
            _directory = customDirectory;
        }
        else if (accountId != null)
        {
            _directory = Path.Combine(SharedPaths.GetAccountDataDir(accountId.Value.ToString()), "Views");
            // Runs on every account-scoped construction; after the first success the directory is
            // gone and this is just an existence check.
            RemoveLegacySharedDirectory();
        }
        else
        {
            _directory = null;
            // Returning here skips CreateDirectory, which would throw on a null path.
            return;
        }

        // Idempotent: an existing directory is kept, and an IO failure here does escape the
        // constructor.
        Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// Removes the legacy shared snapshot. It was never scoped to an account, so
    /// a seat that signed in to another account could be served a predecessor's screens after the
    /// network was gone. Removed, not migrated: it cannot be attributed to an account and replaying
    /// it into one would only re-create the leak. Best effort — missing or locked is fine.
    /// </summary>
    private void RemoveLegacySharedDirectory()
    {
        var legacyDirectory = Path.Combine(SharedPaths.Base, "Views");
        try
        {
            if (Directory.Exists(legacyDirectory))
            {
                // Recursive, because the directory holds one file per view; a non-recursive delete
                // would throw on a non-empty directory.
                Directory.Delete(legacyDirectory, recursive: true);
                _logger.Info("[OfflineView] Legacy shared views directory removed (LGC-579)");
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.Warning($"[OfflineView] Failed to remove legacy shared views: {ex.Message}");
        }
    }

    /// <summary>
    /// The store scoped to <see cref="CurrentUserContext.AccountId"/> — the per-account store the portal serves from. Disabled when no user is signed in.
    /// </summary>
    public static OfflineViewStore ForCurrentAccount(ILogger logger)
        => new(logger, CurrentUserContext.Current.AccountId);

    /// <summary>
    /// Whether a failed read should be answered with the stored view rather than with the error.
    /// </summary>
    /// <remarks>
    /// Transport only: a 401 is a sign-out, a 409 is a condition the portal must say, and serving a
    /// stored view there would put data on screen that the next read declares unlawful.
    /// </remarks>
    public static bool ShouldServeStored(bool isSuccess, string? errorCode) =>
        !isSuccess && TransportFailure.IsTransportOnlyCode(errorCode);

    /// <summary>
    /// Stores a view, replacing what is there: one slot per view, always the latest.
    /// </summary>
    /// <remarks>
    /// Failures never escape. Offline visibility is an enhancement; a read that succeeded must not
    /// be turned into a failure because the copy of it could not be written.
    /// </remarks>
    public void Save<T>(string view, T value)
    {
        // A null value is not stored, so an earlier copy survives rather than being replaced by
        // nothing.
        if (IsDisabled || string.IsNullOrWhiteSpace(view) || value == null)
        {
            return;
        }

        lock (_lock)
        {
            try
            {
                // The schema is computed from the static T, not the runtime type, so Load must ask
                // with the same T to match.
                var stored = new StoredView<T>
                {
                    SavedAt = DateTime.UtcNow,
                    Schema = SchemaOf(typeof(T)),
                    Value = value
                };

                // UTF-8 always — any other encoding would corrupt non-Latin content before Protect.
                var json = JsonSerializer.Serialize(stored, InfrastructureJsonOptions.Compact);
                // WriteAllBytes truncates and rewrites in place; a failure partway leaves a file
                // that Load then reports as Unreadable.
                File.WriteAllBytes(PathFor(view), Protect(Encoding.UTF8.GetBytes(json)));
            }
            catch (Exception ex)
            {
                // Only the message is logged, never the value, which is account data.
                _logger.Warning($"[OfflineView] Failed to store '{view}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The stored view, or <c>null</c> when there is none or none usable.
    /// </summary>
    /// <remarks>
    /// Unusable means unreadable, undecryptable, or saved against a different shape of <typeparamref name="T"/>.
    /// All of those surface as "not stored" rather than as an error: the portal then shows the connection error it
    /// would have shown anyway, which is the truth about having no view to offer.
    /// </remarks>
    public StoredView<T>? Load<T>(string view) => Load<T>(view, out _);

    /// <summary>
    /// The stored view, or <c>null</c>, together with why it was or was not served.
    /// </summary>
    public StoredView<T>? Load<T>(string view, out StoredViewOutcome outcome)
    {
        // A blank view name is treated as disabled, because it would map to a file named only
        // ".view".
        if (IsDisabled || string.IsNullOrWhiteSpace(view))
        {
            outcome = StoredViewOutcome.Disabled;
            return null;
        }

        lock (_lock)
        {
            var path = PathFor(view);
            if (!File.Exists(path))
            {
                outcome = StoredViewOutcome.Missing;
                return null;
            }

            try
            {
                var json = JsonSerializer.Deserialize<StoredView<T>>(
                    Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path))),
                    InfrastructureJsonOptions.Compact);
                // Deserialize returns null for a literal JSON "null" body, which counts as
                // unreadable rather than an empty view.
                if (json == null)
                {
                    outcome = StoredViewOutcome.Unreadable;
                    return null;
                }

                var expected = SchemaOf(typeof(T));
                // Ordinal, because the fingerprint is hex, and a copy written with no schema
                // (null) never matches.
                if (!string.Equals(json.Schema, expected, StringComparison.Ordinal))
                {
                    // Invalidate, do not translate: a copy saved against another shape of the type
                    // is discarded rather than read into the current one.
                    _logger.Warning($"[OfflineView] Stored {view}: schema {json.Schema ?? "<none>"} differs from {expected}; discarded.");
                    outcome = StoredViewOutcome.SchemaDiscarded;
                    return null;
                }

                // The value inside may still be null if the file said so; callers check Value, not
                // just the wrapper.
                outcome = StoredViewOutcome.Loaded;
                return json;
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                // A wrong user, a different entropy or a tampered file surfaces here as
                // CryptographicException; a file decrypted into the wrong JSON surfaces as
                // JsonException.
                _logger.Warning($"[OfflineView] Stored '{view}' unusable: {ex.Message}");
                outcome = StoredViewOutcome.Unreadable;
                return null;
            }
            catch (IOException ex)
            {
                // Covers a file deleted or locked between the Exists check and the read; any other
                // exception type escapes.
                _logger.Warning($"[OfflineView] Stored '{view}' unreadable: {ex.Message}");
                outcome = StoredViewOutcome.Unreadable;
                return null;
            }
        }
    }

    // ------------------------------------------------------------------
    // File IO — sealed copies of account data, one file per view,
    // encrypted with DPAPI under the current Windows user
    // (DataProtectionScope.CurrentUser) and the entropy above.
    // ------------------------------------------------------------------

    private string PathFor(string view) => Path.Combine(_directory!, $"{view}.view");

    /// <summary>
    /// Both directions must use the same entropy and scope, or every stored view becomes
    /// undecryptable.
    /// </summary>
    private static byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, DpapiEntropy, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, DpapiEntropy, DataProtectionScope.CurrentUser);

    // ------------------------------------------------------------------
    // Schema fingerprint
    // ------------------------------------------------------------------

    /// <summary>
    /// A content hash of <paramref name="type"/>'s shape: which properties and fields it exposes,
    /// their declared types, all the way down to a bounded depth.
    /// </summary>
    /// <remarks>
    /// Two builds of one type can write structurally different copies of it; this fingerprint is
    /// what tells them apart, so a copy of another shape is discarded on load.
    /// </remarks>
    internal static string SchemaOf(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // The seen set is fresh per type, so cycle cutting never leaks between fingerprints.
        return SchemaCache.GetOrAdd(type, static t =>
        {
            var description = Describe(t, depth: 0, seen: new HashSet<Type>());
            // 16 hex characters are the first 8 bytes of the SHA-256, enough to tell two shapes
            // apart while keeping the stored schema short.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(description)))[..16];
        });
    }

    private static string Describe(Type t, int depth, HashSet<Type> seen)
    {
        var underlying = Nullable.GetUnderlyingType(t);
        if (underlying != null)
        {
            // The nullable wrapper is marked with "?", so int and int? fingerprint differently,
            // e.g. "?Int32" against "Int32".
            return $"?{Describe(underlying, depth, seen)}";
        }

        // Scalars are the leaves: their names are part of the shape; their own properties are not,
        // and must not be walked.
        if (t.IsPrimitive || t.IsEnum || t == typeof(string)
            || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(DateTimeOffset)
            || t == typeof(Guid) || t == typeof(TimeSpan))
        {
            return t.Name;
        }

        if (t.IsArray)
        {
            // Arrays do not use up depth, so a jagged array like int[][] reads "[][]Int32".
            return $"[]{Describe(t.GetElementType()!, depth, seen)}";
        }

        // Generic collections are described only by their type arguments, so List<X> and
        // HashSet<X> fingerprint alike, and Dictionary<K,V> reads "[]K+V".
        if (t.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(t))
        {
            var args = t.GetGenericArguments();
            var items = new List<string>();
            foreach (var arg in args)
            {
                items.Add(Describe(arg, depth, seen));
            }

            return $"[]{string.Join("+", items)}";
        }

        // Recursion is cut rather than followed: a self-referential type would otherwise not terminate.
        if (depth >= MaxSchemaDepth || !seen.Add(t))
        {
            // A type already on the current path is named, not expanded, so a Node with a Node
            // child stops after one level.
            return t.Name;
        }

        var members = new List<string>();
        foreach (var property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers take arguments and have no single value to describe, so they are skipped.
            if (property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            members.Add($"{property.Name}:{Describe(property.PropertyType, depth + 1, seen)}");
        }

        foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            members.Add($"{field.Name}:{Describe(field.FieldType, depth + 1, seen)}");
        }

        // GetProperties promises no order, and an order that varies by runtime would discard every
        // stored view on the next upgrade. Ordinal, because the ambient culture is not something
        // this code gets to depend on.
        members.Sort(StringComparer.Ordinal);
        // Removed on the way out, so a type used by two sibling members is expanded under both,
        // not just under the first.
        seen.Remove(t);
        return $"{t.Name}{{{string.Join(",", members)}}}";
    }
}

/// <summary>
/// What was last seen: the portal's view of the account, when it was seen, and the shape it was seen in.
/// </summary>
/// <remarks>
/// The portal's own models. The schema is what makes that safe rather than merely convenient — a
/// future shape is simply not <typeparamref name="T"/>, gets invalidated, and the portal falls back
/// to the error it would have shown without this feature.
/// </remarks>
public sealed class StoredView<T>
{
    /// <summary>When the view was saved, UTC. Drives the "as of" indication; the copy carries no other timestamp.</summary>
    public DateTime SavedAt { get; set; }
    /// <summary><see cref="OfflineViewStore.SchemaOf"/> for <typeparamref name="T"/> at save time.</summary>
    public string? Schema { get; set; }
    /// <summary>The portal's view object.</summary>
    public T? Value { get; set; }
}
