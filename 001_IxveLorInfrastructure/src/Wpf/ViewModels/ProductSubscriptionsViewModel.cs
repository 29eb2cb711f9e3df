/*
 * Shows the account's product subscriptions as cards and handles turning off autopay for the whole
 * account. LoadAsync merges overlapping refreshes: a call made while a load runs sets a flag and
 * gets the running task back, and LoadCoreAsync then runs one more pass. Each pass fetches status,
 * then the list, then reconciles the cards by subscription id, reusing existing cards. After that
 * it asks each card to refresh its plan options. Card payment requests are forwarded through
 * PaymentRequested. DisableAutopayAsync reloads and raises AutopayDisabledAccountWide only after
 * the server reports success.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public sealed class ProductSubscriptionsViewModel : ViewModelBase
{
    private readonly SubscriptionApiClient _client;
    private readonly PaymentApiClient? _payments;
    private readonly ILogger _log = LoggerFactory.Default.CreateLogger<ProductSubscriptionsViewModel>();
    private readonly ObservableCollection<ProductSubscriptionCardViewModel> _subscriptions = new();

    private bool _isLoading;
    private string? _errorMessage;
    private string? _infoMessage;
    private UserSubscriptionDto? _status;
    private AccountSubscriptionsDto? _lastList;
    private bool _hasLoadedSuccessfully;
    private bool _loadInProgress;
    private bool _reloadRequested;
    private bool _hasDismissableFeedback;
    /// <summary>
    /// Task of the current LoadCoreAsync. Callers arriving mid-load await this same task, which
    /// also covers the extra pass their request queued.
    /// </summary>
    private Task _inFlight = Task.CompletedTask;
    /// <summary>
    /// Reads the current user context on every call, not once at construction.
    /// </summary>
    private Func<bool> _isAccountOwner = () => CurrentUserContext.Current.IsAccountOwner;

    /// <summary>
    /// Resolves services from AppBootstrapper, and the payment client may be null.
    /// PlanOptionsSource is wired only here, so the injectable constructor leaves it null until a
    /// caller sets it.
    /// </summary>
    public ProductSubscriptionsViewModel()
        : this(
            AppBootstrapper.GetService<SubscriptionApiClient>(),
            AppBootstrapper.TryGetService<PaymentApiClient>())
    {
        PlanOptionsSource = static (productId, planCode, billingPeriod, cancellationToken) =>
            ProductPlanChangeOptions.LoadForProductAsync(
                AppBootstrapper.TryGetService<CatalogApiClient>(),
                productId,
                planCode,
                billingPeriod,
                cancellationToken);
    }

    public ProductSubscriptionsViewModel(SubscriptionApiClient client, PaymentApiClient? payments = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _payments = payments;
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        // The can-execute gate rechecks network, saved payment method and ownership each time it
        // is queried. DisableAutopayAsync repeats the checks because it is public and can be
        // called directly.
        DisableAutopayCommand = new AsyncRelayCommand(DisableAutopayAsync, () => HasNetwork && CanDisableAutopay);
    }

    private static bool HasNetwork => ConnectivityMonitor.Instance.MayTryServer;

    public ObservableCollection<ProductSubscriptionCardViewModel> Subscriptions => _subscriptions;

    public bool HasSubscriptions => Subscriptions.Count > 0;

    /// <summary>
    /// True after a successful list request with no rows — drives the empty-state shell
    /// that keeps the Subscriptions tab from looking like a dead-end.
    /// </summary>
    public bool ShowEmptyState => _hasLoadedSuccessfully && !HasSubscriptions;

    public UserSubscriptionDto? Status => _status;

    public AccountSubscriptionsDto? LastList => _lastList;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // The callback also raises HasError, so bindings on the derived flag update together with
        // the message.
        internal set => SetProperty(ref _errorMessage, value, () => OnPropertyChanged(nameof(HasError)));
    }

    public string? InfoMessage
    {
        get => _infoMessage;
        internal set => SetProperty(ref _infoMessage, value, () => OnPropertyChanged(nameof(HasInfo)));
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool HasInfo => !string.IsNullOrEmpty(InfoMessage);

    public ICommand RefreshCommand { get; }

    public ICommand DisableAutopayCommand { get; }

    /// <summary>Account-owner gate for sensitive actions. Overridable in tests.</summary>
    public Func<bool> IsAccountOwner
    {
        get => _isAccountOwner;
        set => _isAccountOwner = value;
    }

    /// <summary>
    /// False while no status has loaded, because the null-conditional yields null rather than true.
    /// </summary>
    public bool CanDisableAutopay =>
        _status?.AccountHasSavedPaymentMethod == true && IsAccountOwner();

    public Func<string, bool>? ConfirmDisableAutopay { get; set; }

    public Func<string, bool>? ConfirmCancel { get; set; }

    public Func<decimal, string, bool, bool, string, bool>? ConfirmPayNow { get; set; }

    public Func<bool>? ConfirmPersonalDataConsent { get; set; }

    public Func<Guid, string, Task<bool>>? ConfirmDespitePoolCoverage { get; set; }

    /// <summary>
    /// Loads available plan options for a product. Exposed for tests; production wiring uses the
    /// catalog service singleton set when this view model is constructed.
    /// </summary>
    public Func<Guid, string, string, CancellationToken, Task<IReadOnlyList<ProductPlanChangeOption>>>? PlanOptionsSource { get; set; }

    /// <summary>
    /// Bubbles a plan-change payment request from a card up to the shell.
    /// </summary>
    public event EventHandler<PoolPaymentRequest>? PaymentRequested;

    private void OnCardPaymentRequested(object? sender, PoolPaymentRequest e) =>
        PaymentRequested?.Invoke(sender, e);

    /// <summary>
    /// Fires after autopay is turned off account-wide, so sibling view models
    /// can refresh their autopay surface.
    /// </summary>
    public event EventHandler? AutopayDisabledAccountWide;

    /// <summary>
    /// Example: call A starts a load; call B arrives mid-pass, sets _reloadRequested and receives
    /// A's task. When the first pass ends the loop runs a second pass, and both callers complete
    /// only after it.
    /// </summary>
    public Task LoadAsync()
    {
        if (_loadInProgress)
        {
            _reloadRequested = true;
            return _inFlight;
        }

        _loadInProgress = true;
        _inFlight = LoadCoreAsync();
        return _inFlight;
    }

    private async Task LoadCoreAsync()
    {
        try
        {
            do
            {
                // Reset before each pass, so only requests arriving during this pass trigger
                // another one.
                _reloadRequested = false;
                await LoadOnceAsync();
            }
            while (_reloadRequested);
        }
        finally
        {
            // In finally so an exception escaping a pass cannot leave later LoadAsync calls stuck
            // returning the old task.
            _loadInProgress = false;
        }
    }

    private async Task LoadOnceAsync()
    {
        try
        {
            IsLoading = true;
            // Only feedback set through ApplyError is cleared here. Messages that
            // DisableAutopayAsync writes directly are not marked dismissable, so a refresh keeps
            // them.
            if (_hasDismissableFeedback)
                ClearFeedback();

            // A failed status request yields null instead of throwing, so the list request still
            // runs.
            var status = await LoadStatusAsync();
            var response = await _client.GetAccountSubscriptionsAsync(default);
            // On failure the new status is kept but _lastList and the cards stay from the previous
            // load. ShowEmptyState turns false because no successful load is recorded.
            if (!response.IsSuccess || response.Data is null)
            {
                _status = status;
                _hasLoadedSuccessfully = false;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(HasSubscriptions));
                OnPropertyChanged(nameof(ShowEmptyState));
                ApplyError(response.ErrorMessage ?? LocalizationService.Instance["Subscriptions_LoadFailed"]);
                return;
            }

            _status = status;
            _lastList = response.Data;
            _hasLoadedSuccessfully = true;
            ApplyItems();
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(LastList));
            OnPropertyChanged(nameof(HasSubscriptions));
            OnPropertyChanged(nameof(ShowEmptyState));

            // Iterates a snapshot, so a change to the collection during an await cannot break the
            // enumeration. Cards refresh one at a time, and an exception from one skips the rest
            // and lands in the catch below.
            foreach (var card in Subscriptions.ToList())
            {
                await card.RefreshPlanOptionsAsync();
            }
        }
        catch (Exception ex)
        {
            _log.Error("ProductSubscriptionsViewModel.LoadAsync failed: " + ex.Message);
            ApplyError(LocalizationService.Instance.GetString("Subscriptions_LoadError", ex.Message));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyError(string message)
    {
        ErrorMessage = message;
        _hasDismissableFeedback = true;
    }

    /// <summary>
    /// Swallows both errors and non-success responses as null. With null status CanDisableAutopay
    /// is false.
    /// </summary>
    private async Task<UserSubscriptionDto?> LoadStatusAsync()
    {
        try
        {
            var response = await _client.GetSubscriptionStatusAsync(default);
            return response.IsSuccess ? response.Data : null;
        }
        catch (Exception ex)
        {
            _log.Error("ProductSubscriptionsViewModel status load failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Only the subscription that the status describes gets a cancel-at-period-end value; items
    /// with any other id get null.
    /// </summary>
    private bool? ResolveCancelAtPeriodEnd(AccountSubscriptionItemDto item)
    {
        if (_status?.SubscriptionId != item.SubscriptionId)
            return null;
        return _status.CancelAtPeriodEnd;
    }

    private void ApplyItems()
    {
        // Keeps only rows whose Kind matches the subscription kind, ignoring case. A missing list
        // becomes empty, so every card is removed.
        var items = (_lastList?.Items ?? new List<AccountSubscriptionItemDto>())
            .Where(i => string.Equals(i.Kind, SubscriptionListKinds.Subscription, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Existing cards are looked up by id so they are reused and keep their own state, such as
        // plan-change drafts, across refreshes.
        var byId = Subscriptions.ToDictionary(c => c.SubscriptionId);
        var next = new List<ProductSubscriptionCardViewModel>(items.Count);

        foreach (var item in items)
        {
            if (byId.TryGetValue(item.SubscriptionId, out var existing))
            {
                existing.Apply(item, ResolveCancelAtPeriodEnd(item));
            }
            else
            {
                existing = new ProductSubscriptionCardViewModel(
                    _client, _payments, this, item, ResolveCancelAtPeriodEnd(item));
                // Each new card is hooked once here; cards that disappear are unhooked below so
                // they stop forwarding requests.
                existing.PaymentRequested += OnCardPaymentRequested;
            }

            next.Add(existing);
        }

        foreach (var dropped in Subscriptions.Except(next))
        {
            dropped.PaymentRequested -= OnCardPaymentRequested;
        }

        // Clearing and re-adding puts cards in server order and sends one Reset followed by one
        // Add per card.
        Subscriptions.Clear();
        foreach (var card in next)
            Subscriptions.Add(card);

        OnPropertyChanged(nameof(Subscriptions));
    }

    internal void ClearFeedback()
    {
        ErrorMessage = null;
        InfoMessage = null;
        _hasDismissableFeedback = false;
    }

    /// <summary>
    /// Returns true when another card with the same preview subscription currently holds
    /// local plan-change drafts.
    /// </summary>
    internal bool HasPlanChangeDraftOnOtherCard(ProductSubscriptionCardViewModel card)
    {
        // Requires another card with the same non-null SubjectId and a PendingPlan. Example: cards
        // A and B share SubjectId X and only B holds a PendingPlan, so this returns true for A and
        // false for B.
        return Subscriptions.Any(other =>
            !ReferenceEquals(other, card) &&
            other.SubjectId == card.SubjectId &&
            other.SubjectId.HasValue &&
            other.PendingPlan != null);
    }

    public async Task DisableAutopayAsync()
    {
        // Returns without any message when the gate fails.
        if (!CanDisableAutopay)
            return;

        if (!HasNetwork)
        {
            ErrorMessage = LocalizationService.Instance["Subscriptions_OfflineRetry"];
            return;
        }

        // With no confirmation callback set, the disable proceeds without asking.
        if (ConfirmDisableAutopay is not null)
        {
            var message = LocalizationService.Instance["Subscriptions_DisableAutopayConfirm"];
            if (!ConfirmDisableAutopay(message))
                return;
        }

        try
        {
            IsLoading = true;
            ClearFeedback();

            var response = await _client.DisableAutopayAsync();
            // A 403 is checked first so the user sees the not-owner message instead of the generic
            // failure.
            if (response.StatusCode == 403)
            {
                ErrorMessage = LocalizationService.Instance["Subscriptions_DisableAutopayNotOwner"];
                return;
            }

            // Success needs both a successful response and Success set to true in the payload.
            if (!response.IsSuccess || response.Data?.Success != true)
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["Subscriptions_DisableAutopayFailed"];
                return;
            }

            // Reloads before setting InfoMessage so the refresh cannot clear it. If a load is
            // already running, this awaits that load with another pass queued. The load's own
            // finally sets IsLoading false before this method reaches its own finally.
            await LoadAsync();
            // Zero affected subscriptions means autopay was already off, which gets its own
            // message.
            InfoMessage = response.Data.AffectedSubscriptions == 0
                ? LocalizationService.Instance["Subscriptions_AutopayAlreadyOff"]
                : LocalizationService.Instance["Subscriptions_DisableAutopayInfo"];
            AutopayDisabledAccountWide?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.Error("DisableAutopayAsync failed: " + ex.Message);
            ErrorMessage = LocalizationService.Instance.GetString("Subscriptions_DisableAutopayError", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
