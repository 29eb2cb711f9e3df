using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// ViewModel карточки «Подписка»: статус подписки, смена тарифного плана
/// с предпросмотром доплаты и запуск оплаты (<see cref="PaymentRequested"/>).
/// </summary>
public class ProductSubscriptionViewModel : ViewModelBase
{
    private readonly SubscriptionApiClient _client;
    private readonly ObservableCollection<ProductPlanChangeOption> _availablePlans = new();
    private readonly ILogger _logger = LoggerFactory.Default.CreateLogger<ProductSubscriptionViewModel>();
    private UserSubscriptionDto? _status;
    private ProductPlanChangeOption? _pendingPlan;
    private ProrationPreviewClientDto? _proration;
    private string? _previewError;
    private Func<CancellationToken, Task<IReadOnlyList<ProductPlanChangeOption>>>? _planOptionsSource;
    private Func<bool> _isAccountOwner = static () => CurrentUserContext.Current.IsAccountOwner;
    private readonly ICommand _previewChangePlanCommand;
    private readonly ICommand _confirmChangePlanCommand;
    private readonly ICommand _cancelChangePlanCommand;
    private const string UpgradeNotPayableCode = "UPGRADE_NOT_PAYABLE";
    private Func<Guid, string, Task<bool>>? _confirmDespitePoolCoverage;
    private Func<bool>? _confirmPersonalDataConsent;
    private bool _isLoading;
    private string? _errorMessage;
    private string? _infoMessage;

    /// <summary>Конструктор без аргументов — штатный клиент.</summary>
    public ProductSubscriptionViewModel()
        : this(AppBootstrapper.GetService<SubscriptionApiClient>(),
            AppBootstrapper.TryGetService<PaymentApiClient>())
    {
        // The source reads Status at call time, so options are built for the plan and period of
        // the latest loaded status.
        PlanOptionsSource = ct => ProductPlanChangeOptions.LoadAsync(
            AppBootstrapper.TryGetService<LicenseApiClient>(),
            AppBootstrapper.TryGetService<CatalogApiClient>(),
            Status?.PlanId, Status?.Period, ct);
    }

    /// <summary>
    /// Создаёт ViewModel поверх готового клиента — для юнит-тестов
    /// и сценариев с известной картой планов извне.
    /// </summary>
    /// <param name="client">Клиент API подписки.</param>
    /// <param name="payments">Клиент API платежей.</param>
    public ProductSubscriptionViewModel(SubscriptionApiClient client, PaymentApiClient? payments = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _previewChangePlanCommand = new AsyncRelayCommand<ProductPlanChangeOption>(
            PreviewChangePlanAsync,
            p => IsOnline && CanChangePlan);
        _confirmChangePlanCommand = new AsyncRelayCommand(
            ConfirmChangePlanAsync,
            () => IsOnline && CanConfirmChange);
        _cancelChangePlanCommand = new RelayCommand(ClearChangePreview);
    }

    /// <summary>Источник вариантов смены плана; вызывается при каждой загрузке статуса.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<ProductPlanChangeOption>>>? PlanOptionsSource
    {
        get => _planOptionsSource;
        set => _planOptionsSource = value;
    }

    /// <summary>Планы, на которые можно перейти сейчас.
    /// Пустой список — блок смены тарифа скрыт.</summary>
    public ObservableCollection<ProductPlanChangeOption> AvailablePlans => _availablePlans;

    /// <summary>
    /// Менять тариф можно только единственной активной оплаченной подписке,
    /// не находящейся в льготном периоде и не отменённой к концу срока,
    /// и только владельцу аккаунта.
    /// </summary>
    public bool CanChangePlan =>
        HasPaidSubscription
        && Status?.IsActive == true
        && !IsInGracePeriod
        && !CancelAtPeriodEnd
        && KnownToBeTheOnlySubscription
        && IsAccountOwner();

    /// <summary>Проверка, является ли текущий пользователь владельцем аккаунта:
    /// только он меняет тариф.</summary>
    public Func<bool> IsAccountOwner
    {
        get => _isAccountOwner;
        set => _isAccountOwner = value;
    }

    /// <summary>Блок смены тарифа показывается, когда смена разрешена
    /// и есть хотя бы один доступный для перехода план.</summary>
    public bool ShowChangePlan => CanChangePlan && AvailablePlans.Any(p => p.IsChangeable);

