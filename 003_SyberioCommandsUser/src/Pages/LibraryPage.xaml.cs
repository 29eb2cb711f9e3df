using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Contracts;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.DependencyInjection;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Detection;
using IxveLor.Infrastructure.Installation.Integrity;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using Syberio.Commands.User.Library;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Infrastructure.Security;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Современная страница «Библиотека» — плитки + подробности + фильтры,
/// истина списка — <see cref="LibraryViewModel"/>. The section is a filtered window onto the
/// same <see cref="LibraryPicture"/>, so opening «в другом месте» moves the filter, never the data.
/// </summary>
public partial class LibraryPage : Page
{
    /// <summary>Последовательность секций, в которых жива эта страница.</summary>
    public static IReadOnlyCollection<UserRoute> Routes { get; } =
        new[] { UserRoute.Installed, UserRoute.Updates, UserRoute.Licenses };

    /// <summary>The filter тумблер this section was opened with — drives which повестка
    /// (installs vs updates vs licences) the page stages in Shell search.</summary>
    public LibraryFilter Filter => _filter;

    /// <summary>Ключ group'а в Shell search; page re-publishes its Library items under it.</summary>
    public const string SearchGroupKey = "library";

    /// <summary>Ширина колонки подробностей.</summary>
    private const double DetailsColumnWidth = 400;

    /// <summary>UI-facing значение фильтра по лицензии («all» — без фильтра).</summary>
    private string _licenseFilter = "all";
    private MachineRegistrationResult _machineRegistration =
        new(MachineRegistrationOutcome.NotIdentifiedYet, Guid.Empty, string.Empty);
    private string _panelUpdateChannelDisplay = string.Empty;

    public LibraryPage(LibraryFilter initialFilter = LibraryFilter.All)
    {
        InitializeComponent();
        DetailsPanel.Visibility = Visibility.Collapsed;
        DetailsColumn.Width = new GridLength(0);
        _filter = initialFilter;
        FilterRadio(initialFilter).IsChecked = true;
        // The page reloads on every Loaded, so coming back to it rereads the list instead of
        // showing the last picture.
        Loaded += async (_, _) => await LoadAsync();
        // Если self-healer почини́л отвязанный Installer manifest для альтернативного продукта, страница переоткрывает список и становится derived-only.
        Loaded += (_, _) => ManifestSelfHealer.Session.NeedsReinstallChanged += OnNeedsReinstallChanged;
        // Each Loaded subscription to a static session event has an Unloaded twin, so a page that
        // has been navigated away from stops receiving events and stays collectable. Loaded can
        // fire more than once, so the pairing keeps this to one handler per load.
        Unloaded += (_, _) => ManifestSelfHealer.Session.NeedsReinstallChanged -= OnNeedsReinstallChanged;
        // Переключение согласия сбрасывается на сервере — под открытой страницей это InvalidateAndRefresh(); страница должна перечитать снимок, а не показывать устаревший done.
        Loaded += (_, _) => CurrentUserContext.Current.PermissionsChanged += OnPermissionsChanged;
        Unloaded += (_, _) => CurrentUserContext.Current.PermissionsChanged -= OnPermissionsChanged;
    }

    /// <summary>Section route → the filter the page opens with.</summary>
    public static LibraryFilter FilterFor(UserRoute route) => route switch
    {
        UserRoute.Installed => LibraryFilter.Installed,
        UserRoute.Updates => LibraryFilter.Updates,
        UserRoute.Licenses => LibraryFilter.All,
        _ => throw new ArgumentOutOfRangeException(nameof(route), route, "Маршрут не открывает «Мои плагины»."),
    };

