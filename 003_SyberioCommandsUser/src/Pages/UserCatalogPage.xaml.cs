using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Threading;
using Syberio.Commands.User.Services;
using IxveLor.Contracts.Links;
using IxveLor.Contracts.Models;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;
using IxveLor.Infrastructure.Wpf.Views;
using Syberio.Commands.User.Pages;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Catalog browsing page with REAL API calls.
/// Calls /api/catalog/products with pagination, filtering, sorting, search.
/// </summary>
public partial class UserCatalogPage : Page
{
    // Shortcut to the localization singleton.
    private static LocalizationService Loc => LocalizationService.Instance;
    private CatalogViewModel? _viewModel;
    private CatalogApiClient? _catalogClient;
    private FavoritesApiClient? _favoritesClient;
    private LicenseApiClient? _licenseClient;
    private InstallationApiClient? _installClient;
    private PaymentApiClient? _paymentClient;
    private PoolSubscriptionApiClient? _poolClient;
    private IxveLor.Infrastructure.Installation.Msi.MsiInstallationService? _msiService;
    private IxveLor.Infrastructure.Installation.PendingOperationQueue? _pendingQueue;
    /// <summary>
    /// Resolved from the container on every access, so it can be null at one check and available at
    /// a later one.
    /// </summary>
    private PluginInstaller? Installer => IxveLor.Infrastructure.AppBootstrapper.TryGetService<PluginInstaller>();
    private HashSet<Guid> _favoriteProductIds = new();
    /// <summary>
    /// Holds a not-identified outcome with an empty id until registration runs. Install paths check
    /// it through EnsureRegistered.
    /// </summary>
    private MachineRegistrationResult _machineRegistration = new(
        MachineRegistrationOutcome.NotIdentifiedYet, Guid.Empty, string.Empty);
    private Guid _machineId;
    private bool _restoringFilters;
    // Shell AI: Studio-page "Find addon" hand-off prefill
    // (search box → auto-load). Both null for the plain left-nav entry.
    private Guid? _initialStudioId;
    private string? _initialSearch;
    private string? _initialStudioName;
    /// <summary>
    /// Used both to save the compat years and to rebuild the string that is compared at restore.
    /// The two must stay the same.
    /// </summary>
    private const string CompatYearsSeparator = ",";
    private bool _suppressCompatEvents;
    private Dictionary<Guid, UserLicenseDto> _licenseLookup = new();
    private IReadOnlyList<string> _compatAutoCADYears = Array.Empty<string>();
    private HashSet<Guid> _installedProductIds = new();
    private HashSet<Guid> _yourSetProductIds = new();

    // State
    private List<ProductCardViewModel> _productCards = new();
    private CatalogViewMode _currentViewMode;
    private int _currentPage = 1;
    private int _totalPages = 1;
    private readonly DispatcherTimer _searchDebounceTimer;
    private const int SearchDebounceMs = 400;
    /// <summary>Shell-search group key — см. ProfilePage.ProfileSearchGroupKey.</summary>
    public const string SearchGroupKey = "catalog";
    private bool _isLoadingProducts;
    private readonly List<string> _unavailableParts = new();
    private string? _hardwareIdDetail;

    public UserCatalogPage()
    {
        InitializeComponent();

        // Restore last chosen view mode before any data lands so the first
        // paint already lands in the right layout (otherwise we'd briefly
        // flash cards in list-only space).
        _currentViewMode = UserSettingsStorage.Instance.GetSettings().CatalogViewMode;
        ApplyViewMode(_currentViewMode);

        // Background priority lets input and rendering run ahead of the tick, so the search load
        // waits for a quiet moment.
        _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(SearchDebounceMs)
        };
        _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
        // Stopping on Unloaded keeps a pending tick from loading products into a page that is no
        // longer shown.
        Unloaded += (_, _) => _searchDebounceTimer.Stop();

        // Hooked up only once the debounce timer exists.
        SearchBox.TextChanged += SearchBox_TextChanged;