    /// <summary>Целевой план, ожидающий подтверждения смены.
    /// Сбрасывается при отмене и при отправке смены.</summary>
    public ProductPlanChangeOption? PendingPlan
    {
        get => _pendingPlan;
        private set => SetProperty(ref _pendingPlan, value, NotifyPendingPlanChanged);
    }

    /// <summary>Предпросмотр доплаты к смене плана; <c>null</c>, пока
    /// предпросмотр ещё не загружен или завершился провалом.</summary>
    public ProrationPreviewClientDto? Proration
    {
        get => _proration;
        private set => SetProperty(ref _proration, value, NotifyProrationChanged);
    }

    /// <summary>Текст провала предпросмотра со стороны API (например,
    /// сервер отказал по правам); <c>null</c> — предпросмотр успешен либо
    /// блок смены ещё не открывали.</summary>
    public string? PreviewError
    {
        get => _previewError;
        private set => SetProperty(ref _previewError, value, NotifyPreviewErrorChanged);
    }

    /// <summary>Предпросмотр завершился провалом — отдельный флаг XAML-видимости.</summary>
    public bool HasPreviewError => !string.IsNullOrEmpty(PreviewError);

    /// <summary>Выбран целевой план — показывается блок предпросмотра.</summary>
    public bool ShowProrationPreview => PendingPlan != null;

    /// <summary>Название целевого плана для текста подтверждения.</summary>
    public string PendingPlanName => PendingPlan?.Name ?? string.Empty;

    /// <summary>Можно нажать «Подтвердить смену» — есть и план, и предпросмотр без ошибки.</summary>
    public bool CanConfirmChange =>
        CanChangePlan && PendingPlan != null && Proration != null && !HasPreviewError;

    /// <summary>Текст итоговой суммы доплаты либо даты, с которой смена вступит в силу.
    /// Пока предпросмотра нет — пустая строка.</summary>
    public string ProrationAmountText
    {
        get
        {
            if (Proration is not { } p)
            {
                return string.Empty;
            }

            // A change scheduled for period end shows the date instead of an amount; without a
            // known period end it falls through to the amount text.
            if (p.AppliesAtPeriodEnd
                && Status?.CurrentPeriodEnd is { } applyDate)
            {
                return LocalizationService.Instance.GetString("ProductDialog_ChangePlanScheduled", SubscriptionDates.MoscowDate(applyDate));
            }

            // Zero or negative amounts both show the "no extra charge" text.
            return p.AmountDue > 0
                ? LocalizationService.Instance.GetString("ProductDialog_ProrationAmount", BillingSummary.AmountText(p.AmountDue, p.Currency))
                : LocalizationService.Instance["ProductDialog_ProrationZero"];
        }
    }

    /// <summary>Дата окончания текущего оплаченного срока;
    /// пустая строка — если даты нет.</summary>
    public string PeriodEndText =>
        Status?.CurrentPeriodEnd is { } e
            ? LocalizationService.Instance.GetString("ProductDialog_ProrationPeriodEnd", SubscriptionDates.MoscowDate(e))
            : string.Empty;

    /// <summary>Загрузить предпросмотр доплаты для выбранного плана.</summary>
    public ICommand PreviewChangePlanCommand => _previewChangePlanCommand;

    /// <summary>Подтвердить смену плана; после успешного ответа перезагружает
    /// статус, а платный путь — открывает окно оплаты
    /// (<see cref="PaymentRequested"/>).</summary>
    public ICommand ConfirmChangePlanCommand => _confirmChangePlanCommand;

    /// <summary>Отменить предпросмотр — вернуться к выбору другого плана.</summary>
    public ICommand CancelChangePlanCommand => _cancelChangePlanCommand;

