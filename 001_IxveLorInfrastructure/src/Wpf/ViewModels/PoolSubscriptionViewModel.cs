/*
 * Loads the pool subscription status and turns it into bindable display state, with actions to
 * purchase, change, cancel, resume and pay for the pool. LoadAsync saves each successful server
 * response in an offline store and falls back to the stored copy when the server can't be used.
 * ApplyStatusAsync fills the plan, pool-entitlement and other-entitlement collections. When there
 * is no active subscription it also asks the catalog for a pool and loads that pool's purchasable
 * plans. Each action checks connectivity, drives IsLoading, ErrorMessage and InfoMessage, calls
 * the client and usually reloads through LoadAsync on success. The host supplies the confirmation
 * delegates and handles PaymentRequested to open payment.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// «Пул подписок» → «Управление подпиской»: pool subscription status, available plans
/// and pool-control actions.
/// </summary>
public class PoolSubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// Offline-store key that LoadAsync uses both to save the last successful status and to read it
    /// back on fallback. Changing it leaves previously stored data unreachable.
    /// </summary>
    private const string StatusKey = "pool-subscription-status";
    /// <summary>
    /// Passed to FailureFunnel.Record together with a per-operation tag such as "loadStatus" or
    /// "cancel".
    /// </summary>
    private const string FailureSource = "PoolSubscriptionViewModel";

    private readonly ILogger _logger = LoggerFactory.Default.CreateLogger<PoolSubscriptionViewModel>();
    private readonly PoolSubscriptionApiClient _client;
    /// <summary>
    /// Optional. When it is null, LoadPurchasablePlansAsync logs a warning and loads no purchasable
    /// plans, so a user without a subscription sees only the plans carried in the status.
    /// </summary>
    private readonly CatalogApiClient? _catalogClient;
    /// <summary>
    /// Optional. PayNowAsync falls back to AppBootstrapper.TryGetService and shows the pay-now
    /// error if neither source provides a client.
    /// </summary>
    private readonly PaymentApiClient? _payments;
    /// <summary>
    /// When null, LoadAsync asks OfflineViewStore.ForCurrentAccount for a store on every call
    /// instead of reusing one.
    /// </summary>
    private readonly OfflineViewStore? _viewStore;
    private bool _isLoading;
    private string? _errorMessage;
    private string? _infoMessage;
    private PoolSubscriptionStatusDto? _status;
    private DateTime? _storedAt;
    /// <summary>
    /// Pool found through the catalog when the user has no active subscription. PurchaseAsync uses
    /// it when Status has no PoolId. It is given a non-null value only after that pool's plans load
    /// successfully, and it is reset to null otherwise.
    /// </summary>
    private Guid? _sourcePoolId;
    /// <summary>
    /// Replaced as a whole list by LoadCoveredProductsAsync and never edited in place.
    /// </summary>
    private List<string> _coveredProductNames = new List<string>();
    /// <summary>
    /// Unfiltered other-entitlements list from the last applied status. Keeping it lets
    /// ExcludeOtherEntitlementProducts rebuild the visible list from scratch each time.
    /// </summary>
    private IReadOnlyList<OtherEntitlementClientDto> _otherEntitlements = Array.Empty<OtherEntitlementClientDto>();
    /// <summary>
    /// The default reads CurrentUserContext on every evaluation rather than once. The host can
    /// replace it through IsAccountOwner.
    /// </summary>
    private Func<bool> _isAccountOwner = () => CurrentUserContext.Current.IsAccountOwner;
    private Func<decimal, string, bool, bool, bool>? _confirmPayNow;
    /// <summary>
    /// The proration preview and its plan are set together by PreviewChangePlanAsync and cleared
    /// together by ClearProrationPreview.
    /// </summary>
    private ProrationPreviewClientDto? _proration;
    private PoolPlanClientDto? _pendingPlan;
    /// <summary>
    /// Billing period chosen for a new purchase. False means monthly, and it feeds SelectedPeriod
    /// and the per-plan price text.
    /// </summary>
    private bool _isYearlySelected;
    private Func<string, bool>? _confirmCancel;
    private Func<string, bool>? _confirmDisableAutopay;

    /// <summary>
    /// Resolves the required client from AppBootstrapper. The catalog client is optional through
    /// TryGetService, and no view store or payment client is injected here.
    /// </summary>
    public PoolSubscriptionViewModel()
        : this(AppBootstrapper.GetService<PoolSubscriptionApiClient>(), AppBootstrapper.TryGetService<CatalogApiClient>())
    {
    }

    public PoolSubscriptionViewModel(PoolSubscriptionApiClient client)
        : this(client, catalogClient: null)
    {
    }

    public PoolSubscriptionViewModel(
        PoolSubscriptionApiClient client,
        CatalogApiClient? catalogClient,
        OfflineViewStore? viewStore = null,
        PaymentApiClient? payments = null)
    {
        // The status client is the only mandatory dependency. Everything else may be null and is
        // checked where it is used.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _catalogClient = catalogClient;
        _viewStore = viewStore;
        _payments = payments;
        AvailablePlans = new ObservableCollection<PoolPlanClientDto>();
        PoolEntitlements = new ObservableCollection<PoolEntitlementRow>();
        OtherEntitlements = new ObservableCollection<OtherEntitlementClientDto>();
        // Refresh has no can-execute predicate, so it stays available offline, where LoadAsync may
        // serve stored data. The server actions below are gated on CanTryServer so their buttons
        // disable when the connectivity monitor says not to try.
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        PurchaseCommand = new AsyncRelayCommand<PoolPlanClientDto>(
            PurchaseAsync,
            _ => CanTryServer);
        CancelPendingChangeCommand = new AsyncRelayCommand(
            CancelPendingChangeAsync,
            () => CanTryServer);
        PreviewChangePlanCommand = new AsyncRelayCommand<PoolPlanClientDto>(
            PreviewChangePlanAsync,
            p => CanTryServer);
        ConfirmChangePlanCommand = new AsyncRelayCommand(
            ConfirmChangePlanAsync,
            () => CanTryServer);
        // Synchronous and ungated, so an open proration preview can be dismissed even while
        // offline.
        CancelChangePlanCommand = new RelayCommand(ClearProrationPreview);
        CancelCommand = new AsyncRelayCommand(
            CancelAsync,
            () => CanTryServer);
        // Also requires CanDisableAutopay, which depends on an account-level payment method and
        // the account-owner check.
        DisableAutopayCommand = new AsyncRelayCommand(
            DisableAutopayAsync,
            () => CanTryServer && CanDisableAutopay);
        ResumeCommand = new AsyncRelayCommand(
            ResumeAsync,
            () => CanTryServer);
        // Also requires CanPayNow, which is true only during a grace period on an account with
        // exactly one subscription.
        PayNowCommand = new AsyncRelayCommand(
            PayNowAsync,
            () => CanTryServer && CanPayNow);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is computed from the message, so it needs its own change notification whenever
        // the message changes.
        set => SetProperty(ref _errorMessage, value, () =>
        {
            OnPropertyChanged(nameof(HasError));
        });
    }

    public string? InfoMessage
    {
        get => _infoMessage;
        set => SetProperty(ref _infoMessage, value, () =>
        {
            OnPropertyChanged(nameof(HasInfo));
        });
    }

    public PoolSubscriptionStatusDto? Status
    {
        get => _status;
        set
        {
            // Every property that reads Status is re-notified here when SetProperty reports a
            // change. A new Status-derived property must be added to this list, or the view will
            // not refresh it.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(PoolName));
                OnPropertyChanged(nameof(PlanTier));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(CancelAtPeriodEnd));
                OnPropertyChanged(nameof(CurrentPeriodEnd));
                OnPropertyChanged(nameof(HasOtherEntitlements));
                OnPropertyChanged(nameof(NextBillingDate));
                OnPropertyChanged(nameof(NextBillingText));
                OnPropertyChanged(nameof(ActiveUntilText));
                OnPropertyChanged(nameof(HasActiveSubscription));
                OnPropertyChanged(nameof(Autopay));
                OnPropertyChanged(nameof(AutopayText));
                OnPropertyChanged(nameof(ShowAutopay));
                OnPropertyChanged(nameof(ShowNoAutoRenewalNotice));
                OnPropertyChanged(nameof(ShowPastDueHint));
                OnPropertyChanged(nameof(PastDueHintText));
                OnPropertyChanged(nameof(ShowPendingPlanHint));
                OnPropertyChanged(nameof(PendingPlanHintText));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(ShowPurchase));
                OnPropertyChanged(nameof(ShowNoPoolHint));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanPayNow));
                OnPropertyChanged(nameof(CanDisableAutopay));
            }
        }
    }

    /// <summary>
    /// These three collections are created once and then refilled with Clear and Add, so bindings
    /// to them stay attached across reloads.
    /// </summary>
    public ObservableCollection<PoolPlanClientDto> AvailablePlans { get; }

    public ObservableCollection<PoolEntitlementRow> PoolEntitlements { get; }

    public ObservableCollection<OtherEntitlementClientDto> OtherEntitlements { get; }

    /// <summary>
    /// Rebuilds «Другие продукты» from the last loaded status, leaving out rows whose
    /// product is in <paramref name="productIds"/>.
    /// </summary>
    public void ExcludeOtherEntitlementProducts(IEnumerable<Guid> productIds)
    {
        // Example: if the last status had products A, B and C, passing {B} shows A and C. A later
        // call with an empty set shows all three again, because each rebuild starts from
        // _otherEntitlements.
        ArgumentNullException.ThrowIfNull(productIds);
        var ids = new HashSet<Guid>(productIds);
        OtherEntitlements.Clear();
        foreach (var remaining in _otherEntitlements.Where(e => !ids.Contains(e.ProductId)))
        {
            OtherEntitlements.Add(remaining);
        }

        OnPropertyChanged(nameof(HasOtherEntitlements));
    }

    /// <summary>
    /// Joins the row names, for example "Product1, Product2". The value is computed from a
    /// collection, so ApplyStatusAsync raises its change notification explicitly after refilling.
    /// </summary>
    public string PoolEntitlementsSummary =>
        string.Join(", ", PoolEntitlements.Select(r => r.ProductName));

    /// <summary>«Товары по пулу» section is shown only when there is at least one row.</summary>
    public bool HasIncludedProducts => PoolEntitlements.Count > 0;

    /// <summary>Notes block under «Товары по пулу» is shown only when at least one note exists.</summary>
    public bool HasEntitlementsNotices => PoolEntitlements.Any(r => r.HasNotice);

    /// <summary>
    /// False when no status has been loaded yet.
    /// </summary>
    public bool HasActiveSubscription => Status?.HasActiveSubscription ?? false;

    /// <summary>Single «Автопродление» state.</summary>
    public AutopayState Autopay => AutopayDisplay.From(Status?.HasSavedPaymentMethod);

    public string AutopayText => AutopayDisplay.Text(Autopay);

    /// <summary>
    /// Autopay is hidden once the subscription is set to cancel at period end, because nothing will
    /// renew.
    /// </summary>
    public bool ShowAutopay => HasActiveSubscription && !CancelAtPeriodEnd;

    public string PoolName => Status?.PoolName ?? string.Empty;

    public string PlanTier => Status?.PlanTier ?? string.Empty;

    /// <summary>
    /// Maps known server status strings to localized text. "QuarantinedAwaitingRenewal" uses the
    /// lapsed text. Any other status is shown raw, and a null status gives an empty string.
    /// </summary>
    public string StatusText => Status?.Status switch
    {
        "Active" => LocalizationService.Instance["PoolSubscription_StatusActiveValue"],
        "PastDue" => LocalizationService.Instance["PoolSubscription_StatusPastDueValue"],
        "GracePeriod" => LocalizationService.Instance["PoolSubscription_StatusGracePeriodValue"],
        "Cancelled" => LocalizationService.Instance["PoolSubscription_StatusCancelledValue"],
        "Expired" => LocalizationService.Instance["PoolSubscription_StatusExpiredValue"],
        "QuarantinedAwaitingRenewal" => LocalizationService.Instance["PoolSubscription_StatusLapsedValue"],
        _ => Status?.Status ?? string.Empty,
    };

    public bool CancelAtPeriodEnd => Status?.CancelAtPeriodEnd ?? false;

    public bool HasOtherEntitlements => OtherEntitlements.Count > 0;

    public DateTime? CurrentPeriodEnd => Status?.CurrentPeriodEnd;

    public DateTime? NextBillingDate => Status?.NextBillingDate;

    /// <summary>
    /// Last access date: the grace-period end when the pool is past due, otherwise
    /// the end of the current period.
    /// </summary>
    public string ActiveUntilText
    {
        get
        {
            // The grace-period branch wins only when a grace end date is present. If
            // IsInGracePeriod is true but GracePeriodEnd is null, the text falls through to
            // CurrentPeriodEnd.
            if (Status is { IsInGracePeriod: true, GracePeriodEnd: { } graceEnd })
            {
                return LocalizationService.Instance.GetString(
                    "PoolSubscription_ActiveUntilGraceValue",
                    SubscriptionDates.MoscowDate(graceEnd));
            }

            return CurrentPeriodEnd is { } end
                ? LocalizationService.Instance.GetString(
                    "PoolSubscription_ActiveUntilValue",
                    SubscriptionDates.MoscowDate(end))
                : string.Empty;
        }
    }

    public string NextBillingText
    {
        get
        {
            // The date is shown only if it exists, the saved-method flag is true or unknown, the
            // subscription is not cancelling and no grace period is running. Example:
            // HasSavedPaymentMethod null, not cancelling, not in grace gives the date.
            // HasSavedPaymentMethod false gives an empty string.
            if (NextBillingDate is { } d
                && Status?.HasSavedPaymentMethod is not false && !CancelAtPeriodEnd
                && Status?.IsInGracePeriod is not true)
            {
                return LocalizationService.Instance.GetString(
                    "PoolSubscription_NextBillingValue",
                    SubscriptionDates.MoscowDate(d));
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// True when there is no saved payment method (explicit false), the subscription
    /// is not cancelled and no grace period is running.
    /// </summary>
    public bool ShowNoAutoRenewalNotice =>
        HasActiveSubscription && !CancelAtPeriodEnd && Status?.IsInGracePeriod != true
        && Status?.HasSavedPaymentMethod is false;

    public bool ShowPastDueHint => HasActiveSubscription && Status?.IsInGracePeriod == true;

    /// <summary>
    /// Visibility needs only a non-empty pending tier. The text in PendingPlanHintText also needs
    /// an effective date.
    /// </summary>
    public bool ShowPendingPlanHint => HasActiveSubscription
        && !string.IsNullOrEmpty(Status?.PendingPlanTier);

    public string PendingPlanHintText
    {
        get
        {
            // Returns an empty string unless the status has both a non-empty pending tier and an
            // effective date.
            if (Status is { PendingPlanTier: { Length: > 0 } tier, PendingPlanEffectiveAt: { } effective })
            {
                return LocalizationService.Instance.GetString(
                    "PoolSubscription_PendingPlanHintValue",
                    tier,
                    SubscriptionDates.MoscowDate(effective));
            }

            return string.Empty;
        }
    }

    public string PastDueHintText
    {
        get
        {
            // Without a grace end date there is nothing to format, so the text is empty. Whether
            // the hint is shown at all is decided separately by ShowPastDueHint.
            if (Status?.GracePeriodEnd is not { } graceEnd)
            {
                return string.Empty;
            }

            // Cancelling takes precedence over a manual payment method. The manual wording applies
            // only when HasSavedPaymentMethod is explicitly false, while null or true uses the
            // general wording.
            var key = CancelAtPeriodEnd
                ? "PoolSubscription_PastDueHint_Cancelled"
                : Status?.HasSavedPaymentMethod == false
                    ? "PoolSubscription_PastDueHint_Manual"
                    : "PoolSubscription_PastDueHint";
            return LocalizationService.Instance.GetString(
                key,
                SubscriptionDates.MoscowDate(graceEnd));
        }
    }

    /// <summary>
    /// Whether to show the inline error block. Tied to the message content, so an
    /// empty <c>ErrorMessage</c> doesn't render an empty banner.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Info banner visibility — mirrors <see cref="HasError"/>.</summary>
    public bool HasInfo => !string.IsNullOrEmpty(InfoMessage);

    /// <summary>Time the shown data was stored offline. <c>null</c> = свежие данные с сервера.</summary>
    public DateTime? StoredAt
    {
        get => _storedAt;
        // Only LoadAsync assigns this. It clears the value before each load and sets it after
        // applying stored data, which keeps IsStored in step.
        private set => SetProperty(ref _storedAt, value, () => OnPropertyChanged(nameof(IsStored)));
    }

    public bool IsStored => StoredAt.HasValue;

    public bool CanCancel => HasActiveSubscription && !CancelAtPeriodEnd;

    /// <summary>
    /// Disabling autopay affects the saved payment method of the whole account, so it
    /// is offered to account owners only. <see cref="IsAccountOwner"/> is the View-wired seam.
    /// </summary>
    public bool CanDisableAutopay =>
        (Status?.AccountHasSavedPaymentMethod ?? false) && IsAccountOwner();

    /// <summary>
    /// The delegate is invoked each time CanDisableAutopay is read, so the View can wire any
    /// ownership check.
    /// </summary>
    public Func<bool> IsAccountOwner
    {
        get => _isAccountOwner;
        set => _isAccountOwner = value;
    }

    /// <summary>True when cancelled but still inside the paid period (resume is possible).</summary>
    public bool CanResume => HasActiveSubscription && CancelAtPeriodEnd && Status?.IsInGracePeriod != true;

    /// <summary>
    /// True when payment failed (grace period running) and the account has a single
    /// subscription: pay now to retry.
    /// </summary>
    public bool CanPayNow => HasActiveSubscription
        && Status?.IsInGracePeriod == true
        && Status?.SubscriptionCount == 1;

    public ICommand PayNowCommand { get; }

    /// <summary>
    /// Two-step confirm for PayNow: receives
    /// <c>(amount, currency, cancelAtPeriodEnd, hasAutopay)</c>. Null disables the action.
    /// </summary>
    public Func<decimal, string, bool, bool, bool>? ConfirmPayNow
    {
        get => _confirmPayNow;
        set => _confirmPayNow = value;
    }

    /// <summary>
    /// With no active subscription, exactly one of ShowPurchase and ShowNoPoolHint is true,
    /// depending on whether any plans are loaded. With an active subscription both are false.
    /// </summary>
    public bool ShowPurchase => !HasActiveSubscription && AvailablePlans.Count > 0;

    public bool ShowNoPoolHint => !HasActiveSubscription && AvailablePlans.Count == 0;

    public bool HasCoveredProducts => _coveredProductNames.Count > 0;

    /// <summary>
    /// Empty when no covered products were loaded. Otherwise the names are joined with ", " into
    /// the localized sentence.
    /// </summary>
    public string CoveredByPerpetualText => !HasCoveredProducts
        ? string.Empty
        : LocalizationService.Instance.GetString(
            "PoolSubscription_CoveredByPerpetualValue",
            string.Join(", ", _coveredProductNames));

    public ICommand RefreshCommand { get; }

    public ICommand PurchaseCommand { get; }

    public ICommand CancelPendingChangeCommand { get; }

    public ICommand PreviewChangePlanCommand { get; }

    public ICommand ConfirmChangePlanCommand { get; }

    public ICommand CancelChangePlanCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand DisableAutopayCommand { get; }

    public ICommand ResumeCommand { get; }

    public ProrationPreviewClientDto? Proration
    {
        get => _proration;
        private set => SetProperty(ref _proration, value, () =>
        {
            OnPropertyChanged(nameof(ShowProrationPreview));
            OnPropertyChanged(nameof(ProrationAmountText));
            OnPropertyChanged(nameof(IsUpgradePreview));
            OnPropertyChanged(nameof(IsDowngradePreview));
        });
    }

    public PoolPlanClientDto? PendingPlan
    {
        get => _pendingPlan;
        private set => SetProperty(ref _pendingPlan, value, () => OnPropertyChanged(nameof(PendingPlanTier)));
    }

    /// <summary>
    /// Comes from the plan being previewed, not from Status.PendingPlanTier, which describes a
    /// change already scheduled on the server.
    /// </summary>
    public string PendingPlanTier => _pendingPlan?.PlanTier.ToString() ?? string.Empty;

    public bool ShowProrationPreview => _proration is not null;

    public bool IsYearlySelected
    {
        get => _isYearlySelected;
        set
        {
            // Plan pricing is recomputed only on an actual change, so setting the same period
            // twice does no work.
            if (SetProperty(ref _isYearlySelected, value))
            {
                OnPropertyChanged(nameof(IsMonthlySelected));
                RecomputePlanPricingForSelectedPeriod();
            }
        }
    }

    public bool IsMonthlySelected
    {
        get => !_isYearlySelected;
        set
        {
            // Setting false is ignored, so unchecking the monthly option never switches to yearly
            // on its own. Only IsYearlySelected = true does that.
            if (value)
            {
                IsYearlySelected = false;
            }
        }
    }

    /// <summary>
    /// Supplies the Period of purchase requests, so it must agree with the price text shown by
    /// RecomputePlanPricingForSelectedPeriod.
    /// </summary>
    private string SelectedPeriod() => _isYearlySelected ? PoolPeriods.Year : PoolPeriods.Month;

    /// <summary>Re-evaluates per-plan availability/price-text against the selected period.</summary>
    private void RecomputePlanPricingForSelectedPeriod()
    {
        // A snapshot is needed because Clear empties the collection. Re-adding the same updated
        // instances raises collection-change notifications, so the bound list redraws with the new
        // flags and price text.
        var snapshot = AvailablePlans.ToList();
        foreach (var plan in snapshot)
        {
            plan.IsAvailableForSelectedPeriod = _isYearlySelected ? plan.HasYearlyPrice : plan.HasMonthlyPrice;
            plan.PeriodPriceText = _isYearlySelected ? plan.YearlyPriceText : plan.MonthlyPriceText;
        }

        AvailablePlans.Clear();
        foreach (var plan in snapshot)
        {
            AvailablePlans.Add(plan);
        }
    }

    /// <summary>
    /// A change that applies at period end shows the date, or a fallback text if no period end is
    /// known. An immediate change shows the amount in N2 format under the current culture plus the
    /// currency symbol. For example, AmountDue 1234.5 shows as "1,234.50" followed by the symbol
    /// under en-US.
    /// </summary>
    public string ProrationAmountText =>
        _proration switch
        {
            null => string.Empty,
            var p when p.AppliesAtPeriodEnd => CurrentPeriodEnd is { } cpe
                ? LocalizationService.Instance.GetString(
                    "PoolSubscription_ProrationAtPeriodEnd",
                    SubscriptionDates.MoscowDate(cpe))
                : LocalizationService.Instance["PoolSubscription_ProrationAtPeriodEndFallback"],
            var p => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "{0:N2} {1}",
                p.AmountDue,
                PageHelpers.CurrencySymbol(p.Currency)),
        };

    /// <summary>
    /// The upgrade and downgrade flags are mutually exclusive, and both are false when there is no
    /// preview.
    /// </summary>
    public bool IsUpgradePreview => _proration is { AppliesAtPeriodEnd: false };

    public bool IsDowngradePreview => _proration is { AppliesAtPeriodEnd: true };

    /// <summary>
    /// Raised when a pool-plan change, purchase or pay-now needs online payment: the host
    /// must open the payment window.
    /// </summary>
    public event EventHandler<PoolPaymentRequest>? PaymentRequested;

    private async Task ApplyStatusAsync(PoolSubscriptionStatusDto status, bool hydrateCatalog)
    {
        Status = status;
        // A period other than a case-insensitive match of the yearly constant counts as monthly in
        // the loop below.
        var yearly = string.Equals(status.Period, PoolPeriods.Year, StringComparison.OrdinalIgnoreCase);
        AvailablePlans.Clear();
        foreach (var plan in status.AvailablePlans)
        {
            // A plan is current only when the status names a plan id and it matches. Only that
            // plan can offer cancelling a pending change, and only when a pending tier exists and
            // no grace period is running.
            plan.IsCurrent = status.PoolPlanId.HasValue && plan.Id == status.PoolPlanId.Value;
            plan.CanCancelPendingChange = plan.IsCurrent
                && !string.IsNullOrEmpty(status.PendingPlanTier)
                && !status.IsInGracePeriod;
            // Availability and price text follow the subscription's own billing period. "yearly" is
            // compared case-insensitively, and any other value is treated as monthly.
            plan.IsAvailableForSubscriptionPeriod = yearly ? plan.HasYearlyPrice : plan.HasMonthlyPrice;
            plan.SubscriptionPeriodPriceText = yearly ? plan.YearlyPriceText : plan.MonthlyPriceText;
            AvailablePlans.Add(plan);
        }

        // Pool entitlement rows are rebuilt from the status. The properties computed from this
        // collection are notified by hand because they don't observe it.
        PoolEntitlements.Clear();
        foreach (var entitlement in status.PoolEntitlements)
        {
            PoolEntitlements.Add(new PoolEntitlementRow(entitlement));
        }

        OnPropertyChanged(nameof(PoolEntitlementsSummary));
        OnPropertyChanged(nameof(HasIncludedProducts));
        OnPropertyChanged(nameof(HasEntitlementsNotices));

        OtherEntitlements.Clear();
        foreach (var other in status.OtherEntitlements)
        {
            OtherEntitlements.Add(other);
        }

        // Keeps the unfiltered list so a later ExcludeOtherEntitlementProducts can restore rows it
        // previously hid.
        _otherEntitlements = status.OtherEntitlements;

        // The catalog is queried only for fresh server data with no active subscription. Stored
        // data or an active subscription takes the else branch, which clears any catalog pool id
        // from an earlier load.
        if (!status.HasActiveSubscription && hydrateCatalog)
        {
            await LoadPurchasablePlansAsync().ConfigureAwait(true);
        }
        else
        {
            _sourcePoolId = null;
        }

        // Active subscription uses its own pool. Fresh data without a subscription uses the
        // catalog pool, which may be null. Stored data passes null, which clears covered products
        // without a request.
        var coveredPoolId = status.HasActiveSubscription
            ? status.PoolId
            : hydrateCatalog ? _sourcePoolId : null;
        await LoadCoveredProductsAsync(coveredPoolId).ConfigureAwait(true);

        // Raised after LoadPurchasablePlansAsync may have replaced AvailablePlans, so the purchase
        // and hint visibility reflect the final list.
        OnPropertyChanged(nameof(HasOtherEntitlements));
        OnPropertyChanged(nameof(ShowPurchase));
        OnPropertyChanged(nameof(ShowNoPoolHint));
    }

    private async Task LoadCoveredProductsAsync(Guid? poolId)
    {
        // Starts empty, so a null pool id, a failed response or an exception all clear previously
        // shown names instead of keeping them.
        var names = new List<string>();
        if (poolId is { } id)
        {
            try
            {
                var response = await _client.GetCoveredProductsAsync(id);
                if (response is { IsSuccess: true, Data: not null })
                {
                    names = response.Data.Select(p => p.ProductName).ToList();
                }
                else
                {
                    // Only logged, without an error message, because covered products are a
                    // secondary hint on the page.
                    _logger.Warning(
                        $"Covered products request failed (IsSuccess={response?.IsSuccess.ToString() ?? "null"}, ErrorCode={response?.ErrorCode ?? "none"})");
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "coveredProducts", FailureSource);
                _logger.Warning("Covered products request failed", ex);
            }
        }

        _coveredProductNames = names;
        OnPropertyChanged(nameof(HasCoveredProducts));
        OnPropertyChanged(nameof(CoveredByPerpetualText));
    }

    public async Task LoadAsync()
    {
        try
        {
            // Messages and StoredAt are reset up front, so a reload triggered by another action
            // wipes that action's messages. Callers that want to show a result set InfoMessage
            // after awaiting this method.
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;
            StoredAt = null;

            var store = _viewStore ?? OfflineViewStore.ForCurrentAccount(_logger);
            // When this runs inside another action's try block, its own finally sets IsLoading
            // false before the caller's finally does.
            var response = await _client.GetStatusAsync();
            if (response.IsSuccess && response.Data is not null)
            {
                // The fresh status is saved before it is applied, so the stored copy exists even
                // if applying it throws.
                store.Save(StatusKey, response.Data);
                await ApplyStatusAsync(response.Data, hydrateCatalog: true).ConfigureAwait(true);
            }
            else if (OfflineViewStore.ShouldServeStored(response.IsSuccess, response.ErrorCode)
                     && store.Load<PoolSubscriptionStatusDto>(StatusKey) is { Value: not null } stored)
            {
                await ApplyStatusAsync(stored.Value, hydrateCatalog: false).ConfigureAwait(true);
                // Set after applying, so IsStored reports the stored timestamp for data that is
                // already on screen.
                StoredAt = stored.SavedAt;
            }
            else
            {
                // Prefers the server's error message and uses the localized load error only when
                // the server gives none.
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_LoadError"];
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "loadStatus", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadPurchasablePlansAsync()
    {
        // Reset first, so each early return below leaves no pool id from a previous load.
        _sourcePoolId = null;
        if (_catalogClient is null)
        {
            _logger.Warning("Catalog client is not available; pool plans were not loaded");
            return;
        }

        try
        {
            var catalog = await _catalogClient.GetProductsAsync(null);
            if (!catalog.IsSuccess || catalog.Data?.Items is null)
            {
                _logger.Warning(
                    $"Catalog request for pool plans failed (IsSuccess={catalog.IsSuccess}, ErrorCode={catalog.ErrorCode ?? "none"})");
                return;
            }

            // The first catalog item that has a pool membership supplies the pool, and later ones
            // are ignored. Example: items [none, P1, P2] give P1.
            var poolId = catalog.Data.Items
                .Select(i => i.PoolMembership)
                .FirstOrDefault(m => m is not null)?.PoolId;
            // Guid.Empty is treated the same as a missing pool id.
            if (!poolId.HasValue || poolId.Value == Guid.Empty)
            {
                _logger.Warning(
                    $"No pool membership found among {catalog.Data.Items.Count} catalog products; pool plans were not loaded");
                return;
            }

            var plans = await _client.GetPlansAsync(poolId.Value);
            if (!plans.IsSuccess || plans.Data is null || plans.Data.Length == 0)
            {
                _logger.Warning(
                    $"Pool plans request failed (IsSuccess={plans.IsSuccess}, ErrorCode={plans.ErrorCode ?? "none"}, Count={plans.Data?.Length ?? 0})");
                return;
            }

            // The pool id is recorded only once its plans are available, so PurchaseAsync can fall
            // back to it only for a pool whose plans were listed.
            _sourcePoolId = poolId;
            AvailablePlans.Clear();
            foreach (var plan in plans.Data)
            {
                AvailablePlans.Add(plan);
            }

            // Catalog plans replace any plans from the status and need their per-period
            // availability and price text computed for the current toggle.
            RecomputePlanPricingForSelectedPeriod();
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "loadPlans", FailureSource);
            _sourcePoolId = null;
            _logger.Warning("Pool plans request failed", ex);
        }
    }

    public async Task PurchaseAsync(PoolPlanClientDto? plan)
    {
        // Existing subscription pool first, then the pool found through the catalog. With neither,
        // the purchase silently does nothing.
        var poolId = Status?.PoolId ?? _sourcePoolId;
        if (plan is null || !poolId.HasValue)
        {
            return;
        }

        // Refuses a plan that has no price for the chosen period, matching the availability flag
        // set by RecomputePlanPricingForSelectedPeriod.
        if (_isYearlySelected ? !plan.HasYearlyPrice : !plan.HasMonthlyPrice)
        {
            return;
        }

        var consent = ResolveConsent();
        if (!consent.Allowed)
        {
            return;
        }

        // Each attempt gets a fresh idempotency key. When no consent prompt is configured, Given
        // is null: the request carries null and the payment event receives false through
        // GetValueOrDefault.
        await RunChangePlanAsync(
            () => _client.PurchaseAsync(new PoolPurchaseRequest
            {
                PoolId = poolId.Value,
                PoolPlanId = plan.Id,
                Period = SelectedPeriod(),
                ReturnUrl = PoolSubscriptionViewModel.PoolPaymentReturnBaseUrl(),
                IdempotencyKey = PoolSubscriptionViewModel.PoolPaymentIdempotencyKey(),
                PersonalDataConsentGiven = consent.Given,
            }),
            consent.Given.GetValueOrDefault()).ConfigureAwait(true);
    }

    /// <summary>Fresh idempotency key for each payment attempt.</summary>
    private static string PoolPaymentIdempotencyKey() =>
        "pool-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// The ALREADY_HAS_SUBSCRIPTION code, compared case-insensitively, maps to the generic
    /// change-plan text and ignores the server message. Otherwise the result message is used, then
    /// the transport error, then the generic text.
    /// </summary>
    private static string ChangePlanErrorText(ApiResponse<ChangePlanResultDto> response)
    {
        if (string.Equals(
                response.Data?.ErrorCode,
                "ALREADY_HAS_SUBSCRIPTION",
                StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationService.Instance["PoolSubscription_ChangePlanError"];
        }

        return response.Data?.Message
               ?? response.ErrorMessage
               ?? LocalizationService.Instance["PoolSubscription_ChangePlanError"];
    }

    /// <summary>
    /// Purchase and plan change send this base URL unchanged, while PayNowAsync appends the order
    /// id as a query parameter.
    /// </summary>
    private static string PoolPaymentReturnBaseUrl() =>
        ConfigurationManager.Instance.Configuration.PaymentReturnBaseUrl;

    /// <summary>
    /// Needs an existing pool. ReportOffline, called last in the guard, both blocks the request and
    /// shows the offline error.
    /// </summary>
    public async Task PreviewChangePlanAsync(PoolPlanClientDto? plan)
    {
        if (plan is null || Status?.PoolId is null || ReportOffline())
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;
            // Clears the old preview before the request, so a failed preview leaves no stale
            // amount on screen.
            ClearProrationPreview();

            var response = await _client.GetProrationPreviewAsync(Status.PoolId.Value, plan.Id);
            // A non-null ErrorCode in the payload counts as failure even when the transport
            // reports success.
            if (!response.IsSuccess || response.Data is null || response.Data.ErrorCode is not null)
            {
                ErrorMessage = response.Data?.ErrorMessage
                    ?? response.ErrorMessage
                    ?? LocalizationService.Instance["PoolSubscription_ProrationError"];
                return;
            }

            // The plan is recorded only after a successful preview. ConfirmChangePlanAsync relies
            // on it being set.
            PendingPlan = plan;
            Proration = response.Data;
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "previewChangePlan", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task ConfirmChangePlanAsync()
    {
        var plan = PendingPlan;
        if (plan is null)
        {
            return;
        }

        // The preview is closed before the change runs, so it disappears even if the change then
        // fails.
        ClearProrationPreview();
        await ChangePlanAsync(plan).ConfigureAwait(true);
    }

    /// <summary>Drops any pending proration-preview state (the «Отмена» action).</summary>
    public void ClearProrationPreview()
    {
        PendingPlan = null;
        Proration = null;
    }

    /// <summary>
    /// Can also be called without a preview. It needs a pool id from the current status, and it
    /// asks for personal-data consent before calling the server.
    /// </summary>
    public async Task ChangePlanAsync(PoolPlanClientDto? plan)
    {
        if (plan is null)
        {
            return;
        }

        if (Status?.PoolId is null)
        {
            return;
        }

        var consent = ResolveConsent();
        if (!consent.Allowed)
        {
            return;
        }

        await RunChangePlanAsync(
            () => _client.ChangePlanAsync(new PoolChangePlanRequest
            {
                PoolId = Status!.PoolId!.Value,
                NewPoolPlanId = plan.Id,
                ReturnUrl = PoolSubscriptionViewModel.PoolPaymentReturnBaseUrl(),
                IdempotencyKey = PoolSubscriptionViewModel.PoolPaymentIdempotencyKey(),
                PersonalDataConsentGiven = consent.Given,
            }),
            consent.Given.GetValueOrDefault()).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the shared connectivity monitor on every access, so command can-execute predicates and
    /// ReportOffline see the current state.
    /// </summary>
    private static bool CanTryServer => ConnectivityMonitor.Instance.MayTryServer;

    /// <summary>Shows the offline error and returns true when the server can't be tried.</summary>
    private bool ReportOffline()
    {
        // Callers place this after their cheaper guards, so the offline error appears only when
        // the action would otherwise have gone ahead.
        if (CanTryServer)
        {
            return false;
        }

        ErrorMessage = LocalizationService.Instance["PoolSubscription_OfflineError"];
        return true;
    }

    /// <summary>Personal-data consent prompt before a payment; proceed on true. Null skips the prompt.</summary>
    public Func<bool>? ConfirmPersonalDataConsent { get; set; }

    /// <summary>
    /// No prompt gives (true, null). A declined prompt gives (false, null) and the caller aborts.
    /// An accepted prompt gives (true, true). Given is never false.
    /// </summary>
    private (bool Allowed, bool? Given) ResolveConsent()
    {
        var confirm = ConfirmPersonalDataConsent;
        if (confirm is null)
        {
            return (true, null);
        }

        if (!confirm())
        {
            return (false, null);
        }

        return (true, true);
    }

    /// <summary>
    /// Shared flow for purchase and plan change. It checks connectivity, calls the server and then
    /// either raises PaymentRequested, shows an error, or reloads and shows the server's message.
    /// </summary>
    private async Task RunChangePlanAsync(
        Func<Task<ApiResponse<ChangePlanResultDto>>> call,
        bool personalDataConsentGiven)
    {
        if (ReportOffline())
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;

            var response = await call();
            // Success needs both a successful transport and a result whose Success is true. A null
            // result counts as failure.
            if (!response.IsSuccess || response.Data?.Success != true)
            {
                ErrorMessage = PoolSubscriptionViewModel.ChangePlanErrorText(response);
                return;
            }

            // Payment needs both a URL and an amount. Without an amount an error is shown. With
            // one, PaymentRequested is raised with false as its fourth argument, while PayNowAsync
            // passes true. The page is not reloaded, because the host handles payment.
            if (response.Data.RequiresPayment && !string.IsNullOrEmpty(response.Data.PaymentUrl))
            {
                if (response.Data.Amount is not { } amount)
                {
                    ErrorMessage = LocalizationService.Instance["PoolSubscription_ChangePlanError"];
                    ClearProrationPreview();
                    return;
                }

                PaymentRequested?.Invoke(this, new PoolPaymentRequest(
                    response.Data.OrderId,
                    response.Data.PaymentUrl,
                    amount,
                    false,
                    personalDataConsentGiven));
                return;
            }

            // Payment required but no payment link returned: report an error instead of
            // a blank «Требуется оплата».
            if (response.Data.RequiresPayment)
            {
                ErrorMessage = LocalizationService.Instance["PoolSubscription_ChangePlanError"];
                ClearProrationPreview();
                return;
            }

            // The message is captured before LoadAsync because the reload clears InfoMessage. It
            // is set again afterwards.
            var message = response.Data.Message;
            await LoadAsync();
            InfoMessage = message;
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "changePlan", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Confirmation prompt for destructive actions (cancel); receives the MessageBox text the host should show. Returns true to proceed.</summary>
    public Func<string, bool>? ConfirmCancel
    {
        get => _confirmCancel;
        set => _confirmCancel = value;
    }

    /// <summary>Confirmation prompt for disabling autopay (receives its MessageBox text); proceed on true.</summary>
    public Func<string, bool>? ConfirmDisableAutopay
    {
        get => _confirmDisableAutopay;
        set => _confirmDisableAutopay = value;
    }

    /// <summary>
    /// Raised after autopay is disabled account-wide so the pool page can close.
    /// </summary>
    public event EventHandler? AutopayDisabledAccountWide;

    /// <summary>
    /// Requests cancellation at period end (Immediately = false), then reloads on success.
    /// </summary>
    public async Task CancelAsync()
    {
        if (Status?.PoolId is null || ReportOffline())
        {
            return;
        }

        // With no ConfirmCancel delegate, cancellation proceeds without asking.
        if (ConfirmCancel is not null)
        {
            string message;
            // During a grace period the prompt names the grace end. Otherwise the active-until
            // line is appended after a blank line when it is non-empty.
            if (Status is { IsInGracePeriod: true, GracePeriodEnd: { } graceEnd })
            {
                message = LocalizationService.Instance.GetString(
                    "PoolSubscription_ConfirmCancelGrace",
                    SubscriptionDates.MoscowDate(graceEnd));
            }
            else if (!string.IsNullOrEmpty(ActiveUntilText))
            {
                message = LocalizationService.Instance["PoolSubscription_ConfirmCancel"]
                    + Environment.NewLine + Environment.NewLine + ActiveUntilText;
            }
            else
            {
                message = LocalizationService.Instance["PoolSubscription_ConfirmCancel"];
            }

            if (!ConfirmCancel(message))
            {
                return;
            }
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var response = await _client.CancelAsync(new CancelPoolRequest
            {
                PoolId = Status!.PoolId!.Value,
                Immediately = false,
            });
            if (response.IsSuccess)
            {
                await LoadAsync();
            }
            else
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_CancelError"];
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "cancel", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task DisableAutopayAsync()
    {
        if (ReportOffline())
        {
            return;
        }

        if (ConfirmDisableAutopay is not null
            && !ConfirmDisableAutopay(LocalizationService.Instance["PoolSubscription_ConfirmDisableAutopay"]))
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;

            var response = await _client.DisableAutopayAsync();
            // A 403 is checked before the general failure test, so an account that isn't allowed
            // to disable autopay gets the dedicated message.
            if (response.StatusCode == 403)
            {
                ErrorMessage = LocalizationService.Instance["PoolSubscription_DisableAutopayForbidden"];
                return;
            }

            if (!response.IsSuccess || response.Data?.Success != true)
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_DisableAutopayError"];
                return;
            }

            await LoadAsync();
            // Zero affected subscriptions means autopay was already off and shows a different info
            // text. The account-wide event is raised after the reload and the message.
            InfoMessage = response.Data.AffectedSubscriptions == 0
                ? LocalizationService.Instance["PoolSubscription_AutopayAlreadyDisabled"]
                : LocalizationService.Instance["PoolSubscription_AutopayDisabled"];
            AutopayDisabledAccountWide?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "disableAutopay", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Cancels a scheduled plan change for the current pool and reloads on success.
    /// </summary>
    public async Task CancelPendingChangeAsync()
    {
        if (Status?.PoolId is null || ReportOffline())
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;

            var response = await _client.CancelPendingChangeAsync(Status!.PoolId!.Value);
            if (response.IsSuccess)
            {
                await LoadAsync();
                InfoMessage = LocalizationService.Instance["PoolSubscription_PendingChangeCancelled"];
            }
            else if (string.Equals(response.ErrorCode, "NO_PENDING_CHANGE", StringComparison.Ordinal))
            {
                await LoadAsync();
                InfoMessage = LocalizationService.Instance["PoolSubscription_NoPendingChange"];
            }
            else
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_CancelPendingChangeError"];
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "cancelPendingChange", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task PayNowAsync()
    {
        // CanPayNow is checked again here so a direct call outside the command still needs a grace
        // period and a single subscription.
        if (!CanPayNow || Status?.PoolId is not { } poolId || ReportOffline())
        {
            return;
        }

        var payments = _payments ?? AppBootstrapper.TryGetService<PaymentApiClient>();
        // Without a payment client or a ConfirmPayNow delegate, the pay-now error is shown before
        // any server call.
        if (payments is null || ConfirmPayNow is null)
        {
            ErrorMessage = LocalizationService.Instance["PoolSubscription_PayNowError"];
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;

            var response = await _client.PayNowAsync(poolId);
            // A 403 with no payload gets the dedicated forbidden text. A 403 that still carries
            // data falls through to the general checks.
            if (response.StatusCode == 403 && response.Data is null)
            {
                ErrorMessage = LocalizationService.Instance["PoolSubscription_PayNowForbidden"];
                return;
            }

            if (!response.IsSuccess || response.Data is null)
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_PayNowError"];
                return;
            }

            // The server creates the order first so the user can confirm the real amount and
            // currency. Declining ends the flow silently with the order unpaid.
            if (!ConfirmPayNow(
                    response.Data.Amount,
                    response.Data.Currency,
                    CancelAtPeriodEnd,
                    Status?.HasSavedPaymentMethod ?? false))
            {
                return;
            }

            var consent = ResolveConsent();
            if (!consent.Allowed)
            {
                return;
            }

            // The order id is appended to the return URL, and consent.Given ?? true sends true
            // when no consent prompt is configured.
            var returnBaseUrl = ConfigurationManager.Instance.Configuration.PaymentReturnBaseUrl;
            var payment = await payments.InitiatePaymentAsync(
                response.Data.OrderId,
                new PaymentInitiatePaymentRequest
                {
                    Provider = "default",
                    ReturnUrl = $"{returnBaseUrl}?orderId={response.Data.OrderId}",
                    PersonalDataConsentGiven = consent.Given ?? true,
                });
            if (!payment.IsSuccess || payment.Data is null || string.IsNullOrEmpty(payment.Data.ConfirmationUrl))
            {
                ErrorMessage = payment.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_PayNowError"];
                return;
            }

            // PaymentRequested uses the provider's confirmation URL and the order amount. Its
            // fourth argument is true here and false in RunChangePlanAsync.
            PaymentRequested?.Invoke(this, new PoolPaymentRequest(
                response.Data.OrderId,
                payment.Data.ConfirmationUrl,
                response.Data.Amount,
                true,
                consent.Given.GetValueOrDefault()));
        }
        catch (Exception ex)
        {
            // Failures in this method are written to the logger only and are not recorded through
            // FailureFunnel.
            _logger.Error("Pool pay-now failed: " + ex.Message);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Lifts a pending cancellation for the current pool and reloads on success. CanResume decides
    /// when the command is offered.
    /// </summary>
    public async Task ResumeAsync()
    {
        if (Status?.PoolId is null || ReportOffline())
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var response = await _client.ResumeAsync(Status!.PoolId!.Value);
            if (response.IsSuccess)
            {
                await LoadAsync();
            }
            else
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["PoolSubscription_ResumeError"];
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "resume", FailureSource);
            ErrorMessage = LocalizationService.Instance.GetString("PoolSubscription_GenericException", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
