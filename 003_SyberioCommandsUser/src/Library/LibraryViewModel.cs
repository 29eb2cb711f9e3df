/*
 * Builds the Library page's picture by registering the machine, syncing with disk, loading
 * installed products, updates and licenses, and merging them into one row per product. ForWindow
 * wires the real clients into a LibraryModelSeams object made of delegates, and LoadAsync and the
 * private safe loaders reach data only through those delegates. LoadAsync must register first,
 * because the registration result decides whether disk sync runs, is passed into list loading, and
 * supplies the machine id for license cards. Rows and Filter are static and work only on view
 * models, so they can be called again on loaded rows without reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Detection;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using Syberio.Commands.User.Pages;
using IxveLor.Infrastructure.Diagnostics;

namespace Syberio.Commands.User.Library;

/// <summary>
/// ViewModel for the Library page. Uses installations + updates + licenses.
/// </summary>
public sealed class LibraryViewModel
{
    /// <summary>
    /// Every data source, the logger and all lookups come through this object, so a caller can
    /// replace any one of them without touching the loading logic.
    /// </summary>
    private readonly LibraryModelSeams _model;

    public LibraryViewModel(LibraryModelSeams seams)
    {
        // A null seams object fails here at construction instead of on the first load.
        _model = seams ?? throw new ArgumentNullException(nameof(seams));
    }

    public static LibraryViewModel ForWindow(
        InstallationApiClient installClient,
        LicenseApiClient licenseClient,
        InstallationDetector detector,
        PluginInstaller? installer = null)
    {
        // One logger serves both the stores and the view model's own log lines, so all output
        // shares one category name.
        var logger = LoggerFactory.Default.CreateLogger(nameof(LibraryViewModel));
        // Built once and shared by CompatibilityWarningFor and DiskDetailsFor, so both read disk
        // details for a row from the same delegate.
        var diskDetails = InstalledCompatibility.DetailsForWindow(installer);
        // The catalog service may be missing, in which case every product reports no
        // unavailable-card code.
        var catalog = AppBootstrapper.TryGetService<CatalogApiClient>();
        return new LibraryViewModel(new LibraryModelSeams
        {
            RegisterAsync = ct => MachineRegistrar.RegisterAsync(installClient, ct),
            SyncWithDiskAsync = r => new LibraryDiskSync(detector, installClient).SyncAsync(r),
            LogMachineRowsAsync = mid => new LibraryDiskSync(detector, installClient).LogMachineRowsAsync(mid),
            LoadListsAsync = (r, ct) =>
            {
                // Without an installation client both lists come back Empty with the not-attempted
                // message instead of throwing, and the token is ignored.
                if (installClient != null)
                {
                    var data = new LibraryOfflineData(installClient,
                        LibraryStores.ForCurrentAccount(logger));
                    return data.LoadAsync(r, ct);
                }
                return Task.FromResult(new LibraryOfflineResult(
                    new LibrarySourceResult<List<InstalledProductDto>>(
                        LibrarySourceState.Empty, null, null, r,
                        InstallationDetector.NotAttemptedMessage),
                    new LibrarySourceResult<List<ProductUpdateDto>>(
                        LibrarySourceState.Empty, null, null, r,
                        InstallationDetector.NotAttemptedMessage)));
            },
            LoadLicensesAsync = ct =>
            {
                // Without a license client the result is Empty with the not-attempted message, the
                // same shape used for missing lists.
                if (licenseClient != null)
                {
                    var offlineData = new LibraryLicensesData(
                        licenseClient.GetUserLicensesAsync,
                        LibraryStores.ForCurrentAccount(logger));
                    return offlineData.LoadAsync(ct);
                }
                return Task.FromResult(new LibraryLicensesResult(
                    LibrarySourceState.Empty, null, null,
                    InstallationDetector.NotAttemptedMessage, null));
            },
            OfflineLineFor = id => LicenseList.OfflineLineFor(
                AppBootstrapper.TryGetService<AccountScopedLicenseCache>(), id),
            ReadOffline = () => DevicesPicture.OfflineOnThisComputer(DateTime.UtcNow),
            CompatibilityWarningFor = row => diskDetails(row)?.Warning,
            DiskDetailsFor = diskDetails,
            UnavailableCardCodeFor = catalog is null
                ? _ => null
                : id =>
                {
                    // The peeked reason is nullable, so only a present reason yields a code;
                    // absence means the product is treated as available in the catalog.
                    var reason = catalog.PeekUnavailableCard(id);
                    return reason is null ? null : reason.Value.Code;
                },
            Logger = logger,
        });
    }

    public async Task<LibraryPicture> LoadAsync(CancellationToken ct = default)
    {
        // Registration comes first because its outcome gates disk sync, feeds list loading and
        // supplies the machine id for cards.
        var registration = await _model.RegisterAsync(ct);
        if (registration.IsRegistered)
            await _model.SyncWithDiskAsync(registration);
        else
            registration.LogNotRegistered(_model.Logger,
                $"Ixvelor.UserPanel: status={registration.Outcome} {registration.Detail}");

        // Lists are loaded even when registration failed; the registration is passed along so each
        // source result carries it.
        var offline = await LoadListsSafeAsync(registration, ct);
        _model.Logger.Info(
            $"Ixvelor.UserPanel: installed={offline.Installed.State} machine={registration.MachineId} error={offline.Installed.ErrorCode ?? "none"} installed.rows={offline.Installed.Data?.Count.ToString() ?? "null"} saved={offline.Installed.SavedAtUtc?.ToString("o") ?? "none"}");
        // Extra machine-row logging runs only when the installed list is Unavailable with no saved
        // copy and the machine is registered; the Failed fallback reports Empty, so a thrown load
        // never triggers it.
        if (offline.Installed.State == LibrarySourceState.Unavailable
            && offline.Installed.SavedAtUtc == null
            && registration.IsRegistered)
            await _model.LogMachineRowsAsync(registration.MachineId);
        // Licenses load after the lists, one after the other, not in parallel.
        var licenses = await LoadLicensesSafeAsync(ct);

        // Missing license data becomes an empty list, and the machine id reaches the cards only
        // for a registered machine.
        var cards = (licenses.Data ?? new List<UserLicenseDto>())
            .Select(l => LicenseList.MapToCard(l,
                _model.OfflineLineFor(l.LicenseId),
                registration.IsRegistered ? registration.MachineId : null,
                licenses.SavedAtUtc))
            .ToList();
        var installations = (offline.Installed.Data ?? new List<InstalledProductDto>())
            .Select(d => new InstalledProductViewModel(d, offline.Installed.SavedAtUtc))
            .ToList();

        // Each installed product is enriched in place with catalog presence, an optional
        // compatibility warning and optional on-disk details.
        foreach (var inst in installations)
        {
            inst.ApplyCatalogPresence(_model.UnavailableCardCodeFor(inst.ProductId));

            var warning = _model.CompatibilityWarningFor(inst);
            if (!string.IsNullOrEmpty(warning))
            {
                inst.CompatibilityWarningText = warning;
                // Visibility is only ever switched on here; a row with no warning keeps whatever
                // the view model set by default.
                inst.CompatibilityWarningVisibility = System.Windows.Visibility.Visible;
            }

            var onDisk = _model.DiskDetailsFor(inst);
            if (onDisk != null)
            {
                inst.BundlePath = onDisk.BundlePath;
                // An empty or missing WorksIn value leaves the text null rather than showing a
                // localized line with a blank value.
                inst.WorksInText = string.IsNullOrEmpty(onDisk.WorksIn)
                    ? null
                    : LocalizationService.Instance.GetString(
                        "Library.WorksIn", onDisk.WorksIn!);
            }
        }

        var updates = (offline.Updates.Data ?? new List<ProductUpdateDto>())
            .Select(u => new UpdateItemViewModel(u))
            .ToList();

        // The same groups feed both row building and the picture, so rows and the grouped license
        // list agree.
        var groups = LicenseList.GroupByProduct(cards);
        var picture = new LibraryPicture(
            registration,
            offline.Installed,
            offline.Updates,
            licenses,
            Rows(installations, updates, groups),
            groups,
            _model.ReadOffline());

        return picture;
    }

    public static IReadOnlyList<LibraryRow> Rows(
        IReadOnlyList<InstalledProductViewModel> installations,
        IReadOnlyList<UpdateItemViewModel> updates,
        IReadOnlyList<ProductGroupViewModel> licenseGroups)
    {
        ArgumentNullException.ThrowIfNull(installations);
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(licenseGroups);

        // Product ids from all three sources are joined and deduplicated, and ToList fixes the set
        // before the per-id lookups; for example installations for A, updates for A and B and a
        // license group for C give three rows A, B and C.
        return installations
            .Select(i => i.ProductId)
            .Concat(updates.Select(u => u.ProductId))
            .Concat(licenseGroups.Select(g => g.ProductId))
            .Distinct()
            .ToList()
            .Select(id =>
            {
                var inst = installations.Where(i => i.ProductId == id).ToList();
                var upd = updates.Where(u => u.ProductId == id).ToList();
                var group = licenseGroups.FirstOrDefault(g => g.ProductId == id);
                // The name comes from the installation first, then the update, then the license
                // group, and falls back to an empty string, which sorts first.
                var name = inst.FirstOrDefault()?.ProductName
                    ?? upd.FirstOrDefault()?.Name
                    ?? group?.ProductName
                    ?? string.Empty;
                return new LibraryRow(id, name, inst, upd, group);
            })
            .OrderBy(r => r.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<LibraryRow> Filter(
        IReadOnlyList<LibraryRow> rows,
        LibraryFilter filter,
        string? licenseFilter)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Any filter value other than the three named ones keeps every row.
        IEnumerable<LibraryRow> result = filter switch
        {
            LibraryFilter.Installed => rows.Where(r => r.IsInstalled),
            LibraryFilter.Updates => rows.Where(r => r.HasUpdates),
            LibraryFilter.NotInstalled => rows.Where(r => r.IsLicensedButNotInstalled),
            _ => rows
        };

        // With no license filter, or the all filter, rows are returned as filtered so far,
        // including rows that have no licenses.
        if (string.IsNullOrEmpty(licenseFilter)
            || string.Equals(licenseFilter, LicenseList.AllFilter, StringComparison.Ordinal))
            return result.ToList();

        // A license filter drops rows without a license group and rows with no matching cards, and
        // rebuilds each kept group with only the matching cards; a row with three cards of which
        // one matches stays with a one-card group and unchanged installations and updates.
        return result
            .Where(r => r.Licenses != null)
            .Select(r => (row: r, cards: LicenseList.FilterCards(r.Licenses!.Cards, licenseFilter)))
            .Where(x => x.cards.Count > 0)
            .Select(x => new LibraryRow(
                x.row.ProductId,
                x.row.ProductName,
                x.row.Installations,
                x.row.Updates,
                new ProductGroupViewModel
                {
                    ProductId = x.row.ProductId,
                    ProductName = x.row.Licenses!.ProductName,
                    Cards = x.cards,
                }))
            .ToList();
    }

    /// <summary>
    /// Cancellation still propagates; any other exception is recorded and turned into an Empty
    /// result whose error code is the exception type name, with its message kept.
    /// </summary>
    private async Task<LibraryLicensesResult> LoadLicensesSafeAsync(CancellationToken ct)
    {
        try
        {
            return await _model.LoadLicensesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            FailureFunnel.Record(ex, "Library.LoadLicenses", nameof(LibraryViewModel));
            return new LibraryLicensesResult(
                LibrarySourceState.Empty, null, null,
                ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as the license loader, but only the exception type name survives as the error
    /// code for both lists.
    /// </summary>
    private async Task<LibraryOfflineResult> LoadListsSafeAsync(
        MachineRegistrationResult registration, CancellationToken ct)
    {
        try
        {
            return await _model.LoadListsAsync(registration, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            FailureFunnel.Record(ex, "Library.LoadLists", nameof(LibraryViewModel));
            return Failed(registration, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Both sources report Empty with no data and no saved time, which keeps the later machine-row
    /// logging check from firing, because that check requires the Unavailable state.
    /// </summary>
    private static LibraryOfflineResult Failed(
        MachineRegistrationResult registration, string errorCode)
        => new(
            new LibrarySourceResult<List<InstalledProductDto>>(
                LibrarySourceState.Empty, null, null, registration, errorCode),
            new LibrarySourceResult<List<ProductUpdateDto>>(
                LibrarySourceState.Empty, null, null, registration, errorCode));
}