    /// <summary>Загружает предпросмотр доплаты для выбранного плана; сетевой
    /// отказ или ошибка сервера переводят <see cref="PreviewError"/> в ненулевое
    /// состояние (кнопка подтверждения остаётся недоступной), исключение наружу
    /// не уходит.</summary>
    public async Task PreviewChangePlanAsync(ProductPlanChangeOption? plan)
    {
        // Re-checks the command's conditions because the method is public and can be called
        // without going through the command.
        if (plan == null || !plan.IsChangeable || !CanChangePlan || RejectWhenOffline())
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;
            // Clears the previous plan, preview and error before setting the new plan, so a stale
            // preview never pairs with a different plan.
            ClearChangePreview();
            PendingPlan = plan;

            var response = await _client.GetProrationPreviewAsync(plan.PlanId, plan.Period);
            // A failed call may still carry a body with its own code; that code takes precedence
            // over the transport-level one.
            if (!response.IsSuccess || response.Data == null)
            {
                PreviewError = BuildPreviewError(response.Data?.ErrorCode ?? response.ErrorCode, response.ErrorMessage);
                return;
            }

            // A successful response can still carry a refusal code in its body; in that case the
            // preview is not stored, keeping confirmation disabled.
            var previewSafetyCode = response.Data.ErrorCode;
            if (previewSafetyCode != null)
            {
                PreviewError = BuildPreviewError(previewSafetyCode,
                    IxveLorApiClient.RefusalText(previewSafetyCode, response.Data.ErrorMessage));
                return;
            }
            Proration = response.Data;
        }
        catch (Exception ex)
        {
            _logger.Error("ProductSubscriptionViewModel.PreviewChangePlanAsync: " + ex.Message, null);
            PreviewError = LocalizationService.Instance.GetString("ProductDialog_ConnectionError", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Подтверждает смену плана, ранее загруженного предпросмотром.
    /// Перед запросом спрашивает подтверждение покрытия пула и согласие на
    /// обработку персональных данных; платная смена открывает окно оплаты,
    /// бесплатная — перезагружает статус. Сбой отображается в
    /// <see cref="ErrorMessage"/>, исключение наружу не уходит.</summary>
    public async Task ConfirmChangePlanAsync()
    {
        var plan = PendingPlan;
        if (plan == null || !CanConfirmChange || RejectWhenOffline())
        {
            return;
        }

        // The pool-coverage question comes before the preview is cleared, so declining it leaves
        // the selected plan and preview on screen for another try.
        if (!await ConfirmPoolCoverageAsync(plan.PlanTier))
        {
            return;
        }

        // Period end and the preview's schedule flag are captured here because ClearChangePreview
        // below drops Proration, and the later success message still needs them.
        var periodEnd = Status?.CurrentPeriodEnd;
        var previewAppliesAtPeriodEnd = Proration?.AppliesAtPeriodEnd ?? false;
        // The preview is cleared before the consent prompt and the request, so a declined consent
        // also ends the pending change and the user must preview again.
        ClearChangePreview();

        // Stays null when no consent prompt is set, so the request carries no consent answer at
        // all rather than a refusal; the payment event then receives false.
        bool? personalDataConsentGiven = null;
        var consent = ConfirmPersonalDataConsent;
        if (consent != null)
        {
            if (!consent())
            {
                return;
            }
            personalDataConsentGiven = true;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;

            var request = new ChangePlanRequestDto
            {
                NewPlanId = plan.PlanId,
                Period = plan.Period,
                ReturnUrl = ConfigurationManager.Instance.Configuration.PaymentReturnBaseUrl,
                IdempotencyKey = "change-" + Guid.NewGuid().ToString("N"),
                PersonalDataConsentGiven = personalDataConsentGiven,
            };
            var response = await _client.ChangePlanAsync(request);
            // A 403 is handled before the general failure branch so that a missing code or the
            // account-access code reads as "owner only", and the product-access code gets its own
            // text.
            if (response.StatusCode == 403)
            {
                var forbiddenCode = response.ErrorCode;
                var ownerOnly = forbiddenCode is null or SubscriptionErrorCodes.AccountNoAccess;
                ErrorMessage = ownerOnly
                    ? LocalizationService.Instance["ProductDialog_ErrorOwnerOnly"]
                    : forbiddenCode == SubscriptionErrorCodes.ProductNoAccess
                        ? LocalizationService.Instance["ProductDialog_ChangePlanProductNoAccess"]
                        : IxveLorApiClient.RefusalText(forbiddenCode, response.ErrorMessage);
                return;
            }
            // The call can succeed at the transport level yet report Success false in the body;
            // both cases take this failure path.
            if (!response.IsSuccess || response.Data is not { Success: true } result)
            {
                var changeCode = response.Data?.ErrorCode ?? response.ErrorCode;
                // The not-payable-upgrade code reuses the preview wording, which shows the
                // period-end date when the status has one, instead of the server message.
                ErrorMessage = changeCode == UpgradeNotPayableCode
                    ? BuildPreviewError(changeCode, null)
                    : response.ErrorMessage
                      ?? (changeCode != null ? IxveLorApiClient.RefusalText(changeCode, response.Data?.Message) : null)
                      ?? LocalizationService.Instance["ProductDialog_ChangePlanFailed"];
                return;
            }

            if (result.RequiresPayment)
            {
                // A payable change without a payment link or amount cannot open the payment
                // window, so it stops with an error instead of raising the event.
                if (string.IsNullOrEmpty(result.PaymentUrl) || result.Amount is not { } amount)
                {
                    ErrorMessage = LocalizationService.Instance["ProductDialog_PaymentDataMissing"];
                    return;
                }

                PaymentRequested?.Invoke(this,
                    new PoolPaymentRequest(result.OrderId, result.PaymentUrl, amount,
                        false, personalDataConsentGiven.GetValueOrDefault()));
                return;
            }

            // The free path reloads status first; LoadAsync clears the preview and may set
            // ErrorMessage, and the info message is written after it so it is not lost.
            await LoadAsync();
            // The change is reported as scheduled if either the server result or the earlier
            // preview said so, but only when the period end from before the reload is known;
            // otherwise plain success is shown.
            InfoMessage = (result.AppliesAtPeriodEnd || previewAppliesAtPeriodEnd)
                && periodEnd is { } effectiveAt
                ? LocalizationService.Instance.GetString("ProductDialog_ChangePlanScheduled", SubscriptionDates.MoscowDate(effectiveAt))
                : LocalizationService.Instance["ProductDialog_ChangePlanSucceeded"];
        }
        catch (Exception ex)
        {
            _logger.Error("ProductSubscriptionViewModel.ConfirmChangePlanAsync: " + ex.Message, null);
            ErrorMessage = LocalizationService.Instance.GetString("ProductDialog_ConnectionError", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Текст отказа по коду: для неоплачиваемого сейчас повышения —
    /// дата, с которой смена вступит в силу; иначе сообщение сервера,
    /// текст по коду отказа либо общая формулировка.</summary>
    private string BuildPreviewError(string? errorCode, string? serverMessage)
    {
        // The date-based text is used only when the status knows the period end; otherwise the
        // code falls through to the server message or generic text.
        if (errorCode == UpgradeNotPayableCode
            && Status?.CurrentPeriodEnd is { } periodEnd)
        {
            return LocalizationService.Instance.GetString("ProductDialog_ProrationEventLater", SubscriptionDates.MoscowDate(periodEnd));
        }

        return serverMessage
               ?? (errorCode != null ? IxveLorApiClient.RefusalText(errorCode, null) : null)
               ?? LocalizationService.Instance["ProductDialog_PreviewFailed"];
    }

    /// <summary>Сбрасывает выбранный план и предпросмотр.</summary>
    public void ClearChangePreview()
    {
        PendingPlan = null;
        Proration = null;
        PreviewError = null;
    }

    /// <summary>Вопрос пользователю о смене тарифа, покрытого пулом:
    /// идентификатор текущего плана и уровень целевого; <c>false</c> — смена отменяется.</summary>
    public Func<Guid, string, Task<bool>>? ConfirmDespitePoolCoverage
    {
        get => _confirmDespitePoolCoverage;
        set => _confirmDespitePoolCoverage = value;
    }

    /// <summary>Запрос согласия на обработку персональных данных перед сменой тарифа;
    /// <c>false</c> — смена отменяется.</summary>
    public Func<bool>? ConfirmPersonalDataConsent
    {
        get => _confirmPersonalDataConsent;
        set => _confirmPersonalDataConsent = value;
    }

    /// <summary>Спрашивает подтверждение покрытия пула; без вопроса, без текущего
    /// плана или при сбое самого вопроса смена разрешается.</summary>
    private async Task<bool> ConfirmPoolCoverageAsync(string planTier)
    {
        var confirm = ConfirmDespitePoolCoverage;
        // No prompt or no current plan id means there is nothing to ask, so the change proceeds.
        if (confirm == null || Status?.PlanId is not { } planId)
        {
            return true;
        }

        try
        {
            return await confirm(planId, planTier);
        }
        catch (Exception ex)
        {
            // A failing prompt is recorded and treated as consent, so a UI fault never blocks the
            // change.
            FailureFunnel.Record(ex, "ProductSubscriptionViewModel", "ConfirmPoolCoverage", null);
            return true;
        }
    }

    /// <summary>Запрошено окно оплаты смены плана.</summary>
    public event EventHandler<PoolPaymentRequest>? PaymentRequested;

    public bool IsLoading
    {
        get => _isLoading;
        // This setter raises no change notification, unlike the other message properties.
        private set => _isLoading = value;
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value, NotifyErrorMessageChanged);
    }

    public string? InfoMessage
    {
        get => _infoMessage;
        private set => SetProperty(ref _infoMessage, value, NotifyInfoMessageChanged);
    }

    /// <summary>Текущий статус подписки.</summary>
    public UserSubscriptionDto? Status
    {
        get => _status;
        set
        {
            // Every derived flag that reads Status is re-announced here; a new property derived
            // from Status must be added to this list for bindings to refresh.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(HasPaidSubscription));
                OnPropertyChanged(nameof(CancelAtPeriodEnd));
                OnPropertyChanged(nameof(IsInGracePeriod));
                OnPropertyChanged(nameof(KnownToBeTheOnlySubscription));
                OnPropertyChanged(nameof(CanChangePlan));
                OnPropertyChanged(nameof(PeriodEndText));
                OnPropertyChanged(nameof(ShowChangePlan));
                OnPropertyChanged(nameof(CanConfirmChange));
            }
        }
    }

    public bool HasPaidSubscription => Status is { IsPaid: true, SubscriptionId: not null };

    public bool CancelAtPeriodEnd => Status?.CancelAtPeriodEnd ?? false;

    public bool IsInGracePeriod => Status?.IsInGracePeriod ?? false;

    /// <summary>Известно, что у аккаунта ровно одна подписка.</summary>
    public bool KnownToBeTheOnlySubscription => Status?.SubscriptionCount == 1;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool HasInfo => !string.IsNullOrEmpty(InfoMessage);

    /// <summary>Загружает статус подписки и список доступных планов.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var response = await _client.GetSubscriptionStatusAsync();
            if (response.IsSuccess && response.Data != null)
            {
                Status = response.Data;
                // New status invalidates any open preview, since the current plan and period may
                // have changed.
                ClearChangePreview();
                await RefreshAvailablePlansAsync();
            }
            else
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["SubscriptionTab_StatusLoadFailed"];
            }
        }
        catch (Exception ex)
        {
            _logger.Error("ProductSubscriptionViewModel.LoadAsync: " + ex.Message, null);
            ErrorMessage = LocalizationService.Instance.GetString("ProductDialog_ConnectionError", ex.Message);
        }
    }

