using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Serialization;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Owns the cross-product <c>UserPanel\installed.json</c> under the shared local root.
/// First call with no JSON on disk runs a one-shot migration scanning the bundle roots.
/// Migration is a ONE-TIME event per machine: once <c>installed.json</c> exists (even as empty state), the service never re-scans bundles on disk.
/// Thread-safe via SemaphoreSlim.
/// </summary>
public sealed class InstalledProductsStateService : IDisposable
{
    /// <summary>
    /// Shared by all products on the machine, so every instance pointing here reads and writes the
    /// same file.
    /// </summary>
    public static string DefaultStatePath { get; } = Path.Combine(
        SharedPaths.LocalRoot, "UserPanel", "installed.json");

    private readonly string _statePath;
    private readonly string? _explicitBundlesBasePath;
    private readonly ILogger? _logger;
    /// <summary>
    /// 0 until migration is known done, then 1; read with Volatile and set with Interlocked because
    /// it is checked outside both locks.
    /// </summary>
    private int _migrationCompleted;

    // Protects all reads and writes — including Upsert/Remove/Save.
    // A single lock guarantees consistency: no write can interleave with another read-modify-write sequence.
    private readonly SemaphoreSlim _lock = new(1, 1);

    // Separate migration gate: first-run only, serializes concurrent LoadAsync calls until the one-shot completes.
    private readonly SemaphoreSlim _migrationLock = new(1, 1);

    public InstalledProductsStateService(string? overridePath = null, ILogger? logger = null, string? overrideBundlesBasePath = null)
    {
        _statePath = overridePath ?? DefaultStatePath;
        _explicitBundlesBasePath = overrideBundlesBasePath;
        _logger = logger;
    }

