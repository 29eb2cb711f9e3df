/*
 * Shows one subscription line to WPF bindings and runs its account actions against the
 * subscription API. Every display property is computed on demand from the current item and the
 * auto-charge flag, so Apply and UpdateItem swap those values and raise change notifications
 * rather than updating cached state. Each command checks connectivity in its CanExecute predicate,
 * and each action checks it again through RefuseIfOffline. A plan change takes two steps:
 * PreviewChangePlanAsync fills PendingPlan and either Proration or PreviewError, then
 * ConfirmChangePlanAsync reads those values, clears them and posts the change. The owner supplies
 * the confirmation callbacks and the plan source, receives ErrorMessage and InfoMessage, and
 * reloads the list, while payment URLs leave the card through PaymentRequested.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// Card for one subscription line: cancel, resume, pay now and plan change with proration preview. One per <c>AccountSubscriptionItemDto</c>.
/// </summary>
public sealed class ProductSubscriptionCardViewModel : ViewModelBase
{
    /// <summary>
    /// A 403 from the change-plan call that carries this code gets its own message instead of the
    /// generic forbidden text.
    /// </summary>
    private const string UpgradeNotPayableCode = "UPGRADE_NOT_PAYABLE";

    private readonly Logging.ILogger _logger = LoggerFactory.Default.CreateLogger<ProductSubscriptionCardViewModel>();
    private readonly SubscriptionApiClient _client;
    /// <summary>
    /// May be null; PayNowAsync then tries AppBootstrapper.TryGetService and reports failure if
    /// that also yields nothing.
    /// </summary>
    private readonly PaymentApiClient? _payments;
    /// <summary>
    /// Shared parent: the card reads its callbacks and plan source, writes feedback messages to it
    /// and calls its LoadAsync after successful changes.
    /// </summary>
    private readonly ProductSubscriptionsViewModel _owner;
    private readonly ObservableCollection<ProductPlanChangeOption> _availablePlans = new ObservableCollection<ProductPlanChangeOption>();
    /// <summary>
    /// The source of every display property; it is replaced only through Apply or UpdateItem.
    /// </summary>
    private AccountSubscriptionItemDto _item;
    /// <summary>
    /// Kept apart from _item.AutoChargeAllowed and read only by IsCancelledAtPeriodEnd; the other
    /// properties use the item's own flag.
    /// </summary>
    private bool? _autoChargeAllowed;
    private bool _isLoading;
    /// <summary>
    /// Plan-change draft: PendingPlan, Proration and PreviewError together make up the preview
    /// panel's state and are reset as a group by ClearChangePreview.
    /// </summary>
    private ProductPlanChangeOption? _pendingPlan;
    private ProrationPreviewClientDto? _proration;
    private string? _previewError;
    private readonly System.Windows.Input.ICommand _cancelCommand;
    private readonly System.Windows.Input.ICommand _resumeCommand;
    private readonly System.Windows.Input.ICommand _payNowCommand;
    private readonly System.Windows.Input.ICommand _previewChangePlanCommand;
    private readonly System.Windows.Input.ICommand _confirmChangePlanCommand;
    private readonly System.Windows.Input.ICommand _cancelChangePlanCommand;

    /// <summary>
    /// Each async command is bound to a CanExecute predicate that combines connectivity with the
    /// matching Can* property; only the cancel-draft command has no predicate.
    /// </summary>
    internal ProductSubscriptionCardViewModel(SubscriptionApiClient client, PaymentApiClient? payments, ProductSubscriptionsViewModel owner, AccountSubscriptionItemDto item, bool? autoChargeAllowed)
    {
        this._client = client ?? throw new System.ArgumentNullException(nameof(client));
        this._payments = payments;
        this._owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
        this._item = item ?? throw new System.ArgumentNullException("item");
        this._autoChargeAllowed = autoChargeAllowed;
        this._cancelCommand = new AsyncRelayCommand(this.CancelAsync, this.CanCancelExecute);
        this._resumeCommand = new AsyncRelayCommand(this.ResumeAsync, this.CanResumeExecute);
        this._payNowCommand = new AsyncRelayCommand(this.PayNowAsync, this.CanPayNowExecute);
        this._previewChangePlanCommand = new AsyncRelayCommand<ProductPlanChangeOption>(this.PreviewChangePlanAsync, this.CanPreviewChangePlanExecute);
        this._confirmChangePlanCommand = new AsyncRelayCommand(this.ConfirmChangePlanAsync, this.CanConfirmChangePlanExecute);
        // No predicate, so discarding a draft stays available even when offline.
        this._cancelChangePlanCommand = new RelayCommand(this.ClearChangePreview, null);
    }

    /// <summary>
    /// Takes a refreshed line for the same subscription; a plan-change draft in progress is kept,
    /// every shown value is read again.
    /// </summary>
    internal void Apply(AccountSubscriptionItemDto item, bool? autoChargeAllowed)
    {
        this._item = item ?? throw new System.ArgumentNullException(nameof(item));
        this._autoChargeAllowed = autoChargeAllowed;
        // An empty property name tells WPF bindings that every property may have changed, which is
        // why no list of names is needed here. The draft fields are not touched, so an open
        // preview survives the refresh.
        this.OnPropertyChanged(string.Empty);
    }

    public System.Guid SubscriptionId => this._item.SubscriptionId;

    /// <summary>
    /// Nullable; CanChangePlan, RefreshPlanOptionsAsync and ConfirmCoveredDowngradeAsync all act
    /// only when it holds a value.
    /// </summary>
    internal System.Nullable<System.Guid> SubjectId => this._item.SubjectId;

    /// <summary>
    /// Maps a null state to an empty string, so the comparisons below treat it as no known state.
    /// </summary>
    public string State => this._item.State ?? "";

    public bool IsPastDue => string.Equals(this.State, "PastDue", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A past-due line is also treated as cancelled at period end when the separate flag is true.
    /// Example: State "pastdue" with _autoChargeAllowed true gives true; with null or false it
    /// gives false.
    /// </summary>
    public bool IsCancelledAtPeriodEnd => string.Equals(this.State, "CancelledAtPeriodEnd", StringComparison.OrdinalIgnoreCase) || (this.IsPastDue && (this._autoChargeAllowed ?? false));

    public bool IsActiveState => string.Equals(this.State, "Active", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for "Active" and for "CancelledAtPeriodEnd", ignoring case, and false for every other
    /// state, including "PastDue" and empty.
    /// </summary>
    internal bool ShowWhenCancelledAtPeriodEnd
    {
        get
        {
            if (!string.Equals(this.State, "Active", StringComparison.OrdinalIgnoreCase))
                return string.Equals(this.State, "CancelledAtPeriodEnd", StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }

    public string ProductName => this._item.Name;

    public string TierText
    {
        get
        {
            string text;
            // An unknown tier yields an empty string, which in turn hides the tier through
            // TierVisible.
            if (!ReviewAtReviewText.TryTierName(this._item.PlanTier, out text))
                return string.Empty;
            return text;
        }
    }

    public bool TierVisible => this.TierText.Length > 0;

    public string ActiveUntilText
    {
        get
        {
            // A past-due line that has a grace end shows the grace date instead of the period end.
            if (this.IsPastDue && this._item.GracePeriodEnd is DateTime graceEnd)
                return LocalizationService.Instance.GetString("Support.SubscriptionGraceUntil", SubscriptionDates.MoscowDate(graceEnd));
            // A default DateTime counts as an unset period end and produces no text.
            if (!(this._item.CurrentPeriodEnd != new DateTime()))
                return "";
            return LocalizationService.Instance.GetString("Support.SubscriptionActiveUntil", SubscriptionDates.MoscowDate(this._item.CurrentPeriodEnd));
        }
    }

    public string PriceText
    {
        get
        {
            decimal? nextCharge = this._item.NextChargeAmount;
            // The next charge wins over the regular period amount. Example: NextChargeAmount null
            // and PeriodAmount 990 gives 990; if both are null, the result is an empty string.
            decimal? price = !nextCharge.HasValue ? this._item.PeriodAmount : nextCharge;
            if (price.HasValue)
            {
                decimal amount = price.GetValueOrDefault();
                // Only a Period of "Month" (ignoring case) selects the monthly format; any other
                // value, null included, uses the yearly one. A missing currency falls back to
                // "KZT".
                return LocalizationService.Instance.GetString(string.Equals(this._item.Period, "Month", StringComparison.OrdinalIgnoreCase) ? "Support.SubscriptionPriceMonth" : "Support.SubscriptionPriceYear", MoneyText.Number(amount), PageHelpers.CurrencySymbol(this._item.Currency ?? "KZT"));
            }
            return "";
        }
    }

    public string NextBillingText
    {
        get
        {
            // Shown when a billing date exists and auto-charge is not explicitly false; a null
            // flag still shows the date.
            if (this._item.NextBillingDate is DateTime nextBillingDate && !(this._item.AutoChargeAllowed is bool autoCharge && !autoCharge))
                return LocalizationService.Instance.GetString("Support.NextBillingDate", SubscriptionDates.MoscowDate(nextBillingDate));
            return "";
        }
    }

    public bool ShowNextBilling => this.NextBillingText.Length > 0;

    public AutopayState Autopay => AutopayDisplay.From(this._item.AutoChargeAllowed);

    public string AutopayText => AutopayDisplay.Text(this.Autopay);

    public bool ShowAutopay => !this.IsCancelledAtPeriodEnd;

    public bool ShowCancelledState => this.IsCancelledAtPeriodEnd;

    /// <summary>
    /// Past due, not counted as cancelled, and auto-charge not explicitly false. An explicit false
    /// switches to ShowNotRenewedNoMethodHint instead.
    /// </summary>
    public bool ShowPastDueHint
    {
        get
        {
            if (this.IsPastDue && !this.IsCancelledAtPeriodEnd && !(this._item.AutoChargeAllowed is bool autoCharge && !autoCharge))
                return true;
            return false;
        }
    }

    public string PastDueCancelledHintText
    {
        get
        {
            // Needs the grace end as well; without it the hint text stays empty and
            // ShowPastDueCancelledHint is false.
            if (this.IsPastDue && this.IsCancelledAtPeriodEnd && this._item.GracePeriodEnd is DateTime gracePeriodEnd)
                return LocalizationService.Instance.GetString("Support.SubscriptionPastDueCancelledHint", SubscriptionDates.MoscowDate(gracePeriodEnd));
            return "";
        }
    }

    public bool ShowPastDueCancelledHint => this.PastDueCancelledHintText.Length > 0;

    public bool ShowNotRenewedNoMethodHint
    {
        get
        {
            if (!this.IsPastDue)
                return false;

            // A null flag gives false here; only an explicit false shows this hint.
            return this._item.AutoChargeAllowed is bool autoCharge && !autoCharge;
        }
    }

    public bool ShowNoAutoRenewalNotice
    {
        get
        {
            // The braceless if covers the return after the blank line, so this notice applies only
            // to lines that are neither cancelled nor past due.
            if (!this.IsCancelledAtPeriodEnd && !this.IsPastDue)

                return this._item.AutoChargeAllowed is bool autoCharge && !autoCharge;
            return false;
        }
    }

    public bool ShowProductWithdrawnNotice
    {
        get
        {
            // A null withdrawn flag counts as not withdrawn.
            if (!this.IsCancelledAtPeriodEnd && !this.IsPastDue)
                return this._item.WithdrawnFromSale ?? false;
            return false;
        }
    }

    public ICommand CancelCommand => this._cancelCommand;

    public ICommand ResumeCommand => this._resumeCommand;

    public ICommand PayNowCommand => this._payNowCommand;

    public ICommand PreviewChangePlanCommand => this._previewChangePlanCommand;

    public ICommand ConfirmChangePlanCommand => this._confirmChangePlanCommand;

    public ICommand CancelChangePlanCommand => this._cancelChangePlanCommand;

    /// <summary>
    /// Carries the order and the URL to open; the host decides how to run the payment, and the card
    /// does not reload afterwards.
    /// </summary>
    public event EventHandler<PoolPaymentRequest>? PaymentRequested;

    /// <summary>
    /// Cancel, resume and pay-now exclude each other. Example: CancelledAtPeriodEnd enables only
    /// resume; PastDue enables only pay-now, even when it also counts as cancelled.
    /// </summary>
    public bool CanCancel => !this.IsCancelledAtPeriodEnd && !this.IsPastDue;

    public bool CanResume => this.IsCancelledAtPeriodEnd && !this.IsPastDue;

    public bool CanPayNow => this.IsPastDue;

    public bool CanChangePlan
    {
        get
        {
            if (!this.IsActiveState || this.IsCancelledAtPeriodEnd || this.IsPastDue)
                return false;

            // Beyond the card's own state, this asks the owner whether another card holds a draft
            // and whether the user owns the account. The result can therefore change without any
            // notification from this card.
            return this._item.SubjectId is System.Guid && !this._owner.HasPlanChangeDraftOnOtherCard(this) && this._owner.IsAccountOwner();
        }
    }

    /// <summary>
    /// Depends on AvailablePlans, which only RefreshPlanOptionsAsync fills; until then the section
    /// stays hidden.
    /// </summary>
    public bool ShowChangePlan => this.CanChangePlan && this.AvailablePlans.Any(p => p.IsChangeable);

    public System.Collections.ObjectModel.ObservableCollection<ProductPlanChangeOption> AvailablePlans => this._availablePlans;

    public bool IsLoading
    {
        get
        {
            return this._isLoading;
        }
        private set
        {
            this.SetProperty<bool>(ref this._isLoading, value, "IsLoading");
        }
    }

    public ProductPlanChangeOption? PendingPlan
    {
        get
        {
            return this._pendingPlan;
        }
        private set
        {
            // Passes NotifyConfirmState so the preview visibility, the plan name and
            // CanConfirmChange are announced together with PendingPlan.
            this.SetProperty<ProductPlanChangeOption>(ref this._pendingPlan, value, new global::System.Action(this.NotifyConfirmState), "PendingPlan");
        }
    }

    public ProrationPreviewClientDto? Proration
    {
        get
        {
            return this._proration;
        }
        private set
        {
            this.SetProperty<ProrationPreviewClientDto>(ref this._proration, value, new global::System.Action(this.NotifyProrationState), "Proration");
        }
    }

    public string? PreviewError
    {
        get
        {
            return this._previewError;
        }
        private set
        {
            this.SetProperty<string>(ref this._previewError, value, new global::System.Action(this.NotifyPreviewErrorState), "PreviewError");
        }
    }

    /// <summary>
    /// An empty string counts as no error.
    /// </summary>
    public bool HasPreviewError => !string.IsNullOrEmpty(this.PreviewError);

    /// <summary>
    /// The panel opens as soon as a plan is picked, before the proration arrives, so the loading
    /// state shows inside it.
    /// </summary>
    public bool ShowProrationPreview => this.PendingPlan != null;

    public string PendingPlanName => this.PendingPlan?.Name ?? "";

    /// <summary>
    /// Confirmation needs a fetched proration and no error, and CanChangePlan must still hold at
    /// this point.
    /// </summary>
    public bool CanConfirmChange => this.CanChangePlan && this.PendingPlan != null && this.Proration != null && !this.HasPreviewError;

    public string ProrationAmountText
    {
        get
        {
            ProrationPreviewClientDto? proration = this._proration;
            if (proration == null)
                return string.Empty;
            // A change that takes effect at period end shows the effective date and ignores the
            // amount. If the period end is unset, the amount text below is used instead.
            if (proration.AppliesAtPeriodEnd)
            {
                DateTime periodEnd = _item.CurrentPeriodEnd;
                if (periodEnd != default(DateTime))
                    return LocalizationService.Instance.GetString("Support.ChangePlanEffectiveAtPeriodEnd", SubscriptionDates.MoscowDate(periodEnd));
            }
            // Example: AmountDue 0 or any negative amount gives the no-charge text; 150 gives the
            // amount-due text formatted with the proration's currency.
            if (proration.AmountDue > 0M)
                return LocalizationService.Instance.GetString("Support.ChangePlanAmountDue", BillingSummary.AmountText(proration.AmountDue, proration.Currency));
            return LocalizationService.Instance["Support.ChangePlanNoCharge"];
        }
    }

    public string PeriodEndText
    {
        get
        {
            DateTime periodEnd = this._item.CurrentPeriodEnd;
            // An unset period end yields an empty string.
            if (!(periodEnd != new DateTime()))
                return "";
            return LocalizationService.Instance.GetString("Support.SubscriptionUntil", SubscriptionDates.MoscowDate(periodEnd));
        }
    }

    /// <summary>
    /// Steps: validate, clear the old draft, set PendingPlan, fetch the proration, then store
    /// either Proration or PreviewError. Clearing first keeps an earlier plan's proration from
    /// showing beside the new plan.
    /// </summary>
    public async System.Threading.Tasks.Task PreviewChangePlanAsync(ProductPlanChangeOption? plan)
    {
        // A plan that is not changeable, or a card that cannot change plans, returns silently;
        // only the offline case writes a message.
        if (plan == null || !plan.IsChangeable || !this.CanChangePlan || this.RefuseIfOffline())
            return;
        try
        {
            this.IsLoading = true;
            // Owner messages from an earlier action are cleared so that they do not sit beside the
            // new preview.
            this._owner.ClearFeedback();
            this.ClearChangePreview();
            this.PendingPlan = plan;
            ApiResponse<ProrationPreviewClientDto> response = await this._client.GetProrationPreviewAsync(plan.PlanId, plan.Period);
            if (!response.IsSuccess || response.Data == null)
            {
                // The error code inside the body takes precedence over the envelope's code. The
                // server message is passed through, so ChangePlanRefusalText uses it unless the
                // code is CHANGE_PLAN_TARGET_NOT_PAYABLE with a known period end.
                this.PreviewError = this.ChangePlanRefusalText(response.Data?.ErrorCode ?? response.ErrorCode, response.ErrorMessage);
                return;
            }
            string? errorCode = response.Data.ErrorCode;
            // A successful response can still carry a refusal in its body; it is shown as a
            // preview error, and Proration stays null so confirmation remains disabled.
            if (errorCode != null)
            {
                this.PreviewError = this.ChangePlanRefusalText(errorCode, IxveLorApiClient.RefusalText(errorCode, response.Data.ErrorMessage));
                return;
            }
            this.Proration = response.Data;
        }
        catch (Exception ex)
        {
            // The exception text also reaches the user through the preview error, not the owner's
            // message.
            this._logger.Error("Proration preview failed: " + ex.Message, null);
            this.PreviewError = LocalizationService.Instance.GetString("Support.OperationFailed", ex.Message);
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    public async System.Threading.Tasks.Task ConfirmChangePlanAsync()
    {
        // The plan is read before any awaits because ClearChangePreview below nulls PendingPlan.
        ProductPlanChangeOption? plan = this.PendingPlan;
        if (plan == null || !this.CanConfirmChange || this.RefuseIfOffline())
            return;
        // The owner's pool-coverage prompt can stop the change before anything is cleared; the
        // draft then stays open.
        if (!await this.ConfirmCoveredDowngradeAsync(plan.PlanTier))
            return;
        // The period end and AppliesAtPeriodEnd are captured before the preview is cleared,
        // because the final info message needs them after Proration is gone.
        DateTime periodEnd = this._item.CurrentPeriodEnd;
        bool appliesAtPeriodEnd = this.Proration?.AppliesAtPeriodEnd ?? false;
        // The draft is cleared before the consent prompt, so declining consent also discards the
        // preview.
        this.ClearChangePreview();
        bool? consentGiven = null;
        // Without a consent callback, consentGiven stays null and the request sends no consent
        // value.
        Func<bool>? confirmConsent = this._owner.ConfirmPersonalDataConsent;
        if (confirmConsent != null)
        {
            if (!confirmConsent())
                return;
            consentGiven = true;
        }
        try
        {
            this.IsLoading = true;
            this._owner.ClearFeedback();
            ChangePlanRequestDto request = new ChangePlanRequestDto
            {
                NewPlanId = plan.PlanId,
                Period = plan.Period,
                ReturnUrl = ConfigurationManager.Instance.Configuration.PaymentReturnBaseUrl,
                IdempotencyKey = "change-plan-" + Guid.NewGuid().ToString("N"),
                PersonalDataConsentGiven = consentGiven
            };
            ApiResponse<ChangePlanResultDto> response = await this._client.ChangePlanAsync(request);
            // Example: a 403 with code null or "FORBIDDEN" shows the forbidden text;
            // UPGRADE_NOT_PAYABLE shows the upgrade text; any other code goes through RefusalText
            // with the server message.
            if (response.StatusCode == 403)
            {
                string? code = response.ErrorCode;
                bool notOwner = code == null || code == "FORBIDDEN";
                this._owner.ErrorMessage = notOwner
                    ? LocalizationService.Instance["Support.ChangePlanForbidden"]
                    : code == UpgradeNotPayableCode
                        ? LocalizationService.Instance["Support.UpgradeNotPayable"]
                        : IxveLorApiClient.RefusalText(code, response.ErrorMessage);
                return;
            }
            // A failed call is handled as having no result, even when it carries a body.
            ChangePlanResultDto? result = response.IsSuccess ? response.Data : null;
            if (result == null || !result.Success)
            {
                string? errorCode = response.Data?.ErrorCode ?? response.ErrorCode;
                string? message;
                // This code always gets the period-end wording and ignores any server message.
                if (errorCode == "CHANGE_PLAN_TARGET_NOT_PAYABLE")
                {
                    message = this.ChangePlanRefusalText(errorCode, null);
                }
                else
                {
                    // Fallback order: the envelope's message, then the refusal text for the code
                    // with the body's message, then the generic failure text.
                    message = response.ErrorMessage
                        ?? (errorCode != null ? IxveLorApiClient.RefusalText(errorCode, response.Data?.Message) : null)
                        ?? LocalizationService.Instance["Support.ChangePlanFailed"];
                }
                this._owner.ErrorMessage = message;
                return;
            }
            if (result.RequiresPayment)
            {
                // A payment-required result without a URL or an amount cannot go on, so an error
                // is shown and no event is raised.
                if (string.IsNullOrEmpty(result.PaymentUrl) || !(result.Amount is decimal amount))
                {
                    this._owner.ErrorMessage = LocalizationService.Instance["Support.ChangePlanPaymentUnavailable"];
                    return;
                }
                // A missing consent value is passed as false. The owner is not reloaded, so the
                // card keeps its old plan until the host reloads.
                this.PaymentRequested?.Invoke(this, new PoolPaymentRequest(result.OrderId, result.PaymentUrl, amount, false, consentGiven.GetValueOrDefault()));
                return;
            }
            // The reload runs before the message is set.
            await this._owner.LoadAsync();
            // Either the server's result or the earlier preview can mark the change as taking
            // effect at period end; the dated message still needs a known period end, otherwise
            // the plain done text is used.
            this._owner.InfoMessage = (result.AppliesAtPeriodEnd || appliesAtPeriodEnd) && periodEnd != default(DateTime)
                ? LocalizationService.Instance.GetString("Support.ChangePlanEffectiveAtPeriodEnd", SubscriptionDates.MoscowDate(periodEnd))
                : LocalizationService.Instance["Support.ChangePlanDone"];
        }
        catch (Exception ex)
        {
            this._logger.Error("Change plan failed: " + ex.Message, null);
            this._owner.ErrorMessage = LocalizationService.Instance.GetString("Support.OperationFailed", ex.Message);
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    /// <summary>
    /// Turns a refusal into the text shown to the user. Example: CHANGE_PLAN_TARGET_NOT_PAYABLE
    /// with a known period end gives the dated text; with an unset period end and no server
    /// message, the code goes through RefusalText.
    /// </summary>
    private string ChangePlanRefusalText(string? code, string? serverMessage)
    {
        if (code == "CHANGE_PLAN_TARGET_NOT_PAYABLE")
        {
            DateTime periodEnd = this._item.CurrentPeriodEnd;
            if (periodEnd != new DateTime())
                return LocalizationService.Instance.GetString("Support.ChangePlanTargetNotPayablePreview", SubscriptionDates.MoscowDate(periodEnd));
        }
        string message = serverMessage;
        if (serverMessage == null)
        {
            string refusalText = code != null ? IxveLorApiClient.RefusalText(code) : null;
            // A null code, or a code that RefusalText returns no text for, falls back to the
            // no-longer-available message.
            message = refusalText ?? LocalizationService.Instance["Support.ChangePlanNoLongerAvailable"];
        }
        return message;
    }

    /// <summary>
    /// Public because the cancel-change command also calls it; each setter raises its own dependent
    /// notifications.
    /// </summary>
    public void ClearChangePreview()
    {
        this.PendingPlan = null;
        this.Proration = null;
        this.PreviewError = null;
    }

    /// <summary>
    /// The list is emptied first, so a card that can no longer change plans shows no options.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshPlanOptionsAsync()
    {
        this.AvailablePlans.Clear();
        var source = this._owner.PlanOptionsSource;
        if (this.CanChangePlan && this._item.SubjectId is Guid subjectId && source != null)
        {
            try
            {
                // Passes CancellationToken.None, so this call cannot be cancelled from here.
                IReadOnlyList<ProductPlanChangeOption> options = await source(subjectId, this._item.PlanTier, this._item.Period, CancellationToken.None);
                foreach (ProductPlanChangeOption option in options)
                    this.AvailablePlans.Add(option);
            }
            catch (Exception ex)
            {
                // Load failures are only logged, the list stays empty, and no message reaches the
                // user.
                this._logger.Error("Plan options load failed: " + ex.Message, null);
            }
        }
        // Raised on every path, since ShowChangePlan reads AvailablePlans and the owner's state.
        this.OnPropertyChanged("ShowChangePlan");
    }

    /// <summary>
    /// Returns whether to continue. When there is no callback or no subject it allows the action,
    /// and a throwing callback is recorded and then also treated as consent to go on.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmCoveredDowngradeAsync(string? planTier)
    {
        var confirm = this._owner.ConfirmDespitePoolCoverage;
        if (confirm == null || !(this._item.SubjectId is Guid subjectId))
            return true;
        try
        {
            return await confirm(subjectId, planTier);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "ProductSubscriptionCard", "ConfirmCoveredDowngrade", null);
            return true;
        }
    }

    public async System.Threading.Tasks.Task CancelAsync()
    {
        if (!this.CanCancel || this.RefuseIfOffline())
            return;
        if (this._owner.ConfirmCancel != null)
        {
            string question = LocalizationService.Instance["Support.CancelSubscriptionConfirm"];
            // When the active-until text is present it is added after a blank line, so the prompt
            // shows how long access lasts.
            string prompt = string.IsNullOrEmpty(this.ActiveUntilText) ? question : string.Concat(question, Environment.NewLine, Environment.NewLine, this.ActiveUntilText);
            if (!this._owner.ConfirmCancel(prompt))
                return;
        }
        // Goes through the shared mutation path, which handles 403, failure, the fallback message
        // and the reload.
        await this.RunSubscriptionMutationAsync(this.InvokeCancelAsync, "Support.CancelSubscriptionFailed");
    }

    public async System.Threading.Tasks.Task ResumeAsync()
    {
        if (!this.CanResume || this.RefuseIfOffline())
            return;
        await this.RunSubscriptionMutationAsync(this.InvokeResumeAsync, "Support.ResumeSubscriptionFailed");
    }

    public async System.Threading.Tasks.Task PayNowAsync()
    {
        if (!this.CanPayNow || this.RefuseIfOffline())
            return;
        // The injected client wins over the service lookup. A missing confirmation callback stops
        // the action as well, because the amount has to be confirmed.
        PaymentApiClient? payments = this._payments ?? AppBootstrapper.TryGetService<PaymentApiClient>();
        Func<decimal, string, bool, bool, string, bool>? confirmPayNow = this._owner.ConfirmPayNow;
        if (payments == null || confirmPayNow == null)
        {
            this._owner.ErrorMessage = LocalizationService.Instance["Support.PayNowFailed"];
            return;
        }
        // The covered-downgrade prompt receives the current tier, not a new one.
        if (!await this.ConfirmCoveredDowngradeAsync(this._item.PlanTier))
            return;
        try
        {
            this.IsLoading = true;
            this._owner.ClearFeedback();
            ApiResponse<PayNowResultClientDto> response = await this._client.PayNowAsync(this.SubscriptionId);
            // A 403 with a body skips this branch and is handled by the general failure check
            // below.
            if (response.StatusCode == 403 && response.Data == null)
            {
                this._owner.ErrorMessage = LocalizationService.Instance["Support.PayNowForbidden"];
                return;
            }
            if (!response.IsSuccess || response.Data == null)
            {
                this._owner.ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["Support.PayNowFailed"];
                return;
            }
            // The user confirms only after the server has returned the amount and currency for the
            // order. Declining is silent and leaves the order unpaid.
            if (!confirmPayNow(response.Data.Amount, response.Data.Currency, this.IsCancelledAtPeriodEnd, this._item.AutoChargeAllowed.GetValueOrDefault(), this.ProductName))
                return;
            string returnBaseUrl = ConfigurationManager.Instance.Configuration.PaymentReturnBaseUrl;
            PaymentInitiatePaymentRequest request = new PaymentInitiatePaymentRequest
            {
                Provider = "card",
                ReturnUrl = $"{returnBaseUrl}?order_id={response.Data.OrderId}",
                PersonalDataConsentGiven = true
            };
            PaymentResult<PaymentInitiatePaymentResponse> payment = await payments.InitiatePaymentAsync(response.Data.OrderId, request);
            if (!payment.IsSuccess || payment.Data == null || string.IsNullOrEmpty(payment.Data.ConfirmationUrl))
            {
                this._owner.ErrorMessage = payment.ErrorMessage ?? LocalizationService.Instance["Support.PayNowFailed"];
                return;
            }
            // The amount passed on is the one from the pay-now response, not from the payment
            // call.
            this.PaymentRequested?.Invoke(this, new PoolPaymentRequest(response.Data.OrderId, payment.Data.ConfirmationUrl, response.Data.Amount, true, false));
        }
        catch (Exception ex)
        {
            this._logger.Error("Pay now failed: " + ex.Message, null);
            this._owner.ErrorMessage = LocalizationService.Instance.GetString("Support.OperationFailed", ex.Message);
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    /// <summary>
    /// The shared path for cancel and resume; both give back the cancel result shape, so a single
    /// set of checks covers them.
    /// </summary>
    private async System.Threading.Tasks.Task RunSubscriptionMutationAsync(System.Func<System.Threading.Tasks.Task<ApiResponse<CancelSubscriptionResultDto>>> mutate, string failureFallbackKey)
    {
        try
        {
            this.IsLoading = true;
            this._owner.ClearFeedback();
            ApiResponse<CancelSubscriptionResultDto> response = await mutate();
            if (response.StatusCode == 403)
            {
                this._owner.ErrorMessage = LocalizationService.Instance["Support.SubscriptionForbidden"];
                return;
            }
            // A null body counts as failure, because its Success is not true.
            if (!response.IsSuccess || response.Data?.Success != true)
            {
                this._owner.ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance[failureFallbackKey];
                return;
            }
            // A successful change is not applied to the card directly; it shows up only through
            // the owner's reload.
            await this._owner.LoadAsync();
        }
        catch (Exception ex)
        {
            this._logger.Error("Subscription update failed: " + ex.Message, null);
            this._owner.ErrorMessage = LocalizationService.Instance.GetString("Support.OperationFailed", ex.Message);
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    private static bool ConnectivitySaysMayAttempt() => ConnectivityMonitor.Instance.MayTryServer;

    /// <summary>
    /// Returns true and sets the offline message when the connectivity monitor advises against
    /// reaching the server.
    /// </summary>
    private bool RefuseIfOffline()
    {
        if (ConnectivitySaysMayAttempt())
            return false;
        this._owner.ErrorMessage = LocalizationService.Instance["Support.YouAreOffline"];
        return true;
    }

    /// <summary>
    /// Unlike Apply, this raises only the names listed, so a new derived property must be added
    /// here to refresh on this path. ShowChangePlan, PeriodEndText and the draft-related properties
    /// are not raised here.
    /// </summary>
    internal void UpdateItem(AccountSubscriptionItemDto item, bool? autoChargeAllowed)
    {
        if (item == null)
            throw new System.ArgumentNullException("item");
        this._item = item;
        this._autoChargeAllowed = autoChargeAllowed;
        this.OnPropertyChanged("State");
        this.OnPropertyChanged("IsPastDue");
        this.OnPropertyChanged("IsCancelledAtPeriodEnd");
        this.OnPropertyChanged("IsActiveState");
        this.OnPropertyChanged("ShowWhenCancelledAtPeriodEnd");
        this.OnPropertyChanged("ProductName");
        this.OnPropertyChanged("TierText");
        this.OnPropertyChanged("TierVisible");
        this.OnPropertyChanged("ActiveUntilText");
        this.OnPropertyChanged("PriceText");
        this.OnPropertyChanged("NextBillingText");
        this.OnPropertyChanged("ShowNextBilling");
        this.OnPropertyChanged("Autopay");
        this.OnPropertyChanged("AutopayText");
        this.OnPropertyChanged("ShowAutopay");
        this.OnPropertyChanged("ShowCancelledState");
        this.OnPropertyChanged("ShowPastDueHint");
        this.OnPropertyChanged("ShowNotRenewedNoMethodHint");
        this.OnPropertyChanged("PastDueCancelledHintText");
        this.OnPropertyChanged("ShowPastDueCancelledHint");
        this.OnPropertyChanged("ShowNoAutoRenewalNotice");
        this.OnPropertyChanged("ShowProductWithdrawnNotice");
        this.OnPropertyChanged("CanCancel");
        this.OnPropertyChanged("CanResume");
        this.OnPropertyChanged("CanPayNow");
        this.OnPropertyChanged("CanChangePlan");
        this.OnPropertyChanged("CanConfirmChange");
    }

    /// <summary>
    /// These predicates disable each command while offline; the actions still call RefuseIfOffline
    /// for calls made directly.
    /// </summary>
    private bool CanCancelExecute()
    {
        if (ConnectivitySaysMayAttempt())
            return this.CanCancel;
        return false;
    }

    private bool CanResumeExecute()
    {
        if (ConnectivitySaysMayAttempt())
            return this.CanResume;
        return false;
    }

    private bool CanPayNowExecute()
    {
        if (ConnectivitySaysMayAttempt())
            return this.CanPayNow;
        return false;
    }

    private bool CanPreviewChangePlanExecute(ProductPlanChangeOption plan)
    {
        if (ConnectivitySaysMayAttempt())
            return this.CanChangePlan;
        return false;
    }

    private bool CanConfirmChangePlanExecute()
    {
        if (ConnectivitySaysMayAttempt())
            return this.CanConfirmChange;
        return false;
    }

    /// <summary>
    /// Called whenever PendingPlan is set, so the panel, its title and the confirm state move
    /// together.
    /// </summary>
    private void NotifyConfirmState()
    {
        this.OnPropertyChanged("ShowProrationPreview");
        this.OnPropertyChanged("PendingPlanName");
        this.OnPropertyChanged("CanConfirmChange");
    }

    /// <summary>
    /// Called whenever Proration is set.
    /// </summary>
    private void NotifyProrationState()
    {
        this.OnPropertyChanged("ProrationAmountText");
        this.OnPropertyChanged("CanConfirmChange");
    }

    /// <summary>
    /// Called whenever PreviewError is set.
    /// </summary>
    private void NotifyPreviewErrorState()
    {
        this.OnPropertyChanged("HasPreviewError");
        this.OnPropertyChanged("CanConfirmChange");
    }

    private System.Threading.Tasks.Task<ApiResponse<CancelSubscriptionResultDto>> InvokeCancelAsync()
    {
        CancelSubscriptionRequestDto cancelSubscriptionRequestDto = new CancelSubscriptionRequestDto();
        cancelSubscriptionRequestDto.SubscriptionId = SubscriptionId;
        // Requests a non-immediate cancel; the state is then expected to show as
        // CancelledAtPeriodEnd after the reload.
        cancelSubscriptionRequestDto.Immediately = false;
        CancelSubscriptionRequestDto request = cancelSubscriptionRequestDto;
        return this._client.CancelSubscriptionAsync(request);
    }

    /// <summary>
    /// Adapts the resume response to the cancel result shape so it can share
    /// RunSubscriptionMutationAsync. Only Success is copied from the body, and a null body stays
    /// null.
    /// </summary>
    private async System.Threading.Tasks.Task<ApiResponse<CancelSubscriptionResultDto>> InvokeResumeAsync()
    {
        ApiResponse<ResumeSubscriptionResultDto> response = await this._client.ResumeSubscriptionAsync(this.SubscriptionId);
        return new ApiResponse<CancelSubscriptionResultDto>
        {
            IsSuccess = response.IsSuccess,
            StatusCode = response.StatusCode,
            ErrorMessage = response.ErrorMessage,
            Data = response.Data != null ? new CancelSubscriptionResultDto { Success = response.Data.Success } : null
        };
    }
}
