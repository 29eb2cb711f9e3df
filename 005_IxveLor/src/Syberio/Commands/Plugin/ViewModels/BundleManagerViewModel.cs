using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxveLor.AutoCAD.Plugin.BundleManagement;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace Syberio.Commands.Plugin.ViewModels;

/// <summary>
/// View model for the Bundle Manager modal dialog (ixvelor-plugins-panel).
/// Scans %APPDATA%\Autodesk\ApplicationPlugins\ and presents all installed bundles.
/// Uses <see cref="IxveLor.AutoCAD.Plugin.BundleManagement.IBundleScanner"/> as the backend.
/// </summary>
public class BundleManagerViewModel : ViewModelBase
{
    private readonly IBundleScanner _scanner;
    private readonly Dispatcher _dispatcher;

    // ── Observable state ─────────────────────────────────────────────────────

    private ObservableCollection<BundleItemViewModel> _bundles = [];

    /// <summary>
    /// All bundles (unfiltered). Views should bind to <see cref="IxvelorBundles"/> /
    /// <see cref="OtherBundles"/> instead.
    /// </summary>
    public ObservableCollection<BundleItemViewModel> Bundles
    {
        get => _bundles;
        private set => SetProperty(ref _bundles, value);
    }

    /// <summary>Ixvelor-branded bundles matching the active filter/sort, ordered per active sort mode.</summary>
    public ObservableCollection<BundleItemViewModel> IxvelorBundles { get; } = [];

    /// <summary>Other bundles matching the active filter/sort, ordered per active sort mode.</summary>
    public ObservableCollection<BundleItemViewModel> OtherBundles { get; } = [];

    private bool _isLoading;
    private string? _errorMessage;
    private string? _statusMessage;
    private bool _isErrorNotification;
    private int _totalCount;
    private int _loadedCount;
    private int _disabledCount;
    private string _activeFilter = "all";
    private string _activeSortMode = "name";
    private DispatcherTimer? _notificationTimer;

    private static LocalizationService Loc => LocalizationService.Instance;

    // ── Constructors ──────────────────────────────────────────────────────────

    public BundleManagerViewModel() : this(ResolveBundleScanner()) { }

    /// <summary>
    /// Initialises a new view model using the supplied scanner.
    /// </summary>
    public BundleManagerViewModel(IBundleScanner scanner)
    {
        // The parameterless constructor funnels through here too, so a null from
        // ResolveBundleScanner would also be caught.
        ArgumentNullException.ThrowIfNull(scanner);
        _scanner    = scanner;
        // WPF dialog is hosted on the main thread; capture its dispatcher.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        RefreshCommand                = new AsyncRelayCommand(RefreshAsync);
        ToggleAutoloadCommand         = new AsyncRelayCommand(ToggleAutoloadAsync);
        LoadBundleCommand             = new AsyncRelayCommand(LoadBundleAsync);
        OpenFolderCommand             = new RelayCommand(OpenBundleFolder);
        OpenAppPluginsFolderCommand   = new RelayCommand(_ => OpenApplicationPluginsFolder());
        SetFilterCommand              = new RelayCommand(SetFilter);
        SetSortCommand                = new RelayCommand(SetSort);
        DismissNotificationCommand    = new RelayCommand(_ => DismissNotification());
    }

    /// <summary>
    /// Prefers the registered scanner; any failure or a null result falls back to a new
    /// BundleScanner, so the dialog always gets a scanner.
    /// </summary>
    private static IBundleScanner ResolveBundleScanner()
    {
        // Attempt to get the scanner registered by the application's DI container.
        try
        {
            var registered = AppBootstrapper.TryGetService<IBundleScanner>();
            if (registered is not null) return registered;
        }
        catch
        {
            // AppBootstrapper unavailable in headless / test context — fall through.
        }
        return new BundleScanner();
    }

    // ── Public observable properties ──────────────────────────────────────────

    /// <summary>True while a scan is in progress — drives the loading indicator.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>Non-null when the last scan or toggle produced an error.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>Non-null for informational/success messages that auto-dismiss.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>True when the current notification is an error (drives styling).</summary>
    public bool IsErrorNotification
    {
        get => _isErrorNotification;
        private set => SetProperty(ref _isErrorNotification, value);
    }

    /// <summary>True when there is a notification to display.</summary>
    public bool HasNotification => ErrorMessage != null || StatusMessage != null;

    /// <summary>The text of the current notification (error takes priority over status).</summary>
    public string? NotificationText => ErrorMessage ?? StatusMessage;

    /// <summary>Total number of bundles found.</summary>
    public int TotalCount
    {
        get => _totalCount;
        private set => SetProperty(ref _totalCount, value);
    }

    /// <summary>Number of bundles currently loaded into the AutoCAD session.</summary>
    public int LoadedCount
    {
        get => _loadedCount;
        private set => SetProperty(ref _loadedCount, value);
    }

    /// <summary>Number of bundles with autoload disabled.</summary>
    public int DisabledCount
    {
        get => _disabledCount;
        private set => SetProperty(ref _disabledCount, value);
    }