    /// <summary>
    /// Loads the state.
    /// Migration is a ONE-TIME event: if installed.json does not exist, the service scans bundles on disk
    /// and synthesizes a state from manifest.json / PackageContents.xml for backward compatibility with
    /// installations done before installed.json existed.
    /// Once installed.json exists the service NEVER re-scans the disk: product uninstall removes the entry, and zero entries stay zero.
    /// </summary>
    public async Task<InstalledProductsState> LoadAsync(CancellationToken ct = default)
    {
        // Fast path skips the migration gate once the flag is set, so steady-state loads take only
        // the main lock.
        if (Volatile.Read(ref _migrationCompleted) == 0)
        {
            await EnsureMigratedAsync(ct).ConfigureAwait(false);
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await LoadInternalAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Lock order is always _migrationLock then _lock; taking them the other way round elsewhere
    /// could deadlock.
    /// </summary>
    private async Task EnsureMigratedAsync(CancellationToken ct)
    {
        // An existing file, even empty or corrupt, counts as migrated, so bundles are never
        // rescanned after the first write.
        if (File.Exists(_statePath))
        {
            Interlocked.Exchange(ref _migrationCompleted, 1);
            return;
        }

        // First run: no installed.json on disk → migrate ONCE.
        // The one-shot path scans disk, writes installed.json atomically under _lock, then flips _migrationCompleted.
        await _migrationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate because another caller may have migrated while this one
            // waited.
            if (Volatile.Read(ref _migrationCompleted) == 1 || File.Exists(_statePath))
            {
                Interlocked.Exchange(ref _migrationCompleted, 1);
                return;
            }

            // The scan runs outside _lock so slow disk enumeration does not block other readers
            // and writers; it also writes the file itself.
            var migrated = await MigrateFromManifestFilesAsync(ct).ConfigureAwait(false);

            // Persist under the main lock so concurrent Upsert/Load sees the same state.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Rechecked under _lock so a save that landed during the scan is not overwritten.
                if (!File.Exists(_statePath))
                {
                    await SaveInternalAsync(migrated, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _lock.Release();
            }

            Interlocked.Exchange(ref _migrationCompleted, 1);
        }
        finally
        {
            _migrationLock.Release();
        }
    }

    public async Task SaveAsync(InstalledProductsState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await SaveInternalAsync(state, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Assigns <see cref="InstalledProductRecord.ProductId"/> for legacy rows that only carried a slug (ProductId == Guid.Empty),
    /// using <paramref name="productIdBySlug"/>. Returns the number of rows updated.
    /// </summary>
    public async Task<int> RelinkUnlinkedAsync(
        IReadOnlyDictionary<string, Guid> productIdBySlug,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(productIdBySlug);
        // An empty map cannot relink anything, so this returns before touching the migration gate
        // or the file.
        if (productIdBySlug.Count == 0)
        {
            return 0;
        }

        if (Volatile.Read(ref _migrationCompleted) == 0)
        {
            await EnsureMigratedAsync(ct).ConfigureAwait(false);
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await LoadInternalAsync(ct).ConfigureAwait(false);
            var relinked = 0;
            var newItems = new List<InstalledProductRecord>(current.Items.Count);
            foreach (var item in current.Items)
            {
                // Only unlinked rows are touched; a resolved Guid.Empty is ignored, so a row never
                // gets linked to the empty id.
                if (item.ProductId == Guid.Empty
                    && !string.IsNullOrWhiteSpace(item.Slug)
                    && productIdBySlug.TryGetValue(item.Slug, out var resolved)
                    && resolved != Guid.Empty)
                {
                    newItems.Add(new InstalledProductRecord
                    {
                        Slug = item.Slug,
                        ProductId = resolved,
                        Version = item.Version,
                        InstalledAt = item.InstalledAt,
                        InstallPath = item.InstallPath,
                    });
                    relinked++;
                }
                else
                {
                    newItems.Add(item);
                }
            }

            // No rewrite when nothing changed, keeping the file untouched on repeated syncs.
            if (relinked == 0)
            {
                return 0;
            }

            await SaveInternalAsync(new InstalledProductsState
            {
                SchemaVersion = current.SchemaVersion,
                Items = newItems,
            }, ct).ConfigureAwait(false);
            return relinked;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Backfills missing <see cref="InstalledProductRecord.ProductId"/> values from the server's
    /// installed-product list (slug→productId). Returns the number of rows updated.
    /// </summary>
    public Task<int> RelinkFromServerInstallationsAsync(
        IEnumerable<InstalledProductDto> installations,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installations);
        // Slugs match ignoring case; if the server lists one slug twice, the later row's id wins.
        var productIdBySlug = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in installations)
        {
            if (row is not null && !string.IsNullOrWhiteSpace(row.ProductSlug) && row.ProductId != Guid.Empty)
            {
                productIdBySlug[row.ProductSlug] = row.ProductId;
            }
        }
        return RelinkUnlinkedAsync(productIdBySlug, ct);
    }

    /// <summary>
    /// Inserts or replaces an entry keyed by slug — atomic under _lock.
    /// </summary>
    public async Task UpsertAsync(InstalledProductRecord record, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (Volatile.Read(ref _migrationCompleted) == 0)
        {
            await EnsureMigratedAsync(ct).ConfigureAwait(false);
        }
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await LoadInternalAsync(ct).ConfigureAwait(false);
            var items = new List<InstalledProductRecord>(current.Items);
            // Slug is the key, compared ignoring case, so at most one row per slug is kept by this
            // path.
            var idx = items.FindIndex(r => string.Equals(r.Slug, record.Slug, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) items[idx] = record;
            else items.Add(record);

            var updated = new InstalledProductsState { SchemaVersion = current.SchemaVersion, Items = items };
            await SaveInternalAsync(updated, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Updates the stored folder for one slug (post-install relocation). Never called from <see cref="LoadAsync"/>.
    /// </summary>
    /// <returns><c>true</c> if a row with the same slug, product id, and folder was replaced.</returns>
    public async Task<bool> UpdateInstallPathAsync(
        InstalledProductRecord original,
        string newInstallPath,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(newInstallPath);

        if (Volatile.Read(ref _migrationCompleted) == 0)
        {
            await EnsureMigratedAsync(ct).ConfigureAwait(false);
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await LoadInternalAsync(ct).ConfigureAwait(false);
            var items = new List<InstalledProductRecord>(current.Items);
            // All three fields must match the caller's copy, so a row changed by another writer
            // since it was read is left alone and false is returned.
            var idx = items.FindIndex(r =>
                string.Equals(r.Slug, original.Slug, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.InstallPath, original.InstallPath, StringComparison.OrdinalIgnoreCase)
                && r.ProductId == original.ProductId);
            if (idx < 0)
            {
                return false;
            }

            items[idx] = new InstalledProductRecord
            {
                Slug = items[idx].Slug,
                ProductId = items[idx].ProductId,
                Version = items[idx].Version,
                InstalledAt = items[idx].InstalledAt,
                InstallPath = newInstallPath,
            };
            var updated = new InstalledProductsState { SchemaVersion = current.SchemaVersion, Items = items };
            await SaveInternalAsync(updated, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Best-effort, file read only, no IPC — safe off the UI thread when a worker must locate an on-disk bundle before prompting the UI.
    /// Does not consult <see cref="AutodeskBundlePaths"/>.
    /// </summary>
    public string? FindInstallPathSnapshot(string slug)
    {
        // Reads without _lock, so it may see the state before a concurrent save; it never migrates
        // and returns null when the file is absent.
        if (string.IsNullOrWhiteSpace(slug) || !File.Exists(_statePath)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<InstalledProductsState>(
                File.ReadAllText(_statePath), InfrastructureJsonOptions.Indented);
            return state?.Items.FirstOrDefault(r => string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase))
                ?.InstallPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.Warning($"[InstalledProductsStateService] installed.json snapshot not read: {ex.Message}", null);
            return null;
        }
    }

    /// <summary>Remove the entry matching the slug (used by uninstall flow).</summary>
    public async Task RemoveAsync(string slug, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            throw new ArgumentException("Slug cannot be empty.", nameof(slug));
        }

        if (Volatile.Read(ref _migrationCompleted) == 0)
        {
            await EnsureMigratedAsync(ct).ConfigureAwait(false);
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await LoadInternalAsync(ct).ConfigureAwait(false);
            // Removing a slug that is not present still rewrites the file with the same items.
            var items = current.Items.Where(r => !string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase)).ToList();
            var updated = new InstalledProductsState { SchemaVersion = current.SchemaVersion, Items = items };
            await SaveInternalAsync(updated, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    // ── Internal helpers (require _lock to already be held) ───────────────

    private async Task<InstalledProductsState> LoadInternalAsync(CancellationToken ct)
    {
        if (File.Exists(_statePath))
        {
            var json = await File.ReadAllTextAsync(_statePath, ct).ConfigureAwait(false);
            // An empty file yields an empty state with IsKnown false, unlike a parsed file.
            if (string.IsNullOrWhiteSpace(json))
            {
                // File exists but is empty/corrupted — return empty state without triggering a disk rescan.
                // The one-shot migration already ran (file exists); a corrupt file must NOT resurrect products from manifest.json bundles.
                _logger?.Warning($"[InstalledProductsStateService] installed.json exists but is empty or corrupted; returning empty state without migration. Path: {_statePath}");
                return new InstalledProductsState();
            }
            try
            {
                var state = JsonSerializer.Deserialize<InstalledProductsState>(json, InfrastructureJsonOptions.Indented);
                if (state is not null)
                {
                    state.IsKnown = true;
                    return state;
                }
                _logger?.Warning($"[InstalledProductsStateService] installed.json deserialized to null; returning empty state. Path: {_statePath}");
                return new InstalledProductsState();
            }
            catch (JsonException ex)
            {
                // Corrupted JSON — return empty state without migrating (installed.json exists, so one-shot has run).
                _logger?.Warning($"[InstalledProductsStateService] Failed to deserialize installed.json; returning empty state. Path: {_statePath}", ex);
                return new InstalledProductsState();
            }
        }

        // No state file yet: build it from the bundles on disk.
        return await MigrateFromManifestFilesAsync(ct).ConfigureAwait(false);
    }

    private async Task SaveInternalAsync(InstalledProductsState state, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(_statePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Writing to a temp file and then moving it over the target means readers never see a
        // half-written installed.json.
        var tempPath = _statePath + ".tmp";
        var json = JsonSerializer.Serialize(state, InfrastructureJsonOptions.Indented);
        await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
        File.Move(tempPath, _statePath, overwrite: true);
    }

    private async Task<InstalledProductsState> MigrateFromManifestFilesAsync(CancellationToken ct)
    {
        var records = new List<InstalledProductRecord>();
        IReadOnlyList<string> roots = _explicitBundlesBasePath is not null
            ? new[] { _explicitBundlesBasePath }
            : AutodeskBundlePaths.AllScanRoots;
        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // Only top-level folders ending in .bundle are scanned; cancellation is checked per
            // bundle.
            foreach (var bundleDir in Directory.EnumerateDirectories(root, "*.bundle"))
            {
                ct.ThrowIfCancellationRequested();
                var snapshot = await BuildRecordFromBundleAsync(bundleDir, ct).ConfigureAwait(false);
                if (snapshot is not null)
                {
                    records.Add(snapshot);
                }
            }
        }

        var state = new InstalledProductsState { Items = records, IsKnown = true };
        await SaveInternalAsync(state, ct).ConfigureAwait(false);
        _logger?.Info($"[InstalledProductsStateService] Migrated {records.Count} records from manifest.json files to installed.json");
        return state;
    }

    private async Task<InstalledProductRecord?> BuildRecordFromBundleAsync(string bundleDir, CancellationToken ct)
    {
        // Folder name format: {Slug}.bundle — slug comes from the folder.
        var folderName = Path.GetFileName(bundleDir);
        // For example "Foo.bundle" gives the slug "Foo"; the suffix is matched ignoring case.
        var slug = folderName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)
            ? folderName[..^".bundle".Length]
            : folderName;

        var productId = Guid.Empty;
        var version = string.Empty;
        // Creation time stands in for install time because legacy bundles record none.
        var installedAt = Directory.GetCreationTimeUtc(bundleDir);

        var manifestPath = Path.Combine(bundleDir, "manifest.json");
        if (File.Exists(manifestPath))
        {
            try
            {
                var manifestJson = await File.ReadAllTextAsync(manifestPath, ct).ConfigureAwait(false);
                var manifest = JsonSerializer.Deserialize<LegacyPluginManifest>(manifestJson, InfrastructureJsonOptions.ManifestReading);
                if (manifest is not null)
                {
                    if (manifest.ProductId != Guid.Empty)
                    {
                        productId = manifest.ProductId;
                    }

                    if (!string.IsNullOrWhiteSpace(manifest.Version))
                    {
                        version = manifest.Version;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Warning($"[InstalledProductsStateService] Failed to read manifest.json in bundle '{bundleDir}'; falling back to folder-name slug with empty ProductId.", ex);
            }
        }

        // No version from manifest.json: take it from PackageContents.xml.
        var packageContentsPath = Path.Combine(bundleDir, "PackageContents.xml");
        // PackageContents.xml is read only when manifest.json gave no version, so the manifest
        // version takes precedence.
        if (File.Exists(packageContentsPath) && string.IsNullOrEmpty(version))
        {
            var (_, xmlVersion) = TryReadNameVersionFromPackageContentsInternal(packageContentsPath);
            if (!string.IsNullOrEmpty(xmlVersion))
            {
                version = xmlVersion;
            }
        }

        return new InstalledProductRecord
        {
            Slug = slug,
            ProductId = productId,
            Version = version,
            InstalledAt = installedAt,
            InstallPath = bundleDir,
        };
    }

    public static (string? Name, string? Version) TryReadNameVersionFromPackageContents(string packageContentsPath)
    {
        try
        {
            var doc  = System.Xml.Linq.XDocument.Load(packageContentsPath);
            var root = doc.Root;
            // Accepts ApplicationPackage either as the root element or as a direct child of the
            // root.
            var app  = root?.Name.LocalName == "ApplicationPackage" ? root : root?.Element("ApplicationPackage");
            var name = app?.Attribute("Name")?.Value;
            var ver  = app?.Attribute("AppVersion")?.Value;
            return (name, ver);
        }
        catch
        {
            return (null, null);
        }
    }

    // Same read as TryReadNameVersionFromPackageContents, but logs parse failures.
    private (string? Name, string? Version) TryReadNameVersionFromPackageContentsInternal(string packageContentsPath)
    {
        try
        {
            var doc  = System.Xml.Linq.XDocument.Load(packageContentsPath);
            var root = doc.Root;
            var app  = root?.Name.LocalName == "ApplicationPackage" ? root : root?.Element("ApplicationPackage");
            var name = app?.Attribute("Name")?.Value;
            var ver  = app?.Attribute("AppVersion")?.Value;
            return (name, ver);
        }
        catch (Exception ex)
        {
            // Log the parse failure and continue with version absent.
            _logger?.Warning($"[InstalledProductsStateService] Failed to read PackageContents.xml at '{packageContentsPath}'; version will be empty for this bundle.", ex);
            return (null, null);
        }
    }

    // ── Migration-only DTO for legacy manifest.json files on disk ───────────
    // Private to this service; only used during the one-shot migration and never persisted back to manifest.json.
    private sealed class LegacyPluginManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("productId")]
        public Guid ProductId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string? Version { get; set; }
    }

    public void Dispose()
    {
        _lock.Dispose();
        _migrationLock.Dispose();
    }
}