    /// <summary>Cross-user pitfall: identity caches must drop on the Auth-mirror signal.</summary>
    private async void OnPermissionsChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so the reload is marshalled to the
        // dispatcher. IsLoaded is checked there because the page may have been unloaded between
        // the signal and the dispatch.
        await Dispatcher.InvokeAsync(async () =>
        {
            if (!IsLoaded)
            {
                return;
            }

            await LoadAsync();
        });
    }

    /// <summary>Self-healer-loop fix: переоткрытие страницы читает список из API и присылает отвязанный продукт в derived — ровно то, что self-healer только что почини́л; без этого страница громко обманывает клиента.</summary>
    private void OnNeedsReinstallChanged(object? sender, EventArgs e)
    {
        // The reload is queued without awaiting. Exceptions are still handled inside LoadAsync,
        // which falls back to the unavailable state.
        Dispatcher.InvokeAsync(async () => await LoadAsync());
    }

    /// <summary>Transport (API) installation list — never a live detector read.</summary>
    private InstallationApiClient? _installClient;
    private LicenseApiClient? _licenseClient;
    private PluginInstaller? _installer;
    private MsiInstallationService? _msiService;
    private InstallationDetector? _detector;
    private PendingOperationQueue? _pendingQueue;
    private LibraryPicture? _picture;

    /// <summary>Строки текущей картинки — фильтр режет их, не трогая API.</summary>
    private List<LibraryRowView> _rows = [];
    private LibraryFilter _filter;
    private Guid? _currentProductId;
    private PanelUpdateState _panelUpdateState;
    private string? _panelUpdateVersion;

    private static LocalizationService Loc => LocalizationService.Instance;

    private static ILogger Log()
        => LoggerFactory.Default.CreateLogger(nameof(LibraryPage));

    private async Task LoadAsync()
    {
        try
        {
            ShowLoading();
            _installClient = AppBootstrapper.TryGetService<InstallationApiClient>();
            _licenseClient = AppBootstrapper.TryGetService<LicenseApiClient>();
            _installer = AppBootstrapper.TryGetService<PluginInstaller>();
            _msiService = AppBootstrapper.TryGetService<MsiInstallationService>();
            _detector = AppBootstrapper.TryGetService<InstallationDetector>();
            _pendingQueue = AppBootstrapper.TryGetService<PendingOperationQueue>();
            // The panel update check starts before the library load and runs alongside it. It is
            // awaited before Render so that ApplyPanelUpdateCard, reached through ApplyFilter,
            // sees the state this load produced and not the previous one.
            var panelCheck = CheckPanelUpdateAsync();
            var picture = await LibraryViewModel
                .ForWindow(_installClient, _licenseClient, _detector, _installer)
                .LoadAsync();
            await panelCheck;
            // _picture must be set before Render. Render can check FilterAllRadio, and the
            // resulting FilterRadio_Checked runs ApplyFilter, which returns early while _picture
            // is null.
            _picture = picture;
            _machineRegistration = picture.Registration;
            Render(picture);
            PublishToShellSearch(picture);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing service or a failed panel check await, collapses
            // the page into the single unavailable card rather than a half-rendered list.
            FailureFunnel.Record(ex);
            ShowUnavailableOnly();
        }
    }

    private void ShowLoading()
    {
        LoadingText.Visibility = Visibility.Visible;
        ListScroll.Visibility = Visibility.Collapsed;
        StoredDataBanner.Visibility = Visibility.Collapsed;
        UnavailableState.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
        FilterEmptyText.Visibility = Visibility.Collapsed;
        PanelUpdateCard.Visibility = Visibility.Collapsed;
        PanelUpdateUnavailableText.Visibility = Visibility.Collapsed;
        UpdatesUnavailableText.Visibility = Visibility.Collapsed;
        UpdateAllButton.Visibility = Visibility.Collapsed;
        UpdateSelectedButton.Visibility = Visibility.Collapsed;
        InstallAllButton.Visibility = Visibility.Collapsed;
    }

    private void ShowUnavailableOnly()
    {
        LoadingText.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;
        UnavailableHintText.Text = Loc["Installed_ListUnavailableHint"];
        UnavailableRetryButton.Visibility = Visibility.Visible;
        UnavailableState.Visibility = Visibility.Visible;
        // Clearing the source drops tiles from an earlier successful load, so stale rows are not
        // shown under the unavailable card.
        LibraryList.ItemsSource = null;
    }

    /// <summary>“Актуально/Нет обновлений” are fresh-source claims only.</summary>
    private static bool Known(LibrarySourceState state)
        => state is LibrarySourceState.Fresh
            or LibrarySourceState.Empty
            or LibrarySourceState.Stored;

    /// <summary>Publish the Library list into the title-bar Shell search (grouped/ranked
    /// by ShellSearchIndex). Re-runs — idempotent per group — whenever LoadAsync builds a fresh source.
    /// Activating a match jumps to that product's detail page (the page lives in UserWindow).</summary>
    private void PublishToShellSearch(LibraryPicture picture)
    {
        // Publishing only happens when the page is hosted in a UserWindow that exposes a search
        // index. Otherwise it is a silent no-op.
        if (Window.GetWindow(this) is not UserWindow { ShellSearch: { } index } window)
            return;

        // The shown version is the first installation's. A product with no installations publishes
        // a null version.
        index.Publish(SearchGroupKey, Loc["UserNav_SectionLibrary"], picture.Rows
            .Select(r => new IxveLor.Infrastructure.Wpf.ShellSearchItem(
                r.ProductName,
                r.Installations.FirstOrDefault()?.InstalledVersion,
                () => window.NavigateToProductDetail(r.ProductId)))
            .ToList());
    }

    private void Render(LibraryPicture picture)
    {
        LoadingText.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;
        // Stored counts as known here. Stale data still answers the question, and the banner below
        // states its age.
        var installationsKnown = Known(picture.Installed.State);
        var updatesKnown = Known(picture.Updates.State);
        var licensesKnown = Known(picture.Licenses.State);
        // Never a generated all-clear (“Всё загружено / Нет обновлений”) under a stored or
        // offline source; say it explicitly instead.
        var saved = new[] { picture.Installed.SavedAtUtc, picture.Licenses.SavedAtUtc }
            .Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty().Min();
        if (saved != default)
        {
            ShowStoredDataBanner(saved);
        }

        if (!installationsKnown)
        {
            ShowInstallationsUnavailable(picture);
        }
        // The updates hint only appears when installations are known. Otherwise the unavailable
        // card already explains the gap.
        UpdatesUnavailableText.Visibility = !updatesKnown && installationsKnown
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Фильтры не становятся пустыми или приватными рекламными списками — каждый отвечает
        // на конкретный вопрос уже разрешённого состава.
        FilterInstalledRadio.IsEnabled = installationsKnown;
        // Updates stays usable when only the update source answered, because the listed latest
        // versions are still countable.
        FilterUpdatesRadio.IsEnabled = installationsKnown || updatesKnown; // latest-only counts survive
        FilterNotInstalledRadio.IsEnabled = installationsKnown;
        // If the remembered filter's radio was just disabled, the page falls back to All. Checking
        // that radio raises FilterRadio_Checked, which updates _filter and reapplies the filter.
        if (!FilterRadio(_filter).IsEnabled)
        {
            FilterAllRadio.IsChecked = true;
        }

        LicenseFilterPanel.IsEnabled = licensesKnown;
        var (active, finished, annulled) = picture.LicenseTotals;
        // When licences are unknown, the totals are blanked rather than shown as zeros.
        LicenseTotalsText.Text = licensesKnown
            ? Loc.GetString("Library_LicenseTotalsFmt", active, finished, annulled)
            : string.Empty;

        var network = picture.NetworkActionsAvailable;
        CheckUpdatesButton.IsEnabled = network;
        _rows = picture.Rows
            .Select(r => new LibraryRowView(r, network, installationsKnown, licensesKnown))
            .ToList();
        // This counts the whole picture, not the currently filtered rows, so the button total is
        // independent of the filter.
        var upgradable = _rows.Count(r => r.ListedUpdate is not null);
        UpdateAllButton.Content = Loc.GetString("Library_UpdateAllCountFmt", upgradable);
        UpdateAllButton.Visibility = upgradable > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAllButton.IsEnabled = network;
        // Bulk-checkbox selection UI is dormant (no visible checkboxes) until the
        // row hover-quick-actions redesign lands; the action stays here, hidden.
        UpdateSelectedButton.Visibility = upgradable > 0 ? Visibility.Visible : Visibility.Collapsed;
        // This stays disabled until AnySelectionChanged sees at least one selected row with
        // network available.
        UpdateSelectedButton.IsEnabled = false;
        // The three batch modes — install-only, license-only, identical merge — staged
        // from the SAME reconciled rows the list paints (deterministic, already resolved).
        var installable = LibraryBatchTargets.ActionableCount(
            LibraryBatchTargets.For(LibraryBatchMode.NotInstalled, picture.Rows, installationsKnown));
        var licenseOnly = LibraryBatchTargets.ActionableCount(
            LibraryBatchTargets.For(LibraryBatchMode.BringLicensedUpToDate, picture.Rows, installationsKnown));
        var reinstall = LibraryBatchTargets.ActionableCount(
            LibraryBatchTargets.For(LibraryBatchMode.ReinstallInstalled, picture.Rows, installationsKnown));
        // Batch installs are transport-first even while license state is unknown; the service
        // refreshes licence decisions before enabling the final Install action.
        InstallAllNotInstalledItem.IsEnabled = installable > 0;
        InstallAllUpToDateItem.IsEnabled = licenseOnly > 0;
        InstallAllReinstallItem.IsEnabled = reinstall > 0;
        InstallAllButton.Visibility = installable + licenseOnly + reinstall > 0
            ? Visibility.Visible : Visibility.Collapsed;
        InstallAllButton.IsEnabled = network;
        // The empty-library card requires both sources to be known, so an unreachable or
        // restricted source is never presented as "you own nothing".
        EmptyState.Visibility = _rows.Count == 0 && installationsKnown && licensesKnown
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    /// <summary>Restored/coherent state or failed reread — same readable pattern as the catalog:
    /// «Данные сохранены HH:mm».</summary>
    private void ShowStoredDataBanner(DateTime savedAtUtc)
    {
        // The UTC save time is converted to local time for display.
        StoredDataText.Text = string.Format(Loc["Panel_StoredDataFromFmt"], savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        StoredDataBanner.Visibility = Visibility.Visible;
    }

    private void ShowInstallationsUnavailable(LibraryPicture picture)
    {
        var registration = picture.Installed.Registration;
        var noLicenses = registration.Outcome == MachineRegistrationOutcome.HardwareIdUnavailable;
        UnavailableHintText.Text = picture.Installed.State switch
        {
            LibrarySourceState.Unavailable
                => noLicenses
                    ? string.Format(Loc["Installed_UnavailableHardwareId"], registration.Detail)
                    : Loc["Installed_UnavailableNotRegistered"],
            LibrarySourceState.NoConnection
                => Loc["Library_NoConnectionNoStored"],
            LibrarySourceState.SchemaDiscarded
                => string.Format(Loc["Panel_StoredDataDroppedAfterUpdateFmt"], picture.Installed.ErrorCode ?? string.Empty),
            _ => Loc["Installed_ListUnavailableHint"],
        };
        // With the HardwareIdUnavailable outcome, retrying cannot change the answer, so the retry button is
        // hidden.
        UnavailableRetryButton.Visibility = noLicenses ? Visibility.Collapsed : Visibility.Visible;
        UnavailableState.Visibility = Visibility.Visible;
    }

    private void ApplyFilter()
    {
        if (_picture is null)
        {
            return;
        }

        UpdateFilterCounts();
        var rows = LibraryViewModel.Filter(_picture.Rows, _filter, _licenseFilter)
            .Select(r =>
            {
                // Signal-identity fix: реиспользуем существующую плитку только если
                // источник тот же ОБЪЕКТ (ProductId-only reuse ронял фильтрованные
                // AvailableViaLicense/UpdateAvailable/ListedUpdate на плитки другого назначения).
                var existing = _rows.FirstOrDefault(v => v.ProductId == r.ProductId);
                // A tile is reused only when it wraps the very same row object. A matching
                // ProductId alone is not enough, because a different row for the same product may
                // carry different filtered update and licence fields.
                return existing is not null && ReferenceEquals(existing.Row, r)
                    ? existing
                    : new LibraryRowView(r, _picture!.NetworkActionsAvailable,
                        Known(_picture.Installed.State), Known(_picture.Licenses.State));
            })
            .ToList();
        LibraryList.ItemsSource = rows;
        ListHeader.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // This message is for the case where the library has rows but the current filters hide all
        // of them. A truly empty library is left to EmptyState.
        FilterEmptyText.Visibility = rows.Count == 0 && _rows.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyPanelUpdateCard();
        // The details panel stays open only if the selected product survived the filter. Otherwise
        // ShowDetails(null) closes it and forgets the selection.
        ShowDetails(rows.FirstOrDefault(v => v.ProductId == _currentProductId));
    }

    private void UpdateFilterCounts()
    {
        if (_picture is null)
        {
            return;
        }

        // Counts are run through the same Filter call as the list, with the current licence filter
        // applied, so each badge matches what selecting that radio would show.
        string Count(LibraryFilter filter)
            => LibraryViewModel.Filter(_picture.Rows, filter, _licenseFilter).Count.ToString(
                System.Globalization.CultureInfo.CurrentCulture);

        FilterAllCount.Text = Count(LibraryFilter.All);
        FilterInstalledCount.Text = Count(LibraryFilter.Installed);
        FilterUpdatesCount.Text = Count(LibraryFilter.Updates);
        FilterNotInstalledCount.Text = Count(LibraryFilter.NotInstalled);
    }

    /// <summary>Граница отделяет подробности от реестра; снаружи плитки.</summary>
    private void ShowDetails(LibraryRowView? row)
    {
        // Highlighting is exclusive. Every tile is cleared first, then only the chosen row is
        // marked.
        foreach (var existing in _rows)
        {
            existing.IsCurrent = false;
        }
        DetailsPanel.Visibility = row is null ? Visibility.Collapsed : Visibility.Visible;
        // The column width goes to 0 together with the panel collapse, so a hidden panel leaves no
        // empty gutter.
        DetailsColumn.Width = row is null ? new GridLength(0) : new GridLength(DetailsColumnWidth);
        if (row is null)
        {
            _currentProductId = null;
            DetailsContent.DataContext = null;
            DetailsContent.Visibility = Visibility.Collapsed;
            SelectPromptText.Visibility = Visibility.Visible;
            return;
        }

        row.IsCurrent = true;
        _currentProductId = row.ProductId;
        DetailsContent.DataContext = row;
        DetailsContent.Visibility = Visibility.Visible;
        SelectPromptText.Visibility = Visibility.Collapsed;
    }

    private RadioButton FilterRadio(LibraryFilter filter) => filter switch
    {
        LibraryFilter.Installed => FilterInstalledRadio,
        LibraryFilter.Updates => FilterUpdatesRadio,
        LibraryFilter.NotInstalled => FilterNotInstalledRadio,
        _ => FilterAllRadio,
    };

    // --- Проверка версии панели ---------------------------------------------

    private async Task CheckPanelUpdateAsync()
    {
        // State is reset at the start, so any early return or exception below leaves Unknown.
        // Unknown is shown as "check unavailable", never as "no updates".
        _panelUpdateState = PanelUpdateState.Unknown;
        _panelUpdateVersion = null;
        _panelUpdateChannelDisplay = string.Empty;
        try
        {
            var apiClient = AppBootstrapper.TryGetService<AppUpdateApiClient>();
            if (apiClient is null)
            {
                return; // не определилась → честный "проверка недоступна"
            }

            // User Panel is machine-wide (not per-user like AutoCAD) — check the machine-wide
            // install root from the registry uninstall keys, not %LocalAppData%. An
            // unreadable/unknown machine install falls back to the BUILD assembly version, and a
            // server REFUSAL stays its own state (mapped below). Off the UI thread: the scan is
            // blocking I/O.
            var currentVersion = await ResolveInstalledPanelVersionAsync();

            // Канал установленного компонента действует на проверках обновления.
            var channel = UpdateSettingsStorage.Load().Channel;
            var response = await apiClient.CheckUpdateAsync(
                productKey: "user-panel", currentVersion: currentVersion, channel: channel);
            _panelUpdateState = PanelUpdateOutcome.From(
                response.IsSuccess,
                response.Data?.LatestVersion,
                response.Data?.UpdateAvailable ?? false,
                currentVersion);
            // Only the ChannelEmpty state needs the channel name, and only in translated form.
            if (_panelUpdateState == PanelUpdateState.ChannelEmpty)
            {
                // Translated channel name, никогда сырой ключ.
                _panelUpdateChannelDisplay = UpdateChannels.ToDisplay(channel);
            }

            // Available implies a successful response with data, so the null-forgiving access
            // relies on PanelUpdateOutcome.From returning Available only in that case.
            if (_panelUpdateState == PanelUpdateState.Available)
            {
                _panelUpdateVersion = response.Data!.LatestVersion;
            }
            else if (!response.IsSuccess || response.Data is null)
            {
                // Проверка НЕ удалась. Пользователь видит «Проверка обновлений недоступна»,
                // подробности — только в журнале поддержки, не в окне.
                Log().Warning(
                    $"Panel update check FAILED: status={response.StatusCode}, " +
                    $"error={response.ErrorMessage}. " +
                    $"Это НЕ «обновлений нет» — состояние обновлений неизвестно.");
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
            Log().Warning(
                $"Panel update check threw: {ex.Message}. " +
                "Это НЕ «обновлений нет» — состояние обновлений неизвестно.");
        }
    }

    /// <summary>Installed User Panel version from the shared registry detector (MsiRegistryDetector
    /// scans the Uninstall hives) — fallback: executing assembly version.</summary>
    private static async Task<string> ResolveInstalledPanelVersionAsync()
    {
        var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(4) ?? "0.0.0.0";
        try
        {
            // Off the UI thread — the shared version resolver reads the Uninstall hives
            // (blocking I/O).
            var (version, reason) = await Task.Run(() =>
            {
                var resolved = InstalledPanelVersionResolver.Resolve(
                    new MsiRegistryDetector(Log()).FindAllIxveLorProducts()
                        .Select(p => new InstalledProgram(p.InstallLocation, p.ProductCode, p.DisplayVersion)).ToList(),
                    AppContext.BaseDirectory, out var detail);
                return (resolved, detail);
            });
            // A null version means the resolver could not prove an installed MSI version. The
            // reason is logged and the build version is used instead.
            if (version is not null)
            {
                return version;
            }

            // No proven installed version — compare against the build assembly version.
            Log().Warning("LGC-1059: версия установленного MSI User Panel не определена (" + reason + ") — сравнение по версии сборки " + assemblyVersion);
            return assemblyVersion;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            FailureFunnel.Record(ex);
            Log().Warning($"LGC-1059: реестр установленных программ не прочитан ({ex.GetType().Name}) — " +
                          $"сравнение по версии сборки {assemblyVersion}");
            return assemblyVersion;
        }
    }

    private void ApplyPanelUpdateCard()
    {
        var onUpdates = _filter == LibraryFilter.Updates;
        // Both Unknown and ChannelEmpty count as "not checked". Their text is refreshed on every
        // call but shown only under the Updates filter.
        var check = _panelUpdateState is PanelUpdateState.Unknown or PanelUpdateState.ChannelEmpty;
        PanelUpdateUnavailableText.Visibility = onUpdates && check
            ? Visibility.Visible : Visibility.Collapsed;
        if (check)
        {
            // Юзер видит, ЧТО именно молчит — пустой канал с именем канала
            // или обычное «проверка недоступна».
            PanelUpdateUnavailableText.Text = _panelUpdateState == PanelUpdateState.ChannelEmpty
                ? Loc.GetString("Update_ChannelEmptyFmt", _panelUpdateChannelDisplay)
                : Loc["Updates_PanelCheckUnavailable"];
        }

        // The card needs the Updates filter, the Available state and a non-empty version. Any one
        // missing hides it.
        if (!onUpdates || _panelUpdateState != PanelUpdateState.Available
            || string.IsNullOrEmpty(_panelUpdateVersion))
        {
            PanelUpdateCard.Visibility = Visibility.Collapsed;
            return;
        }

        PanelUpdateText.Text = string.Format(
            Loc["Updates_PanelUpdateAvailableFmt"], _panelUpdateVersion);
        PanelUpdateCard.Visibility = Visibility.Visible;
    }

    // --- События -----------------------------------------------------------

    private async void UpdatePanel_Click(object sender, RoutedEventArgs e)
    {
        // Shared update path: feed check → download → launcher → shutdown hook,
        // never a raw process start.
        var checker = ServiceContainer.Global
            .TryResolve<AppUpdateChecker>();
        // Without a resolved checker, the click only logs. The button is not disabled, so it can
        // be pressed again.
        if (checker is null)
        {
            Log().Warning("UpdatePanel_Click: AppUpdateChecker не разрешился — нажатие молча ничего не сделало.");
            return;
        }
        // The button is locked and relabelled for the duration of the check. The finally restores
        // it even if the check throws.
        PanelUpdateButton.IsEnabled = false;
        var prevContent = PanelUpdateButton.Content;
        PanelUpdateButton.Content = Loc["Common_Updating"];
        try
        {
            await checker.CheckNowAsync();
        }
        finally
        {
            PanelUpdateButton.IsEnabled = true;
            PanelUpdateButton.Content = prevContent;
        }
    }

    /// <summary>
    /// A new LibraryActions is built on each use, so it captures the services and registration from
    /// the latest load. Before the first load, _machineRegistration is the ApiUnavailable
    /// placeholder.
    /// </summary>
    private LibraryActions Actions() => LibraryActions.ForWindow(
        () => Window.GetWindow(this),
        _installer,
        _msiService,
        _installClient,
        _licenseClient,
        _pendingQueue,
        _machineRegistration,
        reloadList: LoadAsync,
        OfferProductCardInsteadOfRefusalAsync);

    private void FilterRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Events raised while the XAML is still being applied, such as the licence item marked
        // IsSelected, are ignored until the page is initialised.
        if (!IsInitialized)
        {
            return;
        }

        // The radio Tag must parse to a LibraryFilter name. An unknown tag leaves the filter
        // unchanged.
        if (sender is RadioButton radio
            && radio.Tag is string tag
            && Enum.TryParse(tag, out LibraryFilter filter))
        {
            _filter = filter;
            ApplyFilter();
        }
    }

    private void LicenseFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized)
        {
            return;
        }

        if (sender is ComboBox { SelectedItem: ComboBoxItem { Tag: string tag } })
        {
            // The licence tag is passed to the view model as written in the XAML. "all" means no
            // licence filter.
            _licenseFilter = tag;
            ApplyFilter();
        }
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: LibraryRowView row })
        {
            ShowDetails(row);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => await Actions().CheckForUpdatesAsync();

    private void OpenCatalog_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as UserWindow)?.NavigateTo(UserRoute.Catalog);

    private void OpenProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Guid productId })
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateToProductDetail(productId);
        }
    }

    private void LicenseDetails_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Guid productId })
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateToLicenseDetail(productId);
        }
    }

    private void InstallFromCard_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled keeps the click from bubbling to the surrounding row button,
        // which would otherwise also run Row_Click. The other row-level action handlers do the
        // same.
        e.Handled = true;
        if (sender is FrameworkElement { Tag: Guid productId })
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateToProductDetail(productId);
        }
    }

    private void ChangePlan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Guid productId })
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateToProduct(productId, "purchase");
        }
    }

    private async void UpdateRow_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Updating needs at least one of the two installers. If neither resolved, the click does
        // nothing.
        if (sender is not Button { Tag: LibraryRowView row } button
            || (_installer is null && _msiService is null))
        {
            return;
        }

        // A listed update takes priority. The installation-based update is used only when the row
        // has no listed update.
        if (row.ListedUpdate is { } update)
        {
            // SHARED action step: install/update surface lives in
            // LibraryActions; the batch runner reaches the exact same code.
            await Actions().UpdateListedProductAsync(update, new LibraryActionButton(button));
        }
        else if (row.Installation is { } installation)
        {
            await Actions().UpdateProductAsync(installation, new LibraryActionButton(button));
        }
    }

    private void InstallAll_Click(object sender, RoutedEventArgs e)
    {
        // Dropdown pattern (same as catalog): the split button opens its context menu.
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        // The menu is anchored to the button so it opens beneath it when raised from code.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    // Three modes: each stages its own set from the SAME reconciled picture.
    private async void InstallAllNotInstalled_Click(object sender, RoutedEventArgs e)
        => await InstallAllAsync(LibraryBatchMode.NotInstalled);

    private async void InstallAllUpToDate_Click(object sender, RoutedEventArgs e)
        => await InstallAllAsync(LibraryBatchMode.BringLicensedUpToDate);

    private async void InstallAllReinstall_Click(object sender, RoutedEventArgs e)
        => await InstallAllAsync(LibraryBatchMode.ReinstallInstalled);

    /// <summary>Stage one proven mode through the SHARED one-confirmation/one-batch runner.</summary>
    private async Task InstallAllAsync(LibraryBatchMode mode)
    {
        if (_picture is null)
        {
            return;
        }

        // Targets are recomputed from the current picture at click time, with the same inputs
        // Render used to enable the menu items.
        var targets = LibraryBatchTargets.For(mode, _picture.Rows, Known(_picture.Installed.State));
        await Actions().InstallManyAsync(
            mode,
            targets,
            new LibraryActionButton(InstallAllButton),
            Loc["Library_InstallAllBtn"]);
    }

    // --- Bulk ---------------------------------------------------------------
    // Пакетные кнопки «Обновить всё» / «Обновить выбранные» — реиспользуют тот же
    // путь обновления, только батчем.
    private async void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        if ((_installer is null && _msiService is null) || _picture is null)
        {
            return;
        }

        // This works from all tiles, not just the filtered ones, so hidden products with updates
        // are included too. The label repeats the count being run.
        var updates = _rows.Select(r => r.ListedUpdate).OfType<UpdateItemViewModel>().ToList();
        if (updates.Count == 0)
        {
            return;
        }

        await Actions().UpdateManyListedAsync(updates,
            new LibraryActionButton(UpdateAllButton), Loc.GetString("Library_UpdateAllCountFmt", updates.Count));
    }

    private async void UpdateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_installer is null && _msiService is null)
        {
            return;
        }

        var updates = _rows.Where(r => r.IsSelected)
            .Select(r => r.ListedUpdate).OfType<UpdateItemViewModel>().ToList();
        if (updates.Count == 0)
        {
            return;
        }

        await Actions().UpdateManyListedAsync(updates,
            new LibraryActionButton(UpdateSelectedButton), Loc["Installed_UpdateSelectedBtn"]);
    }

    private void AnySelectionChanged(object sender, RoutedEventArgs e)
    {
        // Selection alone is not enough to enable the button. Network actions must also be
        // available.
        UpdateSelectedButton.IsEnabled = _picture?.NetworkActionsAvailable == true
            && _rows.Any(r => r.IsSelected);
    }

    /// <summary>
    /// Handling the checkbox click keeps toggling selection from also selecting the row.
    /// </summary>
    private void SelectCheckbox_Click(object sender, RoutedEventArgs e) => e.Handled = true;

    private async void Reinstall_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // row-click — отдельное действие
        if (sender is Button { Tag: InstalledProductViewModel installed } button)
        {
            await Actions().ReinstallProductAsync(installed, new LibraryActionButton(button));
        }
    }

    private async void RequestAccess_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: InstalledProductViewModel installed } button)
        {
            await Actions().RequestAccessAsync(installed, new LibraryActionButton(button));
        }
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // не запускать row-click
        if (sender is Button { Tag: InstalledProductViewModel installed } button)
        {
            await Actions().RemoveProductAsync(installed, new LibraryActionButton(button));
        }
    }

    /// <summary>«Исправить» — восстановление установленного продукта через LibraryActions.</summary>
    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: InstalledProductViewModel installed } button)
        {
            await Actions().RepairProductAsync(installed, new LibraryActionButton(button));
        }
    }

    /// <summary>«Проверить целостность» — button-scoped and non-repairing; the verdict travels
    /// through LibraryActions.</summary>
    private async void VerifyIntegrity_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: InstalledProductViewModel installed } button)
        {
            await Actions().CheckProductIntegrityAsync(installed, new LibraryActionButton(button));
        }
    }

    /// <summary>«Карточка вместо отказа»: on an install refusal with a path forward,
    /// the user gets the refusal explained plus one action button instead of a bare error.
    /// Actions only navigate (open the card / request the update / retry).</summary>
    private async Task<bool> OfferProductCardInsteadOfRefusalAsync(
        string errorCode, string refusalText, string title, Guid productId, string productName,
        Func<System.Threading.Tasks.Task> retryAsync)
    {
        // Access requests are not offered from this page, so the decision never includes that
        // option.
        var offer = InstallRefusalChoice.Decide(errorCode, trialIsAvailable: false);
        if (offer == InstallRefusalOffer.None)
        {
            // Returning false tells the caller to show its plain refusal.
            return false; // pure explain+close refusal
        }

        switch (await InstallRefusalPrompt.ShowAsync(offer, refusalText, title, trialDays: 0, productName: productName))
        {
            case InstallRefusalAction.ShowPlans:
                (Window.GetWindow(this) as UserWindow)?.NavigateToProductDetail(productId);
                break;
            case InstallRefusalAction.UpdateApp:
                await AppUpdateLauncher.CheckNowAsync();
                break;
            case InstallRefusalAction.Retry:
                // Повтор данного действия — без закрытия панели.
                await retryAsync();
                break;
        }

        // Returning true means the refusal was shown through the prompt, whatever action the user
        // picked or if they dismissed it.
        return true;
    }
}