    /// <summary>Currently active filter mode: all, loaded, or disabled.</summary>
    public string ActiveFilter
    {
        get => _activeFilter;
        private set
        {
            if (SetProperty(ref _activeFilter, value))
            {
                OnPropertyChanged(nameof(IsFilterAll));
                OnPropertyChanged(nameof(IsFilterLoaded));
                OnPropertyChanged(nameof(IsFilterDisabled));
                ApplyFilterAndSort();
            }
        }
    }

    public bool IsFilterAll => _activeFilter == "all";
    public bool IsFilterLoaded => _activeFilter == "loaded";
    public bool IsFilterDisabled => _activeFilter == "disabled";

    /// <summary>Current sort mode: name or status.</summary>
    public string ActiveSortMode
    {
        get => _activeSortMode;
        private set { if (SetProperty(ref _activeSortMode, value)) ApplyFilterAndSort(); }
    }

    /// <summary>True when IxvelorBundles collection is non-empty — drives the section visibility in XAML.</summary>
    public bool HasIxvelorBundles => IxvelorBundles.Count > 0;

    /// <summary>True when OtherBundles collection is non-empty — drives the section visibility in XAML.</summary>
    public bool HasOtherBundles => OtherBundles.Count > 0;

    // ── Commands ─────────────────────────────────────────────────────────────

    /// <summary>Triggers a fresh scan of ApplicationPlugins.</summary>
    public ICommand RefreshCommand { get; }

    /// <summary>Toggles the autoload state for the selected bundle (parameter: BundleItemViewModel).</summary>
    public ICommand ToggleAutoloadCommand { get; }

    /// <summary>Loads the selected bundle into the current session (parameter: BundleItemViewModel).</summary>
    public ICommand LoadBundleCommand { get; }

    /// <summary>Opens the bundle folder in Windows Explorer (parameter: BundleItemViewModel).</summary>
    public ICommand OpenFolderCommand { get; }

    /// <summary>Opens the Application Plugins folder in Windows Explorer.</summary>
    public ICommand OpenAppPluginsFolderCommand { get; }

    /// <summary>Sets the active filter (parameter: string — "all", "loaded", or "disabled").</summary>
    public ICommand SetFilterCommand { get; }

    /// <summary>Sets the active sort mode (parameter: string — "name" or "status").</summary>
    public ICommand SetSortCommand { get; }

    /// <summary>Dismisses the current notification.</summary>
    public ICommand DismissNotificationCommand { get; }

    // ── Command implementations ───────────────────────────────────────────────

