/*
 * Records per-day, per-version command counts for one product key and saves them through
 * TelemetryFiles once telemetry consent is granted. Both public methods pass their input to
 * Record, which filters it and then, under one lock, resolves consent, finds or builds the cache
 * entry for the day and version, works out the counts to write and saves one record file. Until
 * consent is granted, counts only build up in memory. A change of consent status replaces the
 * cache entry, carrying earlier counts forward and merging files kept without consent into the new
 * folder.
 */
using App.Strings;
using IxveLor.SDK.Legal;
using Licensing;

namespace IxveLor.SDK.Telemetry;

/// <summary>
/// The anonymous usage reporter returned by <see cref="IxveLorUsage.For"/>, one per product key.
///
/// <para>
/// Counts are kept in memory until telemetry consent is granted; after that every call
/// writes one record file per (consent status, product key, day, version, source instance).
/// </para>
/// </summary>
public sealed class UsageReporter
{
    /// <summary>
    /// Empty when IxveLorUsage.For was given a blank key; used for the consent lookup and in every
    /// record path.
    /// </summary>
    private readonly string productKey;

    /// <summary><c>true</c> once the record directory has been created since the last cache entry was replaced.</summary>
    private bool directoryEnsured;

    /// <summary>Per-<see cref="UsageReporter"/> source-instance id; part of every file name this reporter writes.</summary>
    private readonly string sourceInstance = Guid.NewGuid().ToString(StringCache.GetString10());

    /// <summary>Cached counts, keyed by local day and product version.</summary>
    private readonly Dictionary<string, UsageState> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards cache and directoryEnsured; Record holds it across consent resolution and the file
    /// write, so calls on one reporter run one at a time.
    /// </summary>
    private readonly object cacheGate = new();

    internal UsageReporter(string productKey)
    {
        this.productKey = productKey;
    }

    internal string SessionId => this.sourceInstance;

    /// <summary>
    /// Record <paramref name="commandCounts"/> as the caller's current totals for
    /// <c>(localDay, productVersion)</c>.
    /// </summary>
    public UsageSubmitResult SubmitTotals(
        DateTime localDay,
        string productVersion,
        IEnumerable<KeyValuePair<string, long>>? commandCounts)
    {
        try
        {
            return this.Record(
                localDay,
                productVersion,
                commandCounts,
                adding: false);
        }
        catch (Exception ex)
        {
            // Never let a stats path bring a host app down.
            IxveLorLicense.WriteDiagnostic(
                "[IxveLor] SubmitTotals threw " + ex.GetType().Name + ": " + ex.Message);
            // Dropped is reported as 0 because the exception may come before or after filtering.
            return new UsageSubmitResult(UsageSubmitOutcome.Failed, 0);
        }
    }

    /// <summary>
    /// Add <paramref name="commandCounts"/> to the stored totals for <c>(localDay,
    /// productVersion)</c>.
    /// </summary>
    public UsageSubmitResult AddCounts(
        DateTime localDay,
        string productVersion,
        IEnumerable<KeyValuePair<string, long>>? commandCounts)
    {
        try
        {
            return this.Record(
                localDay,
                productVersion,
                commandCounts,
                adding: true);
        }
        catch (Exception ex)
        {
            IxveLorLicense.WriteDiagnostic(
                "[IxveLor] AddCounts threw " + ex.GetType().Name + ": " + ex.Message);
            return new UsageSubmitResult(UsageSubmitOutcome.Failed, 0);
        }
    }