        // Initialize ViewModel with real API client
        InitializeViewModel();
    }

    /// <summary>Limit the grid to one Developer's (studio's) add-ons.
    /// The filter is applied before the first product load.</summary>
    public UserCatalogPage(Guid studioId, string? studioName) : this()
    {
        _initialStudioId = studioId;
        _initialStudioName = studioName;
    }

    /// <summary>Shell AI: open the real browsing list
    /// search-prefilled (full product card grid — NOT draft cards).</summary>
    public UserCatalogPage(string searchQuery) : this()
    {
        _initialSearch = searchQuery;
    }

    private async void InitializeViewModel()
    {
        try
        {
            // The long-lived clients live in AppBootstrapper
            // (catalog/favorites/license/installation/payment/pool-subscription);
            // this loader only builds the VM + first load; clients come from DI.
            _catalogClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<CatalogApiClient>();
            _favoritesClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<FavoritesApiClient>();
            _licenseClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<LicenseApiClient>();
            _installClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<InstallationApiClient>();
            _msiService = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.Msi.MsiInstallationService>();
            _pendingQueue = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.PendingOperationQueue>();
            _paymentClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<PaymentApiClient>();
            _poolClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<PoolSubscriptionApiClient>();

            if (_catalogClient != null)
            {
                // The catalog client is the only required service. Every other client may be null,
                // and its loader then returns early.
                _viewModel = new CatalogViewModel(_catalogClient);

                // Каждый source независимо load-bearing для правильного UI
                // контента: favorites self-gate (их нет без логина),
                // licenses → статусные бейджи и «Купить» vs «Установить»,
                // _installedProductIds → «Установлен»-state на карточках,
                // _compatAutoCADYears → CompatToggle. Catalog/categories —
                // единственный hard dependency, остальное graceful.
                await Task.WhenAll(
                    LoadFavoritesAsync(),
                    LoadUserLicensesAsync(),
                    LoadInstalledProductsAsync(),
                    LoadYourSetAsync(),
                    LoadCompatYearAsync(),
                    _viewModel.LoadCategoriesAsync());

                // Apply compat-toggle AFTER the compat list resolved — the
                // toggle hides itself when no compat year was discovered.
                ApplyCompatToggle();

                // Populate category filter
                var categoryItems = new List<ListBoxItem>
                {
                    new ListBoxItem
                    {
                        // The first item has a null Tag and stands for all categories.
                        // RestoreRememberedFilters and the reset both rely on index 0 being this
                        // item.
                        Content = IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_AllCategories"],
                        Tag = null,
                        IsSelected = true
                    }
                };

                foreach (var cat in _viewModel.Categories)
                {
                    categoryItems.Add(new ListBoxItem
                    {
                        Content = cat.Name,
                        Tag = cat.Id
                    });
                }

                // Setting ItemsSource and SelectedIndex below raises SelectionChanged on the
                // filter controls. While this flag is set those handlers return early, so
                // restoring state never writes settings back and never starts a load of its own.
                // The one load happens after the finally block.
                _restoringFilters = true;
                try
                {
                    CategoryFilter.ItemsSource = categoryItems;
                    CategoryFilter.SelectedIndex = 0;
                    RestoreRememberedFilters(categoryItems);

                    // Studio deep-link: studio filter set BEFORE the
                    // single LoadProductsAsync so only the limited result loads.
                    // Same suppressed scope as RestoreRememberedFilters, so the
                    // remember-last-filters write-through never treats this
                    // deep-link as a user choice and overwrites the real one.
                    if (_initialStudioId != null)
                    {
                        // The studio filter is set inside the restoring scope, so a deep link is
                        // never saved as the user's remembered filter.
                        _viewModel.StudioIdFilter = _initialStudioId;
                        _viewModel.StudioNameFilter = _initialStudioName;
                        ShowStudioChip(_initialStudioName ?? string.Empty);
                    }

                    // Shell AI: prefill the search box; the load below
                    // already uses the query.
                    if (!string.IsNullOrWhiteSpace(_initialSearch))
                    {
                        // Assigning the box text raises TextChanged, which restarts the debounce
                        // timer.
                        _viewModel.SearchQuery = _initialSearch;
                        SearchBox.Text = _initialSearch;
                        // The assignment above started the debounce timer;
                        // stop it so it does not fire a second, racing load.
                        _searchDebounceTimer.Stop();
                    }
                }
                finally
                {
                    _restoringFilters = false;
                }

                // Load products with the studio/search filter already applied.
                await LoadProductsAsync();
            }
            else
            {
                // A missing client is a wiring defect, not a network state.
                LoadingText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_ApiUnavailable"];
            }
        }
        catch (Exception ex)
        {
            // Any startup failure, including one in the first product load, ends with the generic
            // error text in the loading line.
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(InitializeViewModel));
            // Через LocalizationService (raw {0}-placeholder remediation)
            LoadingText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString("Common_GenericError", ex.Message);
        }
    }

    /// <summary>
    /// Evaluated on each read, so a sign-in or sign-out during the session affects the next call.
    /// Bound visibilities do not re-evaluate by themselves.
    /// </summary>
    private static bool CanCallAccountRoutes => CurrentUserContext.Current.IsAuthenticated;

    /// <summary>Without auth every favorites/license/installation
    /// route is a bare 401 shell, so hide those controls rather than let
    /// their silent failures blank the page.</summary>
    public Visibility FavoriteActionVisibility =>
        CanCallAccountRoutes ? Visibility.Visible : Visibility.Collapsed;

    private void MarkUnavailable(string partKey, string reason)
    {
        LoggerFactory.Default.CreateLogger(nameof(UserCatalogPage))
            .Info($"LGC-663 catalog part unavailable: {partKey} — {reason}");
        // Parts are stored by their localized name and added only once. Repeated failures of the
        // same part show a single entry in the warning.
        var part = Loc[partKey];
        if (!_unavailableParts.Contains(part))
        {
            _unavailableParts.Add(part);
        }

        if (PartialDataWarning != null && PartialDataWarningText != null)
        {
            // A hardware-id detail takes priority over the list of parts. Once set, the warning
            // shows only that detail, even when other parts fail later.
            PartialDataWarningText.Text = _hardwareIdDetail != null
                ? string.Format(Loc["Catalog_PartialDataHardwareIdFmt"], _hardwareIdDetail)
                : string.Format(
                    Loc["Catalog_PartialDataWarningFmt"],
                    string.Join(", ", _unavailableParts));
            PartialDataWarning.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Every favorite failure shows the same localized message. The reason is not part of it.
    /// </summary>
    private static void ReportFavoriteFailure(string? reason)
    {
        IxveLor.Infrastructure.Notifications.NotificationService.Instance
            .ShowError(Loc["Catalog_FavoriteUpdateFailed"]);
    }

    /// <summary>Loads user's favorites to show them in UI (optional feature - doesn't show error on failure)</summary>
    private async Task LoadFavoritesAsync()
    {
        if (_favoritesClient == null || !CanCallAccountRoutes) return;

        try
        {
            var result = await _favoritesClient.GetFavoritesAsync();
            if (result.IsSuccess && result.Data != null)
            {
                _favoriteProductIds = new HashSet<Guid>(result.Data.Select(f => f.ProductId));
            }
            else
            {
                // The reason goes to the log, and only the part name reaches the warning.
                MarkUnavailable("Catalog_PartFavorites", result.ErrorMessage ?? result.ErrorCode ?? "no data");
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadFavoritesAsync));
            MarkUnavailable("Catalog_PartFavorites", ex.Message);
        }
    }

    /// <summary>Loads user's licenses (products they already own) to show CTA buttons correctly</summary>
    private async Task LoadUserLicensesAsync()
    {
        if (_licenseClient == null || !CanCallAccountRoutes) return;

        try
        {
            var result = await _licenseClient.GetUserLicensesAsync();
            if (!result.IsSuccess || result.Data == null)
            {
                MarkUnavailable("Catalog_PartLicenses", result.ErrorMessage ?? result.ErrorCode ?? "no data");
                return;
            }

            // A fresh dictionary replaces the old one only after a successful call. A failed call
            // keeps the lookup from before.
            _licenseLookup = new Dictionary<Guid, UserLicenseDto>();
            foreach (var license in result.Data)
            {
                // Skip revoked/suspended licenses
                if (string.Equals(license.Status, "Revoked", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(license.Status, "Suspended", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Keep first (best) license per product
                if (!_licenseLookup.ContainsKey(license.ProductId))
                {
                    _licenseLookup[license.ProductId] = license;
                }
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadUserLicensesAsync));
            MarkUnavailable("Catalog_PartLicenses", ex.Message);
        }
    }

    /// <summary>Loads the set of product IDs the user has already installed on this machine,
    /// so the catalog card can show "Установлен" instead of "Установить".
    /// Only queried once the machine is registered.</summary>
    private async Task LoadInstalledProductsAsync()
    {
        if (_installClient == null || !CanCallAccountRoutes) return;

        try
        {
            // Shared registrar resolves the MachineId and registers
            // the machine on first run.
            var registration = await MachineRegistrar.RegisterAsync(_installClient!);
            // The registration is stored even when it failed. Install paths then see its outcome
            // and can retry a transient failure.
            _machineRegistration = registration;
            _machineId = _machineRegistration.MachineId;
            if (!registration.IsRegistered)
            {
                // Only a hardware-id failure keeps its detail for the warning text. Other outcomes
                // report just the part name.
                if (registration.Outcome == MachineRegistrationOutcome.HardwareIdUnavailable)
                {
                    _hardwareIdDetail = registration.Detail;
                }
                MarkUnavailable(
                    "Catalog_PartInstalled",
                    $"{registration.Outcome}: {registration.Detail}");
                return;
            }

            var result = await _installClient!.GetInstalledProductsAsync(registration.MachineId);
            if (result.IsSuccess && result.Data != null)
            {
                // The installed set is replaced only on success. On failure it stays empty, and
                // cards fall back to the session-local cache alone.
                _installedProductIds = CatalogInstalledDisplay.BuildInstalledIndex(result.Data);
                return;
            }

            MarkUnavailable("Catalog_PartInstalled", result.ErrorMessage ?? result.ErrorCode ?? "no data");
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadInstalledProductsAsync));
            MarkUnavailable("Catalog_PartInstalled", ex.Message);
        }
    }

    /// <summary>Load products from API with current filters</summary>
    private async Task LoadProductsAsync()
    {
        if (_viewModel == null)
            return;

        // Serialize concurrent requests — second invocation simply bails
        // out. Single-flight is enough here because dropping a stale
        // request is harmless (user's next action triggers the right load).
        if (_isLoadingProducts) return;
        _isLoadingProducts = true;

        // Show loading state
        LoadingText.Visibility = Visibility.Collapsed;
        EmptyStatePanel.Visibility = Visibility.Collapsed;
        // Both layouts are emptied before the skeleton shows, so cards from the previous filter
        // never sit next to the loading placeholders.
        ProductsList.ItemsSource = null;
        ProductsListView.ItemsSource = null;
        PaginationPanel.Visibility = Visibility.Collapsed;
        ShowSkeleton(true);

        try
        {
            // Load from real API
            await _viewModel.LoadProductsAsync();

            // Re-check the session-local install evidence on disk,
            // off the UI thread, once per load.
            var installer = Installer;
            var msiService = _msiService;
            // The probe runs on a thread-pool thread, so it gets the installer and MSI service
            // captured in locals first instead of reading page members. Installer resolves the
            // service on every access, so capturing it also pins one instance for the whole
            // re-check. The re-check has to finish before cards are built, because the
            // session-local flags below read the cache it updates.
            await Task.Run(() => SessionLocalInstallCache.Reverify(
                evidence => LocalInstallProbe.IsOnDisk(installer, msiService, evidence)));

            // The skeleton is hidden before any result is judged. Each of the three outcomes below
            // then shows its own panel.
            ShowSkeleton(false);

            // Update UI with API data
            if (_viewModel.Products.Count > 0)
            {
                _productCards = new List<ProductCardViewModel>();
                foreach (var p in _viewModel.Products)
                {
                    bool isFav = _favoriteProductIds.Contains(p.Id);
                    var card = ProductCardViewModel.ForProduct(p);
                    card.IsFavorite = isFav;
                    // A product with no licensing mode is treated as store-licensed.
                    card.LicensingMode = p.LicensingMode ?? "IxveLor";
                    card.ExternalPurchaseUrl = p.ExternalPurchaseUrl;
                    card.ExternalDownloadUrl = p.ExternalDownloadUrl;
                    // Pool badge — visible only for products available
                    // through the studio's pool subscription.
                    card.IsInPool = p.IsInPool;
                    // A pool add-on actually in the personal Set.
                    card.IsInYourSet = _yourSetProductIds.Contains(p.Id);
                    // A product in the user's set shows the set badge text in place of the
                    // server's pool badge text.
                    card.PoolBadgeText = _yourSetProductIds.Contains(p.Id)
                        ? IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_InYourSetBadge"]
                        : p.PoolBadgeText;
                    // Novelty is judged against the current UTC time on each load, so a card can
                    // lose its New mark between two loads.
                    card.IsNew = CatalogNovelty.IsNew(p.PublishedAt, DateTime.UtcNow);

                    // Mark as installed (from loaded set, falling back to the
                    // session-local install cache). IsInstalledBySessionLocalOnly
                    // marks products only the cache knows about.
                    card.IsInstalled = CatalogInstalledDisplay.IsInstalledIncludingSessionLocal(
                        _installedProductIds, p.Id, SessionLocalInstallCache.Contains(p.Id));
                    // True only when the server's installed set lacks the product and the session
                    // cache has it. A server-confirmed install never carries this flag.
                    card.IsInstalledBySessionLocalOnly =
                        !CatalogInstalledDisplay.IsInstalled(_installedProductIds, p.Id) &&
                        SessionLocalInstallCache.Contains(p.Id);

                    // Check license status for CTA button
                    ApplyLicenseStatus(card, p);

                    _productCards.Add(card);
                }

                ProductsList.ItemsSource = _productCards;
                ProductsListView.ItemsSource = _productCards;
                PublishToShellSearch();
                EmptyStatePanel.Visibility = Visibility.Collapsed;

                // Update pagination
                _currentPage = _viewModel.CurrentPage;
                _totalPages = _viewModel.TotalPages;

                if (_totalPages > 1)
                {
                    PaginationPanel.Visibility = Visibility.Visible;
                    PageInfoText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString("Catalog_PageInfo", _currentPage, _totalPages);
                    // Both buttons are bounded by the stored page numbers. The click handlers
                    // check the same bounds again.
                    PrevPageButton.IsEnabled = _currentPage > 1;
                    NextPageButton.IsEnabled = _currentPage < _totalPages;
                }
                else
                {
                    PaginationPanel.Visibility = Visibility.Collapsed;
                }
            }
            else if (_viewModel.HasError)
            {
                LoadingText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString("Catalog_LoadError", _viewModel.ErrorMessage ?? string.Empty);
                LoadingText.Visibility = Visibility.Visible;
            }
            else
            {
                EmptyStatePanel.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadProductsAsync));
            ShowSkeleton(false);
            LoadingText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString("Catalog_LoadError", ex.Message);
            LoadingText.Visibility = Visibility.Visible;
        }
        finally
        {
            _isLoadingProducts = false;
        }
    }

    /// <summary>
    /// The pulse storyboard is shared, and it is started and stopped against SkeletonPanel each
    /// time. isControllable is needed so Stop can end the forever-repeating animation.
    /// </summary>
    private void ShowSkeleton(bool show)
    {
        SkeletonPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            var sb = (System.Windows.Media.Animation.Storyboard)FindResource("SkeletonPulse");
            sb.Begin(SkeletonPanel, isControllable: true);
        }
        else
        {
            var sb = (System.Windows.Media.Animation.Storyboard)FindResource("SkeletonPulse");
            sb.Stop(SkeletonPanel);
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Stop followed by Start restarts the full 400 ms window. Typing five characters 100 ms
        // apart gives one load, 400 ms after the last key.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private async void SearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes this one-shot. A running DispatcherTimer would otherwise tick again
        // every interval.
        _searchDebounceTimer.Stop();
        if (_viewModel == null) return;

        // Re-arm instead of dropping: a debounce fired while a
        // previous LoadProductsAsync is still in flight would otherwise
        // leave the user staring at stale results. Re-arm extends the
        // wait by one debounce window — tight enough to feel responsive.
        if (_isLoadingProducts)
        {
            _searchDebounceTimer.Start();
            return;
        }

        try
        {
            // The view model always gets the box text, which may be empty. An empty query here
            // clears the search.
            _viewModel.SearchQuery = SearchBox.Text;
            _viewModel.CurrentPage = 1;
            await LoadProductsAsync();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(SearchDebounceTimer_Tick));
        }
    }

    private void ApplyLicenseStatus(ProductCardViewModel card, ProductListItem product)
    {
        // Without a license, a trial with a positive day count comes before the free badge. A free
        // product that also has a trial shows the trial text.
        if (!_licenseLookup.TryGetValue(product.Id, out var license))
        {
            // No license — show trial/free badge if applicable
            if (product.HasTrial && product.TrialDays is > 0)
            {
                var trialDays = product.TrialDays.Value;
                // The localization key gets a plural suffix chosen from the day count. Each count
                // picks the matching grammatical form.
                card.LicenseStatusText = Loc["License_TrialAvailable"] + " • " + string.Format(Loc["Installed_LicenseTrialDaysFmt" + IxveLor.Infrastructure.Localization.PluralForms.Suffix(trialDays)], trialDays);
                card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Info;
                card.LicenseBadgeVisibility = Visibility.Visible;
            }
            else if (product.IsFree)
            {
                card.LicenseStatusText = Loc["Installed_LicenseFree"];
                card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Info;
                card.LicenseBadgeVisibility = Visibility.Visible;
            }
            else
            {
                // Paid product, no license — no badge, keep "Buy" button
                card.LicenseBadgeVisibility = Visibility.Collapsed;
            }
            return;
        }

        // User owns this product — show license status and hide nothing
        // (user may want to buy another license type: subscription extension, perpetual)
        var v = LicenseTermView.Of(
            license.IsExpired,
            license.DaysRemaining,
            license.ExpiresAt,
            null /* maintenanceExpiresAt */ ,
            DateTime.UtcNow);

        // Expiry is checked before trial and billing model, so an expired trial or perpetual
        // license shows as expired.
        if (v.IsExpired)
        {
            // When a license is expired but has no end date, the expiry format gets an empty date.
            var expiryText = license.ExpiresAt.HasValue
                ? IxveLor.Infrastructure.Wpf.ViewModels.SubscriptionDates.MoscowShortDate(license.ExpiresAt.Value)
                : "";
            card.LicenseStatusText = PlanTierDisplayHelper.WithTierPrefix(
                string.Format(Loc["License_ExpiredDateFmt"], expiryText),
                license.PlanTier);
            card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Expired;
            card.LicenseBadgeVisibility = Visibility.Visible;
        }
        else if (license.IsTrial && license.TrialExpiresAt.HasValue)
        {
            // Trial-aware status line on the catalog card (end date and
            // days left) gives the user immediate context for the Buy CTA.
            var trialDaysVal = license.TrialDaysRemaining
                ?? LicenseTermView.DaysLeft(license.TrialExpiresAt.Value, DateTime.UtcNow);
            var trialExpiryText = IxveLor.Infrastructure.Wpf.ViewModels.SubscriptionDates.MoscowShortDate(license.TrialExpiresAt.Value);
            var daysText = string.Format(Loc["License_ExpiryDateDaysFmt" + IxveLor.Infrastructure.Localization.PluralForms.Suffix(trialDaysVal)], trialExpiryText, trialDaysVal);
            card.LicenseStatusText = Loc["Installed_LicenseTrial"] + " • " + daysText;
            card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Warning;
            card.LicenseBadgeVisibility = Visibility.Visible;
        }
        else if (string.Equals(license.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase))
        {
            // For perpetual licenses surface maintenance countdown when active
            if (license.IsMaintenanceActive && license.MaintenanceExpiresAt.HasValue)
            {
                // Same rule as for trials: server days first, computed days as a fallback.
                var maintDaysRaw = license.MaintenanceDaysRemaining
                    ?? LicenseTermView.DaysLeft(license.MaintenanceExpiresAt.Value, DateTime.UtcNow);
                // This date uses a fixed dd.MM.yy pattern with no time-zone conversion, unlike the
                // subscription dates formatted by SubscriptionDates.
                var maintExpiryText = license.MaintenanceExpiresAt.Value.ToString("dd.MM.yy");
                var maintDaysText = string.Format(Loc["License_ExpiryDateDaysFmt" + IxveLor.Infrastructure.Localization.PluralForms.Suffix(maintDaysRaw)], maintExpiryText, maintDaysRaw);
                card.LicenseStatusText = Loc["License_Maintenance"] + " • " + maintDaysText;
            }
            else
            {
                card.LicenseStatusText = Loc["License_Perpetual"];
            }
            // The tier prefix is added after either branch, so maintenance and plain perpetual
            // texts both carry it.
            card.LicenseStatusText = PlanTierDisplayHelper.WithTierPrefix(card.LicenseStatusText, license.PlanTier);
            card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Active;
            card.LicenseBadgeVisibility = Visibility.Visible;
        }
        else if (license.ExpiresAt.HasValue)
        {
            // A missing day count becomes 0, which also selects the zero plural form.
            var daysLeft = v.DaysRemaining.GetValueOrDefault();
            var dateText = IxveLor.Infrastructure.Wpf.ViewModels.SubscriptionDates.MoscowShortDate(license.ExpiresAt.Value);
            var formattedDays = string.Format(Loc["License_ExpiryDateDaysFmt" + IxveLor.Infrastructure.Localization.PluralForms.Suffix(daysLeft)], dateText, daysLeft);
            card.LicenseStatusText = PlanTierDisplayHelper.WithTierPrefix(
                Loc["License_Subscription"] + " • " + formattedDays,
                license.PlanTier);
            card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Active;
            card.LicenseBadgeVisibility = Visibility.Visible;
        }
        else
        {
            card.LicenseStatusText = PlanTierDisplayHelper.WithTierPrefix(
                Loc["Installed_LicenseActive"],
                license.PlanTier);
            card.LicenseBadgeTone = IxveLor.Infrastructure.Wpf.BadgeTone.Active;
            card.LicenseBadgeVisibility = Visibility.Visible;
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // An explicit search skips the debounce and always goes back to page 1.
        if (_viewModel == null) return;
        _viewModel.SearchQuery = SearchBox.Text;
        _viewModel.CurrentPage = 1;
        await LoadProductsAsync();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the search button path, so it loads at once, ahead of the pending
            // debounce tick.
            Search_Click(sender, e);
        }
    }

    // -----------------------------------------------------------------
    // Filter persistence. The chosen category, licensing mode, sort and
    // compat toggle are kept in UserSettings so they survive the page
    // being recreated.
    // -----------------------------------------------------------------

    /// <summary>Restore the remembered filter selection into the controls and the view model.</summary>
    private void RestoreRememberedFilters(IReadOnlyList<ListBoxItem> categoryItems)
    {
        if (_viewModel == null) return;
        var saved = UserSettingsStorage.Instance.GetSettings();

        // The saved sort goes through an index and back. The view model then holds exactly the
        // pair the selected combo item stands for, even when the saved values map to no exact
        // item.
        var savedIndex = CatalogSortOrder.ToIndex(saved.CatalogSortBy, saved.CatalogSortDescending);
        SortFilter.SelectedIndex = savedIndex;
        var (restoredSortBy, restoredSortDescending) = CatalogSortOrder.FromIndex(savedIndex);
        _viewModel.SortBy = restoredSortBy;
        _viewModel.SortDescending = restoredSortDescending;

        // Match the saved licensing mode to the item's Tag.
        for (int li = 0; li < LicensingModeFilter.Items.Count; li++)
        {
            var item = LicensingModeFilter.Items[li] as ComboBoxItem;
            if (item == null) continue;
            var tag = item.Tag as string ?? string.Empty;
            if (string.Equals(tag, saved.CatalogLicensingMode ?? string.Empty, StringComparison.Ordinal))
            {
                LicensingModeFilter.SelectedIndex = li;
                _viewModel.LicensingModeFilter = string.IsNullOrEmpty(saved.CatalogLicensingMode)
                    ? null
                    : saved.CatalogLicensingMode;
                break;
            }
        }

        if (saved.CatalogCategoryId is Guid savedCategory)
        {
            for (int i = 0; i < categoryItems.Count; i++)
            {
                if (categoryItems[i].Tag is Guid g && g == savedCategory)
                {
                    CategoryFilter.SelectedIndex = i;
                    _viewModel.SelectedCategoryId = savedCategory;
                    break;
                }
            }
        }

        // Compat toggle ON only when the user previously had it on AND
        // we can still resolve the same AutoCAD version(s) (the user might
        // have uninstalled AutoCAD between sessions, which would otherwise
        // produce a no-op filter server-side).
        var savedYears = string.Join(CompatYearsSeparator, _compatAutoCADYears);
        if (_compatAutoCADYears.Count > 0 &&
            string.Equals(saved.CatalogCompatYears, savedYears, StringComparison.Ordinal))
        {
            _viewModel.SetCompatAutoCADVersions(_compatAutoCADYears);
            CompatFilterToggle.IsChecked = true;
        }
    }

    /// <summary>Persist the current filter selection. Called at the end
    /// of every filter-change handler that mutates server-side params.
    /// Search query is intentionally NOT persisted — it's the user's
    /// "find something specific" gesture, not a "default view".</summary>
    private void RememberFilters()
    {
        if (_viewModel == null) return;
        var saved = UserSettingsStorage.Instance.GetSettings();
        saved.CatalogCategoryId = _viewModel.SelectedCategoryId;
        saved.CatalogLicensingMode = _viewModel.LicensingModeFilter;
        // Only a non-empty year list is saved. Null or empty stores null, which never matches at
        // restore time.
        saved.CatalogCompatYears = _viewModel.CompatAutoCADVersions is { Count: > 0 } v
            ? string.Join(CompatYearsSeparator, v)
            : null;
        // A null sort is saved as "popular", the same key the reset uses.
        saved.CatalogSortBy = _viewModel.SortBy ?? "popular";
        saved.CatalogSortDescending = _viewModel.SortDescending;
        UserSettingsStorage.Instance.SaveSettings(saved);
    }

    private async void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic selection during restore is ignored here. A null selection, such as while
        // ItemsSource is being replaced, is ignored too.
        if (_restoringFilters) return;
        if (_viewModel == null || CategoryFilter.SelectedItem == null)
            return;

        var selectedItem = CategoryFilter.SelectedItem as ListBoxItem;
        // The "all categories" item has a null Tag, so selecting it clears the category filter.
        _viewModel.SelectedCategoryId = selectedItem?.Tag as Guid?;
        _viewModel.CurrentPage = 1;
        RememberFilters();
        await LoadProductsAsync();
    }

    private void PoolBadge_Click(object sender, RoutedEventArgs e)
    {
        // В карточке вложенной кнопкой-бейджем пула клик должен
        // открывать подписку, не проваливаясь в `ProductCard_Click`.
        e.Handled = true;
        if (Window.GetWindow(this) is UserWindow window)
        {
            window.NavigateTo(UserRoute.Subscription);
        }
    }

    private async void FavoritesFilter_Changed(object sender, RoutedEventArgs e)
    {
        // Checked and Unchecked can fire while the XAML is still being set up. Acting only once
        // the page is loaded avoids a load before the view model has its first data.
        if (_viewModel == null || !IsLoaded) return;
        _viewModel.SetFavoritesOnly(FavoritesFilterToggle.IsChecked == true);
        _viewModel.CurrentPage = 1;
        await LoadProductsAsync();
    }

    /// <summary>Collect the marketing years of every AutoCAD
    /// (`PlatformToken` "AutoCAD") installed on this machine, used for the
    /// compat filter. Best-effort — empty list when detection fails; the
    /// compat toggle then just doesn't appear.</summary>
    private Task LoadCompatYearAsync()
    {
        try
        {
            // This runs synchronously on the calling thread. The Task exists only so the call can
            // join the Task.WhenAll group.
            _compatAutoCADYears = IxveLor.Infrastructure.Diagnostics.EnvironmentSnapshotCollector.ReadInstalledHosts()
                .Where(h => string.Equals(h.PlatformToken, "AutoCAD", StringComparison.OrdinalIgnoreCase))
                .Select(h => h.MarketingYear)
                .Where(y => !string.IsNullOrWhiteSpace(y))
                .Select(y => y!)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(y => y, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadCompatYearAsync));
            // Any detection failure leaves the list empty, which hides the compat toggle.
            _compatAutoCADYears = Array.Empty<string>();
        }
        return Task.CompletedTask;
    }

    /// <summary>Initialise the "Только для моего AutoCAD" toggle from the
    /// detected compat-year list. Hidden when the machine has nothing
    /// AutoCAD-shaped installed.</summary>
    private void ApplyCompatToggle()
    {
        if (CompatFilterToggle == null) return;
        // No detected AutoCAD years means the toggle is hidden, and the remembered compat filter
        // cannot be restored.
        if (_compatAutoCADYears.Count == 0)
        {
            CompatFilterToggle.Visibility = Visibility.Collapsed;
            return;
        }
        // Show the user's ACTUAL detected year.
        // Single-year host — surface "только для AutoCAD 2020";
        // multi-year hosts fall back to "для моих AutoCAD".
        if (_compatAutoCADYears is { Count: 1 } single)
        {
            var year = single[0];
            CompatFilterToggle.Content = Loc.GetString("Catalog_CompatToggleFmt", year);
            CompatFilterToggle.ToolTip = Loc.GetString("Catalog_CompatToggleHintFmt", year);
        }
        else
        {
            CompatFilterToggle.Content = IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_CompatToggleMine"];
            CompatFilterToggle.ToolTip = IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_CompatToggleMineHint"];
        }
        CompatFilterToggle.Visibility = Visibility.Visible;
    }

    private async void CompatFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null || !IsLoaded) return;
        if (_restoringFilters) return;
        // Compat changes are ignored while filters are being restored and while the reset clears
        // the toggle. Only a user click saves and reloads.
        if (_suppressCompatEvents) return;
        _viewModel.SetCompatAutoCADVersions(
            CompatFilterToggle.IsChecked == true ? _compatAutoCADYears : null);
        _viewModel.CurrentPage = 1;
        RememberFilters();
        await LoadProductsAsync();
    }

    private async void SortFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoringFilters) return;
        if (_viewModel == null || SortFilter.SelectedIndex < 0)
            return;

        var (sortBy, sortDescending) = CatalogSortOrder.FromIndex(SortFilter.SelectedIndex);
        _viewModel.SortBy = sortBy;
        _viewModel.SortDescending = sortDescending;

        RememberFilters();
        await LoadProductsAsync();
    }

    private async void LicensingModeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoringFilters) return;
        if (_viewModel == null || LicensingModeFilter.SelectedItem == null)
            return;

        var selectedItem = LicensingModeFilter.SelectedItem as ComboBoxItem;
        var mode = selectedItem?.Tag as string;
        _viewModel.LicensingModeFilter = string.IsNullOrEmpty(mode) ? null : mode;

        _viewModel.CurrentPage = 1;
        RememberFilters();
        await LoadProductsAsync();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // The bounds come from the last successful load, not from the view model, so they match
        // what the pagination panel shows.
        if (_viewModel == null || _currentPage <= 1)
            return;

        _viewModel.CurrentPage = _currentPage - 1;
        await LoadProductsAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _currentPage >= _totalPages)
            return;

        _viewModel.CurrentPage = _currentPage + 1;
        await LoadProductsAsync();
    }

    private async void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        // Reset UI — категория = «Все категории» (первый пункт).
        // _suppressCompatEvents скрывает reload пока сбрасывается compat-toggle.
        _viewModel.SetCompatAutoCADVersions(null);
        SearchBox.Text = "";
        CategoryFilter.SelectedIndex = 0;
        LicensingModeFilter.SelectedIndex = 0; // "Все типы лицензий"
        SortFilter.SelectedIndex = 0;
        // Setting IsChecked to false raises Unchecked, which would run CompatFilter_Changed. That
        // handler would save filters and load with the half-reset view model. The flag makes it
        // return early for this one assignment.
        _suppressCompatEvents = true;
        try { CompatFilterToggle.IsChecked = false; }
        finally { _suppressCompatEvents = false; }

        // Reset ViewModel filters (category default = null = все категории)
        _viewModel.SearchQuery = null;
        _viewModel.SelectedCategoryId = null; // "Все категории"
        _viewModel.LicensingModeFilter = null;
        _viewModel.SortBy = "popular";
        _viewModel.SortDescending = true;
        _viewModel.CurrentPage = 1;

        // Studio deep-link = extra filter layered atop the shown set; reset
        // must drop it too, or the grid stays limited while showing "no filter".
        ClearStudioFilterState();

        await LoadProductsAsync();
    }

    private void ClearStudioFilterState()
    {
        if (_viewModel != null)
        {
            _viewModel.StudioIdFilter = null;
            _viewModel.StudioNameFilter = null;
        }
        HideStudioChip();
    }

    // Studio deep-link chip.

    private void ShowStudioChip(string studioName)
    {
        if (StudioFilterChip == null) return;
        StudioFilterChipText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString("Catalog_FilterByDeveloperFmt", studioName);
        StudioFilterChip.Visibility = Visibility.Visible;
    }

    private void HideStudioChip()
    {
        if (StudioFilterChip != null)
            StudioFilterChip.Visibility = Visibility.Collapsed;
    }

    private async void StudioChipRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        _viewModel.CurrentPage = 1;
        // Only the studio filter is cleared here. Category, search and sort stay as they were.
        ClearStudioFilterState();
        await LoadProductsAsync();
    }

    // ------------------------------------------------------------------
    // Каталог ↔ card drill-down handlers.
    // ------------------------------------------------------------------

    /// <summary>Developer (studio) name line → that studio's catalog.</summary>
    private void DeveloperName_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;   // keep the click from reaching the card (whole card = deep link)
        // Cards with an empty studio id do nothing when the developer name is clicked.
        if (sender is Button btn && btn.Tag is ProductCardViewModel card
            && card.StudioId != Guid.Empty
            && Window.GetWindow(this) is UserWindow window)
        {
            window.NavigateToCatalogWithStudio(card.StudioId, card.StudioName);
        }
    }

    /// <summary>Open single-product page via the parent
    /// UserWindow.NavigateToProductDetail.</summary>
    private void ProductCard_Click(object sender, RoutedEventArgs e)
    {
        // The card's Tag carries the product id, so a card missing it opens nothing.
        if (sender is FrameworkElement element && element.Tag is Guid productId)
        {
            NavigateToProductDetail(productId);
        }
    }

    /// <summary>Shell-search — publish the current catalog cards so the
    /// UserWindow-hosted SearchBar can match titles & developers instantly.
    /// Clicking a result drives the same NavigateToProductDetail path the
    /// in-grid card-click uses. Silent no-op when not hosted in UserWindow
    /// (e.g. opened standalone).</summary>
    private void PublishToShellSearch()
    {
        // Outside a UserWindow, or when the window has no shell search, nothing is published.
        if (Window.GetWindow(this) is not UserWindow window) return;
        if (window.ShellSearch is not { } shellSearch) return;
        // ToList copies the cards, so the published items keep the cards of this load even after
        // _productCards is replaced by a later load.
        var snapshot = _productCards.ToList();
        shellSearch.Publish(
            SearchGroupKey,
            IxveLor.Infrastructure.Localization.LocalizationService.Instance["UserNav_SectionCatalog"],
            snapshot.Select(c => new IxveLor.Infrastructure.Wpf.ShellSearchItem(
                c.Name,
                c.Developer,
                () => window.NavigateToProductDetail(c.Id))));
    }

    private void NavigateToProductDetail(Guid productId)
    {
        // Standalone-mode (page hosted without UserWindow shell) silently no-op'ит.
        var window = Window.GetWindow(this) as UserWindow;
        // A page hosted outside a UserWindow gets a null window here, and the click does nothing.
        window?.NavigateToProductDetail(productId);
    }

    private async void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;   // keep the click from reaching the card (whole card = deep link)
        if (_favoritesClient == null || !CanCallAccountRoutes)
            return;
        if (sender is not Button button || button.Tag is not Guid productId)
            return;

        // The card is looked up by the id in the Tag. A click on a card that is no longer in the
        // current page's list does nothing.
        var card = _productCards.FirstOrDefault(c => c.Id == productId);
        if (card == null)
            return;

        try
        {
            // The button stays disabled for the whole round trip, so a double click cannot send
            // add and remove calls that race each other.
            button.IsEnabled = false;

            // The call goes by the card's current flag. The card and the id set change only after
            // the server reports success, so a failed call leaves both as they were.
            if (card.IsFavorite)
            {
                var result = await _favoritesClient.RemoveFromFavoritesAsync(productId);
                if (result.IsSuccess)
                {
                    card.IsFavorite = false;
                    _favoriteProductIds.Remove(productId);
                }
                else
                {
                    ReportFavoriteFailure(result.ErrorMessage ?? result.ErrorCode);
                }
            }
            else
            {
                var result = await _favoritesClient.AddToFavoritesAsync(productId);
                if (result.IsSuccess)
                {
                    card.IsFavorite = true;
                    _favoriteProductIds.Add(productId);
                }
                else
                {
                    ReportFavoriteFailure(result.ErrorMessage ?? result.ErrorCode);
                }
            }

            // Refresh UI - trigger property change notification
            ProductsList.ItemsSource = null;
            ProductsList.ItemsSource = _productCards;
            ProductsListView.ItemsSource = null;
            ProductsListView.ItemsSource = _productCards;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(FavoriteButton_Click));
            ReportFavoriteFailure(ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void AnySelectionChanged(object sender, RoutedEventArgs e)
    {
        // Installed cards are not counted, so the button shows only when something selected can
        // still be installed.
        var count = _productCards.Count(c => c.IsSelected && !c.IsInstalled);
        InstallSelectedButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        InstallSelectedButton.IsEnabled = count > 0;
    }

    private void SelectCheckbox_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox sits inside the card button. Marking the click handled keeps ticking it
        // from also opening the product page. Checked and Unchecked still fire, so the selection
        // count still updates.
        e.Handled = true;
    }

    private async void InstallSelected_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await InstallCardsAsync(
                _productCards.Where(c => c.IsSelected && !c.IsInstalled).ToList(),
                InstallSelectedButton);
        }
        finally
        {
            // The label is restored here and not inside InstallCardsAsync, so early returns that
            // never changed it are covered too. AnySelectionChanged then hides the button because
            // the selection was cleared.
            InstallSelectedButton.Content = Loc["Catalog_InstallSelectedBtn"];
            AnySelectionChanged(sender, e);
        }
    }

    private async void InstallCard_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button button && button.Tag is ProductCardViewModel card)
        {
            // Нет доступа (NO_ENTITLEMENT) → открыть карточку продукта на
            // вкладке покупки, а не оставлять кнопку
            // без понятного действия.
            if ((await InstallCardsAsync(new List<ProductCardViewModel> { card }, button))?
                .AnyFailureWithCode("NO_ENTITLEMENT") == true)
            {
                (Window.GetWindow(this) as UserWindow)?.NavigateToProduct(
                    card.Id, "purchase");
            }
        }
    }

    /// <summary>Shared silent batch install for the given cards.
    /// Returns the BulkOperationRunner.Outcome so the caller can act on
    /// specific failure codes (e.g. NO_ENTITLEMENT → navigate to buy).
    /// Returns null if the guard didn't proceed (no client, no account,
    /// empty selection, unregistered machine, declined confirm).</summary>
    private async Task<BulkOperationRunner.Outcome?> InstallCardsAsync(
        List<ProductCardViewModel> selected,
        Button button)
    {
        // Installing needs the install API, at least one of the plugin installer or the MSI
        // service, and a signed-in user. Any missing piece returns null, so the single-card caller
        // does not navigate.
        if (_installClient == null || (Installer == null && _msiService == null) || !CanCallAccountRoutes)
            return null;

        if (selected.Count == 0) return null;
        // A registration that failed transiently at load time is retried here. EnsureRegistered
        // then judges the fresh result rather than the stale one.
        await RefreshTransientRegistrationAsync();
        // A registration that is still missing stops the install here.
        if (!MachineRegistrationNotice.EnsureRegistered(_machineRegistration))
        {
            return null;
        }

        var confirmResult = ThemedMessageDialog.Show(
            string.Format(Loc["Catalog_InstallSelectedConfirmFmt"], selected.Count),
            Loc["Product_InstallConfirmTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Anything other than an explicit Yes, including closing the dialog, cancels the install
        // with a null result.
        if (confirmResult != MessageBoxResult.Yes) return null;

        // BulkOperationRunner handles per-item isolation and the
        // summary format.
        try
        {
            button.IsEnabled = false;
            button.Content = Loc["Product_Installing"];
            var outcome = await BulkOperationRunner.RunAsync(
                selected,
                card => card.Name,
                async (card, queuedName) => await InstallCatalogProductSilentlyAsync(card));

            var failCount = outcome.FailCount;
            var batchIcon = failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information;
            // When any item failed with PLATFORM_UPDATE_REQUIRED, the summary can offer an app
            // update check, which starts only if the prompt returns true.
            if (await BatchSummaryPrompt.ShowAsync(
                    BulkOperationRunner.SummaryText(
                        outcome,
                        Loc["Catalog_InstalledCountFmt"],
                        Loc["Catalog_InstalledPartialFmt"],
                        Loc["Updates_FailedItemLineFmt"]),
                    Loc[BatchInstallSummaryTitle.KeyFor(outcome.SuccessCount)],
                    batchIcon,
                    outcome.AnyFailureWithCode("PLATFORM_UPDATE_REQUIRED")))
            {
                await AppUpdateLauncher.CheckNowAsync();
            }

            // Selection is cleared after the run whatever the outcome, so a second click does not
            // retry the same batch.
            foreach (var selectedCard in selected) selectedCard.IsSelected = false;

            // Assigning the same list instance again is not a change to WPF, so ItemsSource is
            // cleared first. That makes both layouts rebuild their items and pick up the changed
            // card flags.
            ProductsList.ItemsSource = null;
            ProductsList.ItemsSource = _productCards;
            ProductsListView.ItemsSource = null;
            ProductsListView.ItemsSource = _productCards;

            return outcome;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>Per-card silent install. Forwards to
    /// InstallProductByIdSilentlyAsync and syncs the card-local IsInstalled flag.</summary>
    private async Task<(bool success, string? catalogCode, string? message)> InstallCatalogProductSilentlyAsync(ProductCardViewModel card)
    {
        var outcome = await InstallProductByIdSilentlyAsync(card.Id, card.Name);
        // The card is marked installed only on success. A failed card keeps its Install button.
        if (outcome.success) card.IsInstalled = true;
        return outcome;
    }

    /// <summary>Single silent install routine for catalog installs. Returns
    /// (success, catalogCode, message) so batch summary can show per-item
    /// codes. On success the product is added to the installed
    /// set. No-op if client/account is missing.</summary>
    private async Task<(bool success, string? catalogCode, string? message)> InstallProductByIdSilentlyAsync(Guid productId, string displayName)
    {
        // Without the clients or a signed-in user this reports failure with no code and no
        // message.
        if (_catalogClient == null || _installClient == null || !CanCallAccountRoutes)
            return (false, null, null);

        (bool success, string? catalogCode, string? message) result =
            await new Syberio.Commands.User.Services.ProductInstallRunner(
                _catalogClient, _installClient, _msiService, _pendingQueue, () => Installer,
                _machineRegistration, () => Window.GetWindow(this),
                () => CanCallAccountRoutes)
                .InstallSilentlyAsync(productId, displayName);
        // Adding to the installed set here means a later criterion install in the same page
        // session filters this product out. It also lets RunCriterionInstallAsync flip card flags
        // afterwards.
        if (result.success) _installedProductIds.Add(productId);
        return result;
    }

    private void InstallByCriteriaButton_Click(object sender, RoutedEventArgs e)
    {
        // Open dropdown — must belong to a Button-carrier with ContextMenu.
        if (sender is not Button btn || btn.ContextMenu == null) return;

        // Update visibility before opening. Cheap when poolClient is null
        // (returns Collapsed synchronously).
        _ = RefreshPoolMenuItemVisibilityAsync();

        // The placement target anchors the menu to the button it was opened from.
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.IsOpen = true;
    }

    // -----------------------------------------------------------------
    // «Your set» banner + catalogue bundle-offer.
    // A user with an active set sees the «Your set» banner; otherwise a
    // bundle offer is shown when one applies (BundleBannerChoice decides).
    // -----------------------------------------------------------------

    private async Task LoadYourSetAsync()
    {
        // The set ids and both banners are cleared first. Every exit path then leaves a consistent
        // state even when nothing is shown.
        _yourSetProductIds = new HashSet<Guid>();
        YourSetBanner.Visibility = Visibility.Collapsed;
        BundleOfferBanner.Visibility = Visibility.Collapsed;

        // Single selection criterion for BOTH the owned banner
        // AND the offer — the status fetch is gated through `ShouldAskStatus`.
        ApiResponse<PoolSubscriptionStatusDto>? status = null;
        if (BundleBannerChoice.ShouldAskStatus(CanCallAccountRoutes, _poolClient != null)
            && _poolClient is { } poolClient)
        {
            try { status = await poolClient.GetStatusAsync(); }
            catch (Exception ex) { IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadYourSetAsync)); }
        }

        var chosen = BundleBannerChoice.Interpret(CanCallAccountRoutes, _poolClient != null, status);

        // The owned banner needs both the choice and actual status data. Otherwise the offer path
        // runs with the same chosen state.
        if (BundleBannerChoice.ShouldShowOwned(chosen) && status?.Data is { } active)
        {
            ShowYourSet(active);
            return;
        }

        await LoadBundleOfferAsync(chosen);
    }

    /// <summary>The user has an active set: lists its add-ons and populates
    /// `_yourSetProductIds` (the card flag). Called only when
    /// `BundleBannerChoice.ShouldShowOwned(state)` is true.</summary>
    private void ShowYourSet(PoolSubscriptionStatusDto status)
    {
        // The card flag for the set comes only from the set's entitlements, not from the pool
        // badge the server sends.
        _yourSetProductIds = new HashSet<Guid>(status.PoolEntitlements.Select(e => e.ProductId));
        YourSetNameText.Text = status.PoolName ?? string.Empty;

        var items = status.PoolEntitlements
            .Select(e => e.ProductName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        YourSetItemsList.ItemsSource = items;
        YourSetItemsList.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Two-phase status: «… до <дата>» (active) or
        // «отменена, действует до <дата>» — exactly one chip at a time.
        var ownedText = status.CurrentPeriodEnd is { } ownedUntil
            ? IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                "Catalog_YourSetOwnedUntilFmt", IxveLor.Infrastructure.Wpf.ViewModels.SubscriptionDates.MoscowDate(ownedUntil))
            : IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_YourSetOwnedNoDate"];
        var cancelledText = status.CurrentPeriodEnd is { } cancelledUntil
            ? IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                "Catalog_YourSetCancelledUntilFmt", IxveLor.Infrastructure.Wpf.ViewModels.SubscriptionDates.MoscowDate(cancelledUntil))
            : IxveLor.Infrastructure.Localization.LocalizationService.Instance["Catalog_YourSetCancelledNoDate"];

        YourSetOwnedChipText.Text = ownedText;
        YourSetCancelledChipText.Text = cancelledText;
        // CancelAtPeriodEnd picks exactly one of the two chips. Both texts are filled whatever it
        // says.
        YourSetOwnedChip.Visibility = status.CancelAtPeriodEnd ? Visibility.Collapsed : Visibility.Visible;
        YourSetCancelledChip.Visibility = status.CancelAtPeriodEnd ? Visibility.Visible : Visibility.Collapsed;

        YourSetBanner.ToolTip = status.CurrentPeriodEnd is { } until
            ? IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                "Catalog_YourSetBannerFmt", status.PoolName ?? string.Empty, IxveLor.Infrastructure.Wpf.ViewModels.SubscriptionDates.MoscowDate(until))
            : IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                "Catalog_YourSetBannerNoDateFmt", status.PoolName ?? string.Empty);
        YourSetBanner.Visibility = Visibility.Visible;
    }

    /// <summary>Catalog bundle offer: loads the catalog bundles
    /// and shows the offer chosen by `BundleBannerChoice.OfferFor`, with its
    /// products and minimum monthly price.</summary>
    private async Task LoadBundleOfferAsync(BundleSubscriptionState state)
    {
        if (_catalogClient == null) return;

        CatalogBundlesClientDto? bundles = null;
        try
        {
            var result = await _catalogClient.GetBundlesAsync();
            // A failed bundle call leaves bundles null, and OfferFor decides what null means.
            if (result.IsSuccess) bundles = result.Data;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadBundleOfferAsync));
        }

        var offer = BundleBannerChoice.OfferFor(state, bundles, false);

        // No applicable offer leaves the banner collapsed, as reset at the start of
        // LoadYourSetAsync.
        if (offer == null) return;

        BundleOfferNameText.Text = offer.Name;
        BundleOfferItemsList.ItemsSource = offer.Products;
        BundleOfferItemsList.Visibility = offer.Products.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        BundleOfferPriceText.Text = offer.MinMonthlyPrice is { } price
            ? IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                "Catalog_BundleOfferPriceFmt",
                IxveLor.Infrastructure.Wpf.Helpers.PageHelpers.FormatCurrency(price))
            : string.Empty;
        // Without a minimum price the price line is hidden, not shown empty.
        BundleOfferPriceText.Visibility = offer.MinMonthlyPrice is null ? Visibility.Collapsed : Visibility.Visible;

        BundleOfferBanner.Visibility = Visibility.Visible;
    }

    private void YourSetManage_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as UserWindow)?.NavigateTo(UserRoute.Subscription);
    }

    private void BundleOfferDetails_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as UserWindow)?.NavigateTo(UserRoute.Subscription);
    }

    /// <summary>Updates bulk-install pool button visibility based on current pool status.
    /// Called every time the dropdown opens so a user buying a pool mid-session sees the option.</summary>
    private async Task RefreshPoolMenuItemVisibilityAsync()
    {
        // Signed out or without a pool client, the set option stays hidden and no request is sent.
        if (_poolClient == null || !CanCallAccountRoutes)
        {
            InstallPoolMenuItem.Visibility = Visibility.Collapsed;
            return;
        }

        var status = await _poolClient.GetStatusAsync();
        // The option shows only for a successful answer with an active subscription. A failed call
        // hides it.
        InstallPoolMenuItem.Visibility = status.IsSuccess && (status.Data?.HasActiveSubscription ?? false)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void InstallAllPurchased_Click(object sender, RoutedEventArgs e)
        => await RunCriterionInstallAsync(GetPurchasedProductsAsync);

    private async void InstallAllFree_Click(object sender, RoutedEventArgs e)
        => await RunCriterionInstallAsync(GetFreeProductsAsync);

    private async void InstallFavorites_Click(object sender, RoutedEventArgs e)
        => await RunCriterionInstallAsync(GetFavoriteProductsAsync);

    private async void InstallPool_Click(object sender, RoutedEventArgs e)
        => await RunCriterionInstallAsync(GetPoolProductsAsync);

    private async Task RefreshTransientRegistrationAsync()
    {
        if (_installClient == null ||
            !_machineRegistration.IsNoConnection)
        {
            return;
        }

        // The retried result replaces the stored registration and machine id. Later installs
        // therefore use the machine id from this attempt.
        var regResult = await MachineRegistrar.RegisterAsync(_installClient!);
        _machineRegistration = regResult;
        _machineId = _machineRegistration.MachineId;
    }

    /// <summary>Shared body for criteria-driven batch installs. Fetches candidate products via the
    /// callback, filters out already installed ones, asks the user to confirm, then
    /// installs each. Refreshes installed flags + UI afterwards.</summary>
    private async Task RunCriterionInstallAsync(Func<Task<List<(Guid Id, string Name)>>> fetchCandidates)
    {
        // Same requirements as the selection install: install API, at least one installer, and a
        // signed-in user.
        if (_installClient == null || ((Installer == null && _msiService == null) || !CanCallAccountRoutes))
            return;

        await RefreshTransientRegistrationAsync();
        if (!MachineRegistrationNotice.EnsureRegistered(_machineRegistration))
        {
            return;
        }

        // A candidate fetch that fails returns an empty list, which ends in the nothing-found
        // dialog rather than an error.
        var candidates = await fetchCandidates();

        // Surface only products the user can actually install: not already
        // installed on this machine, deduplicated by Id (server may list a
        // product twice when it lives in multiple categories).
        var toInstall = candidates
            .Where(c => !_installedProductIds.Contains(c.Id))
            .GroupBy(c => c.Id)
            .Select(g => g.First())
            .ToList();

        // Nothing left to install still gets a dialog, so an empty criterion is not a silent
        // no-op.
        if (toInstall.Count == 0)
        {
            ThemedMessageDialog.Show(
                Loc["Catalog_InstallNothingFound"],
                Loc["Product_InstallCompleteTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirm = ThemedMessageDialog.Show(
            string.Format(Loc["Catalog_InstallFoundConfirmFmt"], toInstall.Count),
            Loc["Product_InstallConfirmTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            InstallByCriteriaButton.IsEnabled = false;
            var outcome = await BulkOperationRunner.RunAsync(
                toInstall,
                item => item.Name,
                async (item, queuedName) => await InstallProductByIdSilentlyAsync(item.Id, queuedName));

            var failCount = outcome.FailCount;
            var batchIcon = failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information;
            if (await BatchSummaryPrompt.ShowAsync(
                    BulkOperationRunner.SummaryText(
                        outcome,
                        Loc["Catalog_InstalledCountFmt"],
                        Loc["Catalog_InstalledPartialFmt"],
                        Loc["Updates_FailedItemLineFmt"]),
                    Loc[BatchInstallSummaryTitle.KeyFor(outcome.SuccessCount)],
                    batchIcon,
                    outcome.AnyFailureWithCode("PLATFORM_UPDATE_REQUIRED")))
            {
                await AppUpdateLauncher.CheckNowAsync();
            }

            // Refresh installed flags from loaded cards (the shared
            // InstallProductByIdSilentlyAsync helper updates _installedProductIds, but
            // card flags need to be flipped on the loaded list).
            foreach (var card in _productCards)
            {
                if (_installedProductIds.Contains(card.Id)) card.IsInstalled = true;
            }
            ProductsList.ItemsSource = null;
            ProductsList.ItemsSource = _productCards;
            ProductsListView.ItemsSource = null;
            ProductsListView.ItemsSource = _productCards;
        }
        finally
        {
            InstallByCriteriaButton.IsEnabled = true;
        }
    }

    /// <summary>Returns the user's favorite products.</summary>
    private async Task<List<(Guid Id, string Name)>> GetFavoriteProductsAsync()
    {
        if (_favoritesClient == null || !CanCallAccountRoutes)
            return new();
        // Candidates come straight from the server, not from the ids cached on the page, so
        // favorites changed elsewhere are included.
        var result = await _favoritesClient.GetFavoritesAsync();
        if (!result.IsSuccess || result.Data == null)
            return new();
        // Favorite names come from the favorites list itself, not from the catalog.
        return result.Data
            .Select(f => (f.ProductId, f.Name))
            .ToList();
    }

    /// <summary>Returns every product the active pool covers (PoolEntitlements entry,
    /// regardless of whether the user has installed it). Caller filters out installed.</summary>
    private async Task<List<(Guid Id, string Name)>> GetPoolProductsAsync()
    {
        if (_poolClient == null || !CanCallAccountRoutes)
            return new();
        var result = await _poolClient.GetStatusAsync();
        // Without an active subscription the set yields nothing, even if entitlements are listed.
        if (!result.IsSuccess || result.Data == null || !result.Data.HasActiveSubscription)
            return new();
        return result.Data.PoolEntitlements
            // Только реально доступные к установке — записи с
            // AvailableForInstall=false отбрасываются.
            .Where(p => p.AvailableForInstall != false)
            .Select(p => (p.ProductId, p.ProductName))
            .ToList();
    }

    /// <summary>Walks the catalog API and returns every free product.</summary>
    private async Task<List<(Guid Id, string Name)>> GetFreeProductsAsync()
    {
        if (_catalogClient == null || !CanCallAccountRoutes)
            return new();
        var items = new List<(Guid Id, string Name)>();
        // totalPages starts at 1, so the first page is always requested. It is then replaced by
        // the server's count. With TotalPages = 3 the loop asks for pages 1, 2 and 3. A failed
        // page ends the walk and returns what was gathered so far.
        int page = 1, totalPages = 1;
        do
        {
            var result = await _catalogClient.GetProductsAsync(new ProductFilter
            {
                IsFreeOnly = true,
                Page = page,
                PageSize = 50
            });
            if (!result.IsSuccess || result.Data == null) break;
            items.AddRange(result.Data.Items.Select(p => (p.Id, p.Name)));
            totalPages = result.Data.TotalPages;
            page++;
        } while (page <= totalPages);
        return items;
    }

    /// <summary>Walks the user's paid orders and returns the distinct products they have access to.</summary>
    private async Task<List<(Guid Id, string Name)>> GetPurchasedProductsAsync()
    {
        if (_paymentClient == null || !CanCallAccountRoutes)
            return new();
        var items = new List<(Guid Id, string Name)>();
        // Same paging walk as for free products. A failed page stops the walk with a partial list
        // rather than an empty one.
        int page = 1, totalPages = 1;
        do
        {
            var result = await _paymentClient.GetOrdersAsync(page, 50, status: null);
            if (!result.IsSuccess || result.Data == null) break;
            items.AddRange(result.Data.Items
                .Where(o => o.ProductId != null && (o.Status == "Paid" || o.Status == "Completed"))
                .Select(o => (o.ProductId!.Value, o.ProductName)));
            totalPages = result.Data.TotalPages;
            page++;
        } while (page <= totalPages);
        return items;
    }

    private void ViewCards_Checked(object sender, RoutedEventArgs e)
        => SetViewMode(CatalogViewMode.Cards);

    private void ViewList_Checked(object sender, RoutedEventArgs e)
        => SetViewMode(CatalogViewMode.List);

    /// <summary>Toggle catalog between cards and a compact list. No page
    /// reload; both layouts bind to the same ProductCardViewModel instances
    /// so state carries forward without re-fetching.</summary>
    private void SetViewMode(CatalogViewMode mode)
    {
        // ApplyViewMode sets IsChecked on the radio buttons, which raises Checked and calls back
        // into this method. This early return stops that re-entry. It also means the constructor's
        // ApplyViewMode call never saves settings, because _currentViewMode already holds the
        // restored mode.
        if (_currentViewMode == mode) return;

        _currentViewMode = mode;
        ApplyViewMode(mode);
        var s = UserSettingsStorage.Instance.GetSettings();
        s.CatalogViewMode = mode;
        UserSettingsStorage.Instance.SaveSettings(s);
    }

    /// <summary>Apply visibility + RadioButton state for the given mode.
    /// Defensive against the view buttons not being connected yet.</summary>
    private void ApplyViewMode(CatalogViewMode mode)
    {
        bool isCards = mode == CatalogViewMode.Cards;
        ProductsList.Visibility = isCards ? Visibility.Visible : Visibility.Collapsed;
        ProductsListView.Visibility = isCards ? Visibility.Collapsed : Visibility.Visible;

        // The null checks allow this to run from the constructor before the radio buttons are
        // connected.
        if (ViewCardsButton != null) ViewCardsButton.IsChecked = isCards;
        if (ViewListButton != null) ViewListButton.IsChecked = !isCards;
    }

    // ------------------------------------------------------------------
    // External website / download links.
    // ------------------------------------------------------------------
    private void GoToWebsite_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;   // keep the click from reaching the card (whole card = deep link)
        if (sender is Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
        {
            OpenExternalUrl(url);
        }
    }

    /// <summary>Opens the external download link of the product.</summary>
    private void DownloadExternal_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
        {
            OpenExternalUrl(url);
        }
    }

    private static void OpenExternalUrl(string url)
    {
        // Only allowed links reach the OS shell. Denial
        // is explicit, not a silent drop of a valid click.
        if (!ExternalLinkPolicy.IsAllowed(url))
        {
            ThemedMessageDialog.Show(
                Loc.GetString("Common_LinkRefusedNotHttpsFmt", url),
                Loc["Common_Error"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        // Setting this environment variable to exactly "1" skips launching the browser after the
        // policy check has passed.
        if (string.Equals(
                Environment.GetEnvironmentVariable("IXVELOR_TEST_SKIP_OPEN_BROWSER"),
                "1",
                StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            // UseShellExecute must be true, because on .NET the default is false and a URL is not
            // an executable. With it, the OS opens the link in the default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A launch failure is recorded and shown to the user. The click never throws out of
            // the handler.
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(OpenExternalUrl));
            ThemedMessageDialog.Show(
                LocalizationService.Instance.GetString("Common_OpenLinkError", url),
                LocalizationService.Instance["Common_Error"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