    /// <summary>Runs a fresh async scan and populates <see cref="Bundles"/>.</summary>
    public async Task RefreshAsync()
    {
        IsLoading       = true;
        ErrorMessage    = null;
        StatusMessage   = null;
        OnNotificationChanged();
        try
        {
            // Only the scan runs off the dispatcher; the collection and counters are changed
            // inside Invoke because ObservableCollection bound to WPF must be touched on the UI
            // thread.
            var result = await _scanner.ScanAsync();
            _dispatcher.Invoke(() =>
            {
                Bundles.Clear();
                foreach (var bundle in result.Bundles)
                    Bundles.Add(new BundleItemViewModel(bundle));

                TotalCount    = result.TotalCount;
                LoadedCount   = result.LoadedCount;
                // Disabled is derived as total minus enabled, e.g. 12 total and 9 enabled gives 3;
                // UpdateAggregates counts it directly instead after a toggle.
                DisabledCount = result.TotalCount - result.EnabledCount;
                // Bundles is refilled in place, so the filtered section lists must be rebuilt here
                // or they keep showing the previous scan.
                ApplyFilterAndSort();
            });
        }
        catch (OperationCanceledException) { /* cancelled — ignore */ }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(RefreshAsync));
            ShowError(Loc.GetString("Bundle_ScanErrorFmt", ex.Message));
        }
        finally
        {
            // Runs on every path, including cancellation, so the loading indicator never stays on.
            IsLoading = false;
        }
    }

    private async Task ToggleAutoloadAsync(object? parameter)
    {
        if (parameter is not BundleItemViewModel { Model: var model } item)
            return;

        // The dialog's own bundle is never toggled; the command returns without any notification.
        if (item.IsSelfBundle)
            return;   // Guard-rail (UI layer)

        // Clears any previous message and stops its timer before the toggle, so a stale status
        // cannot dismiss a newer error.
        DismissNotification();
        try
        {
            var updated = item.IsAutoloadEnabled
                ? await _scanner.DisableAutoloadAsync(model)
                : await _scanner.EnableAutoloadAsync(model);
            _dispatcher.Invoke(() =>
            {
                item.Update(updated);
                // Counters are recomputed from the item list rather than taken from a scan result,
                // because only one item changed.
                UpdateAggregates();
                // Re-run so an item that no longer matches the active filter (e.g. just re-enabled
                // under "disabled") leaves the list.
                ApplyFilterAndSort();
            });
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access and state errors carry a message meant for the user and are shown as is,
            // without being recorded.
            ShowError(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(ToggleAutoloadAsync));
            ShowError(Loc.GetString("Common_ErrorFormat", ex.Message));
        }
    }

    private async Task LoadBundleAsync(object? parameter)
    {
        if (parameter is not BundleItemViewModel item)
            return;

        DismissNotification();
        try
        {
            var result = await _scanner.LoadBundleAsync(item.Model);
            if (result.IsSuccess)
            {
                // Assumes LoadedDllPath is set whenever IsSuccess is true; only the file name is
                // shown.
                var message = result.RequiresRestartForFullInit
                    ? string.Format(Loc["Bundle_LoadedRestartFmt"], Path.GetFileName(result.LoadedDllPath!))
                    : string.Format(Loc["Bundle_LoadedFmt"], Path.GetFileName(result.LoadedDllPath!));

                ShowStatus(message);
            }
            else
            {
                ShowError(result.ErrorMessage ?? Loc["Common_UnknownError"]);
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(LoadBundleAsync));
            ShowError(Loc.GetString("Error_LoadWithMessage", ex.Message));
        }
    }

    private void OpenBundleFolder(object? parameter)
    {
        if (parameter is not BundleItemViewModel item)
            return;

        OpenFolderInExplorer(item.BundlePath);
    }

    private void OpenApplicationPluginsFolder()
    {
        OpenFolderInExplorer(BundleScanner.PlatformBundleRoot);
    }

    private void SetFilter(object? parameter)
    {
        if (parameter is not string filter)
        {
            return;
        }

        // Clicking the active filter again resets to "all"; any other string is stored as given
        // and, if unknown, behaves like "all" in ApplyFilterAndSort.
        ActiveFilter = _activeFilter == filter ? "all" : filter; // Toggle: click active pill to reset to All
    }

    private void SetSort(object? parameter)
    {
        if (parameter is not string sort)
            return;

        // Any value other than "status" sorts by name.
        ActiveSortMode = sort;
    }

    /// <summary>
    /// Rebuilds both section lists from Bundles each time; the Has* flags are raised by hand
    /// because they are computed from the collection counts.
    /// </summary>
    private void ApplyFilterAndSort()
    {
        IEnumerable<BundleItemViewModel> filtered = _activeFilter switch
        {
            "loaded" => Bundles.Where(b => b.IsLoaded),
            "disabled" => Bundles.Where(b => !b.IsAutoloadEnabled),
            _ => Bundles.AsEnumerable()
        };

        // Name comparison ignores case, so "abc" and "ABC" sort together; status mode orders by
        // StatusOrder first, then name.
        var sorted = _activeSortMode == "status"
            ? filtered.OrderBy(b => b.StatusOrder).ThenBy(b => b.DisplayName, StringComparer.OrdinalIgnoreCase)
            : filtered.OrderBy(b => b.DisplayName, StringComparer.OrdinalIgnoreCase);

        IxvelorBundles.Clear();
        OtherBundles.Clear();
        foreach (var bundle in sorted)
        {
            if (bundle.IsIxvelorPlugin)
                IxvelorBundles.Add(bundle);
            else
                OtherBundles.Add(bundle);
        }

        OnPropertyChanged(nameof(HasIxvelorBundles));
        OnPropertyChanged(nameof(HasOtherBundles));
    }

    // ── Notification ─────────────────────────────────────────────────────────

    /// <summary>Shows an error notification.</summary>
    private void ShowError(string message)
    {
        // Stopping the timer first keeps an older status timer from clearing this error after five
        // seconds.
        StopNotificationTimer();
        ErrorMessage = message;
        StatusMessage = null;
        IsErrorNotification = true;
        OnNotificationChanged();
    }

    /// <summary>Shows a success/status notification that auto-dismisses after 5 seconds.</summary>
    private void ShowStatus(string message)
    {
        StopNotificationTimer();
        StatusMessage = message;
        ErrorMessage = null;
        IsErrorNotification = false;
        OnNotificationChanged();
        // Started last, after the message is set, so the tick always dismisses the message it
        // belongs to.
        StartNotificationTimer();
    }

    private void DismissNotification()
    {
        StopNotificationTimer();
        ErrorMessage = null;
        StatusMessage = null;
        OnNotificationChanged();
    }

    private void OnNotificationChanged()
    {
        OnPropertyChanged(nameof(HasNotification));
        OnPropertyChanged(nameof(NotificationText));
    }

    private void StartNotificationTimer()
    {
        // A fresh timer each time; StopNotificationTimer drops the old one, so only one pending
        // dismissal exists.
        _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _notificationTimer.Tick += (_, _) => DismissNotification();
        _notificationTimer.Start();
    }

    private void StopNotificationTimer()
    {
        _notificationTimer?.Stop();
        _notificationTimer = null;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void UpdateAggregates()
    {
        TotalCount    = Bundles.Count;
        LoadedCount   = Bundles.Count(b => b.IsLoaded);
        DisabledCount = Bundles.Count(b => !b.IsAutoloadEnabled);
    }

    private static void OpenFolderInExplorer(string path)
    {
        try
        {
            // A missing folder is skipped quietly rather than letting the shell report an error.
            if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch { /* Silently ignore — not critical */ }
    }
}