    /// <summary>
    /// Shared body of SubmitTotals (adding false: incoming values replace cached ones) and
    /// AddCounts (adding true: they accumulate). Returns NotConsented without writing when consent
    /// is not Granted, Invalid when filtering rejected the version or day or left no counts,
    /// otherwise Stored or Failed according to the write; dropped is the number of pairs
    /// FilterCounts rejected.
    /// </summary>
    private UsageSubmitResult Record(
        DateTime localDay,
        string productVersion,
        IEnumerable<KeyValuePair<string, long>>? commandCounts,
        bool adding)
    {
        // Normalize outside the lock: pure CPU work.
        Dictionary<string, long>? cleaned = TelemetryFiles.FilterCounts(
            localDay,
            productVersion,
            commandCounts,
            out int dropped);
        lock (this.cacheGate)
        {
            // Read on every call, so a new installation id switches the cache entry and folder
            // used from then on.
            Guid? optInEpoch = InstallationIdProvider.GetInstallationId();
            if (ConsentFacade.ResolveConsent(this.productKey, optInEpoch) != TelemetryConsent.Granted)
            {
                // Without consent the counts are kept in memory only.
                UsageState ambientCache = this.LoadCache(
                    localDay,
                    productVersion,
                    ConsentStatusFor(optInEpoch),
                    loadFile: false);

                if (cleaned != null)
                {
                    foreach (KeyValuePair<string, long> pair in cleaned)
                    {
                        // With adding, a cached 4 and an incoming 3 give 7; with totals the 3
                        // replaces the 4.
                        ambientCache.reportedUsage[pair.Key] = adding && ambientCache.reportedUsage.TryGetValue(pair.Key, out long ambient)
                            ? ambient + pair.Value
                            : pair.Value;
                    }
                }

                return new UsageSubmitResult(UsageSubmitOutcome.NotConsented, dropped);
            }

            if (cleaned == null || cleaned.Count == 0)
            {
                return new UsageSubmitResult(UsageSubmitOutcome.Invalid, dropped);
            }

            string consentStatus = ConsentStatusFor(optInEpoch);
            // loadFile true makes the entry's pendingUsage hold the counts on disk, after any
            // pre-consent files were merged in.
            UsageState cacheEntry = this.LoadCache(localDay, productVersion, consentStatus, loadFile: true);

            Dictionary<string, long> delta;
            // AddCounts re-reads the file on every call: file {OPEN: 5} plus {OPEN: 2, SAVE: 1}
            // writes {OPEN: 7, SAVE: 1}.
            if (adding)
            {
                // Add this caller's increment to the stored counts.
                Dictionary<string, long> merged = TelemetryFiles.ReadStoredCounts(
                    this.productKey, localDay, productVersion, this.sourceInstance, consentStatus)
                    ?? new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, long> pair in cleaned)
                {
                    merged[pair.Key] = merged.TryGetValue(pair.Key, out long priorShared)
                        ? priorShared + pair.Value
                        : pair.Value;
                }

                delta = merged;
            }
            else
            {
                // Totals: add only the growth over the carried-over counts to the stored counts.
                delta = new Dictionary<string, long>(cacheEntry.pendingUsage, StringComparer.Ordinal);
                // The record becomes the counts read when the entry was loaded plus each key's
                // growth over the counts carried from the previous entry; a key with no carried
                // value adds its full value. Example: pendingUsage {OPEN: 10}, usageCounts {OPEN:
                // 4}, submitted {OPEN: 6} writes 10 + 2 = 12, the same totals again write 12
                // again, and a value below 4 adds nothing.
                foreach (KeyValuePair<string, long> pair in cleaned)
                {
                    long prior = 0;
                    long increment;
                    if (cacheEntry.usageCounts.TryGetValue(pair.Key, out long originalPrior))
                    {
                        increment = pair.Value > originalPrior ? pair.Value - originalPrior : 0L;
                    }
                    else
                    {
                        increment = pair.Value;
                    }

                    if (increment > 0)
                    {
                        delta[pair.Key] = (delta.TryGetValue(pair.Key, out prior) ? prior : 0) + increment;
                    }
                }
            }

            // The cache is updated before the save, so it holds these counts even when the write
            // fails.
            ApplyToCache(cacheEntry, cleaned, adding);

            // The directory is created on the first save after a new cache entry, because a new
            // entry can point at another consent folder.
            if (TelemetryFiles.SaveRecord(
                this.productKey,
                localDay,
                productVersion,
                this.sourceInstance,
                consentStatus,
                delta,
                !this.directoryEnsured))
            {
                this.directoryEnsured = true;
                return new UsageSubmitResult(UsageSubmitOutcome.Stored, dropped);
            }

            return new UsageSubmitResult(UsageSubmitOutcome.Failed, dropped);
        }
    }

    private static void ApplyToCache(
        UsageState cacheEntry,
        Dictionary<string, long> cleaned,
        bool adding)
    {
        foreach (KeyValuePair<string, long> pair in cleaned)
        {
            cacheEntry.reportedUsage[pair.Key] = adding && cacheEntry.reportedUsage.TryGetValue(pair.Key, out long prior)
                ? prior + pair.Value
                : pair.Value;
        }
    }

    /// <summary>
    /// No installation id maps to ConsentNone; otherwise a fixed prefix is joined to the formatted
    /// id, giving each id its own folder.
    /// </summary>
    private static string ConsentStatusFor(Guid? optInEpoch) =>
        optInEpoch == null
            ? ConsentNone
            : StringCache.GetString14() + optInEpoch.Value.ToString(StringCache.GetString10());

    /// <summary>
    /// The cache key joins the invariant day and the version with '|'. An entry is reused only
    /// while its identifier equals the current consent status; otherwise a new entry replaces it.
    /// </summary>
    private UsageState LoadCache(DateTime localDay, string productVersion, string consentStatus, bool loadFile)
    {
        string day = localDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + productVersion;
        if (this.cache.TryGetValue(day, out UsageState? existing) && existing.identifier == consentStatus)
        {
            // An entry first built by a not-consented call was never loaded from disk; isPending
            // marks that its file still needs reading.
            if (loadFile && existing.isPending)
            {
                this.MergeFile(existing, localDay, productVersion);
            }

            return existing;
        }

        UsageState? priorCache = existing;
        UsageState entry = new();
        entry.identifier = consentStatus;
        entry.isPending = true;
        // A new entry may use a different folder, so the next save must create its directory
        // again.
        this.directoryEnsured = false;
        if (priorCache != null)
        {
            // Counts reported under the old status become usageCounts, the baseline SubmitTotals
            // measures growth against.
            entry.usageCounts = new Dictionary<string, long>(priorCache.reportedUsage, StringComparer.Ordinal);
            // isEnabled asks MergeFile to pull in pre-consent files: set when moving from
            // ConsentNone to a real status, and kept through later status changes until a merge
            // has run.
            entry.isEnabled = consentStatus != ConsentNone &&
                (priorCache.identifier == ConsentNone || priorCache.isEnabled);
        }

        if (loadFile)
        {
            this.MergeFile(entry, localDay, productVersion);
        }

        this.cache[day] = entry;
        return entry;
    }

    /// <summary>Load the stored counts for this entry, first merging files kept before consent was granted.</summary>
    private void MergeFile(UsageState entry, DateTime localDay, string productVersion)
    {
        // The merge runs at most once per entry and before the read, so the read includes counts
        // kept without consent.
        if (entry.isEnabled)
        {
            TelemetryFiles.MergePendingFiles(this.productKey, this.sourceInstance, entry.identifier);
            entry.isEnabled = false;
        }

        entry.pendingUsage = TelemetryFiles.ReadStoredCounts(
            this.productKey,
            localDay,
            productVersion,
            this.sourceInstance,
            entry.identifier)
            ?? new Dictionary<string, long>(StringComparer.Ordinal);
        entry.isPending = false;
    }

    private const string ConsentNone = TelemetryFiles.ConsentNone;
}
