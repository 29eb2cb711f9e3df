using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Wpf.ViewModels;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Controls;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Страница деталей продукта - показывает подробную информацию о продукте
    /// </summary>
    public partial class ProductDetailPage : Page
    {
        private static ILogger Log() => LoggerFactory.Default.CreateLogger("ProductDetailPage");
        private Guid? _productId;
        private ProductDetails? _product;
        private IReadOnlyList<AutoCadHostCompatibility>? _compatibilityVerdicts;
        
        // API клиенты и сервисы
        private CatalogApiClient? _catalogClient;
        private InstallationApiClient? _installClient;
        private FavoritesApiClient? _favoritesClient;
        private LicenseApiClient? _licenseClient;
        private MsiInstallationService? _msiService;

        private PluginInstaller? Installer => IxveLor.Infrastructure.AppBootstrapper.TryGetService<PluginInstaller>();
        private static LocalizationService Loc => LocalizationService.Instance;
        
        // Данные
        private ProductStatusDto? _productStatus;
        private UserLicenseDto? _userLicense;
        private IReadOnlyList<UserLicenseDto>? _productLicenses;
        private System.Collections.Generic.List<PlanOption> _allPlans = new();
        private System.Collections.Generic.List<PlanOption> _purchasablePlans = new();
        private string _selectedBillingPeriod = "Monthly";
        private Guid _machineId;
        private bool _isOperationInProgress;
        private bool _isFavorite;
        private bool _isInitialized;
        private bool _isDebugExpanded;
        private DebugApiClient? _debugClient;

        // Machine registration verdict; install / repair / trial paths gate on it.
        private MachineRegistrationResult _machineRegistration = new(MachineRegistrationOutcome.NotIdentifiedYet, default, "");

        private PendingOperationQueue? _pendingQueue;

        private ProductDetailPlansLoad _plansLoad;

        /// <summary>
        /// Section to scroll to after the profile loads. Set by Initialize(productId, section);
        /// null when the page is opened directly.
        /// </summary>
        private string? _pendingSection;

        private int _screenshotIndex;

        // When the card was loaded and whether a saved copy is shown.
        private DateTime _productLoadedAtUtc;
        private bool _isStoredCard;
        private DateTime? _storedCardSavedAtUtc;

        /// <summary>
        /// Скриншоты продукта (полноразмерные URL). Пусто — секция скрыта.
        /// </summary>
        private IReadOnlyList<string> _screenshots = System.Array.Empty<string>();

        /// <summary>
        /// Ширина миниатюры стрипа (логические пункты, 16:9).
        /// </summary>
        private const int ScreenshotThumbWidth = 213;
        private const int ScreenshotThumbHeight = 120;

        /// <summary>
        /// Ширина декодирования медиа-вьюера.
        /// </summary>
        private const int ScreenshotViewerDecodeWidth = 1920;

        private const int ReviewsPreviewCount = 5;
        private const int PlansFeaturesShown = 4;
        private const int PlansFeaturesOnCardMax = 6;

        /// <summary>
        /// Асинхронные загрузки скриншотов по миниатюрам
        /// (<see cref="IxveLor.Infrastructure.Wpf.Controls.CachedIconImage"/>).
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.Windows.Controls.Image,
                IxveLor.Infrastructure.Wpf.Controls.CachedIconImage> _screenshotLoads = new();

        public ProductDetailPage()
        {
            InitializeComponent();
            // Reload on reconnect.
            Loaded += ProductDetailPage_Loaded;
            ConnectivityMonitor.Instance.StateChanged += OnConnectivityChanged;
            // The monitor is a static singleton, so the handler is removed on Unloaded; otherwise
            // the singleton would keep this page alive and keep calling into it after navigation
            // away.
            Unloaded += (_, _) => ConnectivityMonitor.Instance.StateChanged -= OnConnectivityChanged;
            // Direct purchase is online-only.
            ApplyOfflineGate(BuyMaintenanceButton);
        }

        private async void ProductDetailPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isInitialized)
                return;
            // Loaded fires on every navigation back to the page; without an id nothing can load,
            // and the _isInitialized check above keeps a revisit from reloading a card that is
            // already shown.
            if (!_productId.HasValue)
                return;
            _isInitialized = true;
            // Defer profile loading until the page is actually displayed.
            await LoadProductAsync();
        }

        /// <summary>
        /// Конструктор с ID продукта
        /// </summary>
        public ProductDetailPage(Guid productId) : this()
        {
            _productId = productId;
        }

        /// <summary>
        /// Инициализация страницы с ID продукта
        /// </summary>
        public void Initialize(Guid productId)
        {
            Initialize(productId, null);
        }

        /// <summary>
        /// Opens a product with an optional deep-link section ("purchase" → plan card,
        /// "reviews" → reviews list). The section is applied once the profile has loaded.
        /// </summary>
        public void Initialize(Guid productId, string? section)
        {
            _productId = productId;
            _pendingSection = section;
            // Clearing the flag lets the next Loaded event perform the load when the page is not
            // yet in the visual tree; when it already is, the branch below loads at once and sets
            // the flag itself so Loaded does not load a second time.
            _isInitialized = false;

            // If page is already loaded, reload data immediately
            if (IsLoaded)
            {
                _isInitialized = true;
                // The load is started without awaiting because Initialize is synchronous;
                // LoadProductAsync catches its own exceptions and shows them, so nothing escapes
                // the discarded task.
                _ = LoadProductAsync();
            }
        }

        /// <summary>
        /// Загрузка информации о продукте
        /// </summary>
        private async System.Threading.Tasks.Task LoadProductAsync()
        {
            // Guid.Empty is rejected here as well as a missing id, so a page built with a default
            // Guid shows an error instead of requesting an empty product from the catalog.
            if (!_productId.HasValue || _productId.Value == Guid.Empty)
            {
                ShowError(Loc["Error_ProductIdNotSpecified"]);
                return;
            }

            try
            {
                ShowLoading();

                // Получаем клиенты из ServiceContainer
                _catalogClient  = IxveLor.Infrastructure.AppBootstrapper.TryGetService<CatalogApiClient>();
                _installClient  = IxveLor.Infrastructure.AppBootstrapper.TryGetService<InstallationApiClient>();
                _favoritesClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<FavoritesApiClient>();
                _licenseClient  = IxveLor.Infrastructure.AppBootstrapper.TryGetService<LicenseApiClient>();
                _msiService     = IxveLor.Infrastructure.AppBootstrapper.TryGetService<MsiInstallationService>();
                _pendingQueue   = IxveLor.Infrastructure.AppBootstrapper.TryGetService<PendingOperationQueue>();
                _debugClient    = IxveLor.Infrastructure.AppBootstrapper.TryGetService<DebugApiClient>();

                // Every other client may be null and each caller checks for that, but without the
                // catalog client no card can be fetched, so this is the only service whose absence
                // stops the load.
                if (_catalogClient == null)
                {
                    ShowError(Loc["Error_ApiServerConfigureConnection"]);
                    return;
                }

                // Получаем machineId один раз в начале.
                await EnsureMachineRegisteredAsync();

                // Cache the profile card + serve it when the request fails offline.
                var viewStore = IxveLor.Infrastructure.ApiClient.OfflineViewStore.ForCurrentAccount(
                    IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("ProductDetailPage"));
                var response = await _catalogClient.GetProductByIdAsync(_productId.Value);

                if (!response.IsSuccess || response.Data == null)
                {
                    // A saved card is shown only when the store decides the failure allows it; any
                    // other error, or a missing or empty saved copy, falls through to the error
                    // message.
                    if (IxveLor.Infrastructure.ApiClient.OfflineViewStore.ShouldServeStored(response.IsSuccess, response.ErrorCode))
                    {
                        var storedCard = viewStore.Load<StoredProductCard>(StoredCardView());
                        if (storedCard?.Value?.Product != null)
                        {
                            ShowStoredProductCard(storedCard);
                            return;
                        }
                    }
                    ShowError(response.ErrorMessage ?? Loc["Product_NotFound"]);
                    return;
                }

                // The fields below are reset on every fresh server card, so a page that earlier
                // showed a saved copy stops marking the card as saved once the server answers.
                _product = response.Data;
                // A fresh server card ends any previous «saved copy» display.
                _productLoadedAtUtc = DateTime.UtcNow;
                _isStoredCard = false;
                _storedCardSavedAtUtc = null;

                // Определяем статус продукта и лицензию до заполнения деталей: план, который
                // страница предложит к покупке, зависит от того, есть ли у пользователя уже лицензия.
                await DetermineProductStatusAsync();
                // Status and license are fetched before the save so the cached card holds the same
                // status and license this request saw, and the offline view can show them later.
                await LoadUserLicenseForProductAsync();
                // Cache (including the status + license of this request).
                viewStore.Save(StoredCardView(), new StoredProductCard
                {
                    Product = _product,
                    Status = _productStatus,
                    License = _userLicense,
                });

                // Загружаем статус избранного
                await LoadFavoriteStatusAsync();
                await LoadProductPlansAsync();
                await CheckDebugModeAsync();

                // Синхронно заполняем детали (статус/лицензия/планы уже известны)
                PopulateProductDetails();
                ShowContent();

                // Отзывы — асинхронно
                LoadReviewsAsync();
                // The deep-link section is handled last, after ShowContent, so the target cards
                // are visible and the trial path can read the freshly loaded _productStatus.
                await HandlePendingSectionAsync();
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                ShowError(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
            }
        }

        /// <summary>Отзывы продукта — средняя оценка/кол-во и последние отзывы под описанием.</summary>
        private async System.Threading.Tasks.Task LoadReviewsAsync()
        {
            if (!_productId.HasValue)
                return;
            var client = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.ReviewsApiClient>();
            if (client == null) { ShowReviewsLoadFailed(); return; }
            try
            {
                // Only the first page of ReviewsPreviewCount reviews is requested; the all-reviews
                // button appears when TotalReviews is larger than the count received, e.g. 12
                // total with 5 received.
                var response = await client.GetProductReviewsAsync(_productId.Value, 1, ReviewsPreviewCount);
                if (!response.IsSuccess || response.Data == null) { ShowReviewsLoadFailed(); return; }
                var data = response.Data;
                // With zero reviews the summary is cleared rather than showing an average of
                // nothing.
                ReviewsSummaryText.Text = data.TotalReviews > 0
                    ? string.Format(Loc["Reviews_SummaryFmt"], data.AverageRating, data.TotalReviews)
                    : string.Empty;
                if (data.Reviews.Count == 0) { ShowReviewsEmpty(); return; }
                ReviewsStateText.Visibility = Visibility.Collapsed;
                ReviewsList.ItemsSource = data.Reviews.Select(ReviewCardViewModel.From).ToList();
                AllReviewsButton.Visibility = data.TotalReviews > data.Reviews.Count ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                ShowReviewsLoadFailed();
            }
            finally
            {
                // The write-review button appears only when the server allows a review.
                await UpdateWriteReviewAvailabilityAsync(client);
            }
        }

        /// <summary>
        /// «Написать отзыв» видна, только если endpoint can-review разрешает отзыв.
        /// Отказ/сбой → кнопка скрыта.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateWriteReviewAvailabilityAsync(
            IxveLor.Infrastructure.ApiClient.ReviewsApiClient client)
        {
            if (client == null || !_productId.HasValue)
                return;
            try
            {
                var response = await client.CanReviewAsync(_productId.Value);
                // The button is shown only on an explicit yes from the server; a failed request,
                // null data or a false answer all hide it.
                WriteReviewButton.Visibility = response.IsSuccess && response.Data?.CanReview == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                WriteReviewButton.Visibility = Visibility.Collapsed;
            }
        }

        private void WriteReview_Click(object sender, RoutedEventArgs e)
        {
            if (!_productId.HasValue)
                return;
            var dialog = new WriteReviewDialog(_productId.Value, _product?.Name) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
                LoadReviewsAsync();
        }

        /// <summary>«Пожаловаться» on a review card.</summary>
        private void ReportReview_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.FrameworkElement)?.DataContext is not ReviewCardViewModel review)
                return;
            var dialog = new ReportReviewDialog(review.Id) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
                ThemedMessageDialog.Show(Loc["ReviewReport_Success"], Loc["ReviewReport_Title"]);
        }

        private void ShowReviewsEmpty()
        {
            ReviewsList.ItemsSource = null;
            AllReviewsButton.Visibility = Visibility.Collapsed;
            ReviewsStateText.Text = Loc["Reviews_Empty"];
            ReviewsStateText.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            ReviewsStateText.Visibility = Visibility.Visible;
        }

        private void ShowReviewsLoadFailed()
        {
            ReviewsList.ItemsSource = null;
            AllReviewsButton.Visibility = Visibility.Collapsed;
            ReviewsStateText.Text = Loc["Reviews_LoadError"];
            ReviewsStateText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorRed");
            ReviewsStateText.Visibility = Visibility.Visible;
        }

        private void AllReviews_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadAllReviewsAsync();
        }

        private async System.Threading.Tasks.Task LoadAllReviewsAsync()
        {
            if (!_productId.HasValue)
                return;
            var client = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.ReviewsApiClient>();
            if (client == null)
            {
                Log().Warning("LoadAllReviewsAsync: ReviewsApiClient недоступен — «Показать ещё» молча ничего не сделала.");
                return;
            }
            try
            {
                // This request asks for at most 50 reviews; when there are more, the all-reviews
                // button stays visible, though pressing it again sends the same request.
                var response = await client.GetProductReviewsAsync(_productId.Value, 1, 50);
                if (response.IsSuccess && response.Data != null)
                {
                    ReviewsList.ItemsSource = response.Data.Reviews.Select(ReviewCardViewModel.From).ToList();
                    AllReviewsButton.Visibility = response.Data.TotalReviews > response.Data.Reviews.Count
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // A failure here is recorded but the list already shown is left in place.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            }
        }

        /// <summary>
        /// Performs the "Попробовать бесплатно" click when the page was opened with the
        /// "trial" section, scrolls to the plan card for "purchase" and to the reviews for "reviews".
        /// </summary>
        private async System.Threading.Tasks.Task HandlePendingSectionAsync()
        {
            var section = _pendingSection;
            // The section is cleared before it is acted on, so a later reload of the same page
            // does not scroll again or start the trial a second time.
            _pendingSection = null;
            if (string.Equals(section, "purchase", StringComparison.OrdinalIgnoreCase))
            {
                ScrollToPurchaseSection();
            }
            else if (string.Equals(section, "reviews", StringComparison.OrdinalIgnoreCase))
            {
                ScrollToReviewsSection();
            }
            else if (string.Equals(section, "trial", StringComparison.OrdinalIgnoreCase))
            {
                // The trial is started only when the status allows it; a missing status, or one
                // that forbids a trial, falls back to showing the plan card.
                if (_productStatus?.CanStartTrial == true)
                {
                    await StartTrialCoreAsync(true);
                }
                else
                {
                    ScrollToPurchaseSection();
                }
            }
        }

        private void ScrollToPurchaseSection()
        {
            try
            {
                PlansCard.BringIntoView();
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            }
        }

        private void ScrollToReviewsSection()
        {
            try
            {
                // BringIntoView once layout settles.
                Dispatcher.BeginInvoke(new Action(() => ReviewsCard.BringIntoView()), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            }
        }

        /// <summary>
        /// Ensures the machine is registered.
        ///
        /// Delegates to <see cref="MachineRegistrar"/> and captures the resulting
        /// <see cref="MachineRegistrationResult"/> so the install / repair / trial paths can gate on it.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureMachineRegisteredAsync()
        {
            // The machine is registered before the status request because
            // DetermineProductStatusAsync sends _machineId and skips the request unless the
            // registration verdict says the machine is registered.
            var result = await MachineRegistrar.RegisterAsync(_installClient);
            _machineRegistration = result;
            _machineId = _machineRegistration.MachineId;
        }

        /// <summary>
        /// Path A: trial rejected with "app too old".
        /// Offer an immediate update check; if the update checker is absent, say so honestly.
        /// </summary>
        private async System.Threading.Tasks.Task OfferAppUpdateForTrialAsync()
        {
            var checker = IxveLor.Infrastructure.DependencyInjection.ServiceContainer.Global
                .TryResolve<IxveLor.Infrastructure.Updates.AppUpdateChecker>();

            if (checker == null)
            {
                ThemedMessageDialog.Show(
                    Loc["Trial_AppTooOldNoUpdateYet"],
                    Loc["Trial_AppTooOldTitle"],
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var answer = ThemedMessageDialog.Show(
                Loc["Trial_AppTooOldQuestion"],
                Loc["Trial_AppTooOldTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes)
                return;

            await checker.CheckNowAsync();
        }

        /// <summary>
        /// Отдаёт вердикт регистрации в единый гейт MachineRegistrationNotice.
        /// </summary>
        private bool CanInstallOnThisMachine()
        {
            return MachineRegistrationNotice.EnsureRegistered(_machineRegistration);
        }

        /// <summary>
        /// Перерегистрирует машину, только если регистрация была временно недоступна (сеть).
        /// Постоянные отказы (машина заблокирована, лимит) состояние не меняют.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshTransientRegistrationAsync()
        {
            // Only a no-connection verdict is retried; a blocked machine or a reached limit stays as
            // it is, and without an install client there is nothing to retry with.
            if (_installClient is null || !_machineRegistration.IsNoConnection)
                return;
            await EnsureMachineRegisteredAsync();
        }

        // -------------------- State determination --------------------

        /// <summary>
        /// Определяет статус продукта для пользователя
        /// </summary>
        private async System.Threading.Tasks.Task DetermineProductStatusAsync()
        {
            // The status request needs a registered machine id, so it is skipped when registration
            // failed; _productStatus then keeps whatever value it had before.
            if (_installClient == null || !_productId.HasValue || _machineRegistration.IsRegistered is false)
                return;

            try
            {
                var response = await _installClient.GetProductStatusAsync(_productId.Value, _machineId);

                if (response.IsSuccess && response.Data != null)
                {
                    _productStatus = response.Data;
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                // Не критично — статус остаётся прежним
            }
        }

        /// <summary>
        /// Resolves the trial block's variant from the status in one place: the active-trial countdown
        /// and the expired-reactivation block never coexist.
        /// </summary>
        private TrialUiState ResolveTrialUiState() =>
            ProductTrialDisplay.Resolve(
                _productStatus?.TrialState,
                _productStatus?.HasActiveTrial ?? false,
                _productStatus?.CanStartTrial ?? false,
                _productStatus?.HasLicense ?? false);
    }
}