    private async Task RefreshAvailablePlansAsync()
    {
        // The list is emptied even when changing is not allowed, so a stale list never keeps the
        // change block visible.
        _availablePlans.Clear();
        var source = PlanOptionsSource;
        if (CanChangePlan && source != null)
        {
            try
            {
                // CancellationToken.None: a status reload never cancels plan loading midway.
                foreach (var option in await source(CancellationToken.None))
                {
                    _availablePlans.Add(option);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("ProductSubscriptionViewModel.RefreshAvailablePlansAsync: " + ex.Message, null);
            }
        }

        // ShowChangePlan depends on the collection's contents, which Status notifications do not
        // cover, so it is raised after the refill.
        OnPropertyChanged(nameof(ShowChangePlan));
    }

    private static bool IsOnline => ConnectivityMonitor.Instance.MayTryServer;

    /// <summary>Без связи с сервером показывает сообщение и возвращает <c>true</c>.</summary>
    private bool RejectWhenOffline()
    {
        if (IsOnline)
        {
            return false;
        }

        ErrorMessage = LocalizationService.Instance["SubscriptionTab_StatusLoadUnavailableOffline"];
        return true;
    }

    private void NotifyPendingPlanChanged()
    {
        OnPropertyChanged(nameof(ShowProrationPreview));
        OnPropertyChanged(nameof(PendingPlanName));
        OnPropertyChanged(nameof(CanConfirmChange));
    }

    private void NotifyProrationChanged()
    {
        OnPropertyChanged(nameof(ProrationAmountText));
        OnPropertyChanged(nameof(CanConfirmChange));
    }

    private void NotifyPreviewErrorChanged()
    {
        OnPropertyChanged(nameof(HasPreviewError));
        OnPropertyChanged(nameof(CanConfirmChange));
    }

    private void NotifyErrorMessageChanged()
    {
        OnPropertyChanged(nameof(HasError));
    }

    private void NotifyInfoMessageChanged()
    {
        OnPropertyChanged(nameof(HasInfo));
    }
}
