using System.Diagnostics;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Модель заказа для <see cref="PaymentFlowService"/>; маппится в <see cref="PaymentCreateOrderRequest"/>.
/// </summary>
public sealed class PaymentOrderSpec
{
    public Guid ProductId { get; set; }
    public Guid PlanId { get; set; }
    public Guid? LicenseId { get; set; }

    /// <summary>Purchase | Renewal | Upgrade | Addon | Trial (как в Create Order).</summary>
    public string Type { get; set; } = "Purchase";

    /// <summary>
    /// The server receives this value unchanged, since CreateOrderAsync sends it without any range
    /// check.
    /// </summary>
    public int Quantity { get; set; } = 1;

    /// <summary>CreateOrder only: activation | month | year | lifetime (else server defaults from plan duration).</summary>
    public string? SubscriptionPeriod { get; set; }

    public string? Currency { get; set; }
    public string? PromoCode { get; set; }
}

/// <summary>
/// Результат пользовательского шага оплаты: успех, стадия сбоя,
/// ошибка с кодом сервера и сообщением, либо <see cref="ConfirmationUrl"/>, когда ссылка
/// открыта в браузере.
/// </summary>
public sealed class PaymentFlowResult
{
    public bool IsSuccess { get; set; }
    public PaymentFlowStage Stage { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    public Guid OrderId { get; set; }
    public string? ConfirmationUrl { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }

    public static PaymentFlowResult Success(Guid orderId, string confirmationUrl) => new()
    {
        IsSuccess = true, OrderId = orderId, ConfirmationUrl = confirmationUrl,
    };

    public static PaymentFlowResult Failure(string code, string message,
        PaymentFlowStage stage = PaymentFlowStage.Unknown) => new()
    {
        IsSuccess = false, ErrorCode = code, ErrorMessage = message, Stage = stage,
    };
}

/// <summary>
/// Пользовательский шаг «оплатить заказ». Использует существующий
/// <see cref="PaymentApiClient"/> — здесь только оркестровка шага оплаты и классификация ошибок.
/// </summary>
public class PaymentFlowService : IPaymentFlowService
{
    /// <summary>Специальный код (не сервера): используется, когда внешний браузер не сумел
    /// запуститься — стадия <see cref="PaymentFlowStage.OpenBrowser"/>.</summary>
    public const string BrowserLaunchFailedCode = "BROWSER_LAUNCH_FAILED";

    /// <summary>Код расхождения суммы перед оплатой.</summary>
    public const string AmountChangedCode = "AMOUNT_CHANGED";

    private readonly PaymentApiClient _payments;

    public PaymentFlowService(PaymentApiClient payments)
    {
        ArgumentNullException.ThrowIfNull(payments);
        _payments = payments;
    }

    /// <summary>
    /// This constructor leaves _payments null, so every public call on that path hits the "not
    /// initialized" guard unless it is overridden.
    /// </summary>
    protected PaymentFlowService()
    {
        _payments = null!;
    }

    /// <summary>Шаг «упаковать в заказ»: Create Order с PlanId из уже полученного каталога.
    /// При отказе сервера возвращает <see cref="PaymentFlowStage.CreateOrder"/> и код/сообщение сервера.</summary>
    public async Task<PaymentFlowResult> CreateOrderAsync(PaymentOrderSpec order, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        var request = new PaymentCreateOrderRequest
        {
            ProductId = order.ProductId,
            PlanId = order.PlanId,
            LicenseId = order.LicenseId,
            Type = order.Type,
            Quantity = order.Quantity,
            SubscriptionPeriod = order.SubscriptionPeriod,
            Currency = order.Currency,
            PromoCode = order.PromoCode,
            IdempotencyKey = Guid.NewGuid().ToString(),
        };
        // The check comes after building the request but before any network call, so no order can
        // be sent without a client.
        if (_payments is null)
            throw new InvalidOperationException("PaymentApiClient is not initialized.");
        var created = await _payments.CreateOrderAsync(request, ct).ConfigureAwait(false);
        if (!created.IsSuccess || created.Data is null)
            return PaymentFlowResult.Failure(
                created.ErrorCode ?? "ORDER_FAILED",
                created.ErrorMessage ?? LocalizationService.Instance["Payment_CreateOrderFailed"],
                PaymentFlowStage.CreateOrder);
        return new PaymentFlowResult
        {
            IsSuccess = true, OrderId = created.Data.OrderId,
            Amount = created.Data.Amount, Currency = created.Data.Currency,
        };
    }
    /// <summary>
    /// Предпросмотр промокода и скидки до окончательного CreateOrder.
    /// Заказ при этом не создаётся.
    /// </summary>
    public async Task<PaymentPromoPreviewResponse> PreviewPromoAsync(string promoCode,
        PaymentOrderSpec order, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentException.ThrowIfNullOrWhiteSpace(promoCode);
        if (_payments is null)
            throw new InvalidOperationException("PaymentApiClient is not initialized.");
        // The preview request carries no IdempotencyKey because no order is created.
        var request = new PaymentCreateOrderRequest
        {
            ProductId = order.ProductId,
            PlanId = order.PlanId,
            LicenseId = order.LicenseId,
            Type = order.Type,
            Quantity = order.Quantity,
            SubscriptionPeriod = order.SubscriptionPeriod,
            Currency = order.Currency,
            PromoCode = promoCode,
        };
        var result = await _payments.PreviewPromoCodeAsync(request, ct).ConfigureAwait(false);
        // A failed call is turned into an invalid preview and never thrown, so the UI always gets
        // a response to show.
        return result.IsSuccess && result.Data is not null
            ? result.Data
            : new PaymentPromoPreviewResponse
            {
                Valid = false,
                ErrorCode = result.ErrorCode,
                ErrorMessage = result.ErrorMessage,
            };
    }

    /// <summary>Шаг «Оплатить»: перед инициированием подтверждает у сервера (Get Order
    /// Status), что сумма заказа <paramref name="confirmedAmount"/> ещё актуальна;
    /// при расхождении возвращает <see cref="PaymentFlowResult.ErrorCode"/>
    /// <see cref="AmountChangedCode"/> с обновлённой суммой (вызывающий UI просит подтвердить заново).
    /// Если у заказа в статусе Pending уже есть ссылка подтверждения — открывает её; иначе инициирует
    /// транзакцию у провайдера и открывает <c>confirmation_url</c> во внешнем браузере.
    /// Ошибки возвращаются с кодом/сообщением сервера и стадией
    /// <see cref="PaymentFlowStage.InitiatePayment"/>.</summary>
    /// <param name="personalDataConsentGiven">Явное согласие пользователя на обработку
    /// персональных данных (checkbox), передаётся серверу при инициировании оплаты.</param>
    public async Task<PaymentFlowResult> PayAsync(Guid orderId, decimal confirmedAmount,
        bool personalDataConsentGiven, CancellationToken ct = default)
    {
        if (_payments is null)
            throw new InvalidOperationException("PaymentApiClient is not initialized.");
        // The status is fetched fresh even when the caller has just created the order, because the
        // amount may change between create and pay.
        var status = await _payments.GetOrderStatusAsync(orderId, ct).ConfigureAwait(false);
        if (!status.IsSuccess || status.Data is null)
            return PaymentFlowResult.Failure(
                status.ErrorCode ?? "ORDER_STATUS_FAILED",
                status.ErrorMessage ?? LocalizationService.Instance["Payment_OrderCheckFailed"],
                PaymentFlowStage.InitiatePayment);
        // This is exact decimal equality, so 100.0 and 100.00 match but any rounding difference
        // counts as a change.
        if (status.Data.Amount != confirmedAmount)
        {
            var changed = PaymentFlowResult.Failure(
                AmountChangedCode,
                LocalizationService.Instance["Payment_AmountChangedConfirmNew"],
                PaymentFlowStage.ConfirmAmount);
            // OrderId and the new amount are filled in so the UI can ask for re-confirmation and
            // call PayAsync again with Amount.
            changed.OrderId = orderId;
            changed.Amount = status.Data.Amount;
            changed.Currency = status.Data.Currency;
            return changed;
        }
        // A Pending order that already has a link reuses it instead of starting a second provider
        // transaction. The status is normalised to PascalCase so wire casing like "pending" still
        // matches.
        if (!string.IsNullOrEmpty(status.Data.ConfirmationUrl)
            && string.Equals(IxveLor.Contracts.Serialization.EnumWireFormat.PascalCase(status.Data.Status ?? string.Empty), "Pending", StringComparison.Ordinal))
            return Open(orderId, status.Data.ConfirmationUrl);
        // The provider name is fixed here; this path is the only one that sends the consent flag.
        return await InitiateAndOpenAsync(orderId, "yookassa", personalDataConsentGiven, ct).ConfigureAwait(false);
    }

    /// <summary>Заказ, уже переведённый в Pending через Initiate, — открывает
    /// <c>confirmation_url</c> во внешнем браузере без повторной проверки суммы и без
    /// повторного Initiate.</summary>
    public PaymentFlowResult OpenStartedPayment(Guid orderId, string confirmationUrl)
    {
        // An empty link means no transaction has been started yet, so this is reported as an
        // initiate-stage failure.
        if (string.IsNullOrEmpty(confirmationUrl))
            return PaymentFlowResult.Failure("INITIATE_FAILED",
                LocalizationService.Instance["Payment_NoPaymentLink"],
                PaymentFlowStage.InitiatePayment);
        return Open(orderId, confirmationUrl);
    }

    private async Task<PaymentFlowResult> InitiateAndOpenAsync(Guid orderId, string provider,
        bool personalDataConsentGiven, CancellationToken ct)
    {
        var returnBase = ConfigurationManager.Instance.Configuration.PaymentReturnBaseUrl;
        var returnUrl = $"{returnBase}/?orderId={orderId}";
        var request = new PaymentInitiatePaymentRequest
        {
            Provider = provider,
            ReturnUrl = returnUrl,
            PersonalDataConsentGiven = personalDataConsentGiven,
        };
        var initiated = await _payments.InitiatePaymentAsync(orderId, request, ct).ConfigureAwait(false);
        // A success with no confirmation URL is treated as a failure, since there is nothing to
        // open.
        if (!initiated.IsSuccess || initiated.Data is null || string.IsNullOrEmpty(initiated.Data.ConfirmationUrl))
            return PaymentFlowResult.Failure(
                initiated.ErrorCode ?? "INITIATE_FAILED",
                initiated.ErrorMessage ?? LocalizationService.Instance["Payment_InitiateFailed"],
                PaymentFlowStage.InitiatePayment);
        return Open(orderId, initiated.Data.ConfirmationUrl);
    }

    /// <summary>Открытие во внешнем браузере: <see cref="Process.Start(ProcessStartInfo)"/>
    /// с <c>UseShellExecute</c>; сбой запуска браузера не выдаётся за ошибку
    /// сервера — возвращается стадия <see cref="PaymentFlowStage.OpenBrowser"/> с
    /// <see cref="PaymentFlowResult.ConfirmationUrl"/>, чтобы UI мог показать ссылку.</summary>
    private PaymentFlowResult Open(Guid orderId, string confirmationUrl)
    {
        try
        {
            OpenInBrowser(confirmationUrl);
        }
        catch (Exception ex)
        {
            // IsSuccess stays true because the payment was started; the caller must check
            // ErrorCode and show ConfirmationUrl so the user can open it by hand.
            return new PaymentFlowResult
            {
                IsSuccess = true,
                OrderId = orderId,
                ConfirmationUrl = confirmationUrl,
                ErrorCode = BrowserLaunchFailedCode,
                ErrorMessage = ex.Message,
                Stage = PaymentFlowStage.OpenBrowser,
            };
        }
        return PaymentFlowResult.Success(orderId, confirmationUrl);
    }

    /// <summary>Only HTTPS confirmation URLs are launched.</summary>
    protected virtual void OpenInBrowser(string url)
    {
        // This check runs before the test skip, so non-HTTPS URLs are rejected even in tests. The
        // exception turns into an OpenBrowser result in Open.
        if (!PaymentUrlGuard.IsHttpsUrl(url))
            throw new InvalidOperationException(
                $"SEC-32: cannot open URL in browser — scheme is not HTTPS or URL is invalid: '{url}'. " +
                "Only HTTPS confirmation URLs are accepted.");
        // Setting the variable to "1" skips only the launch; the URL still has to pass the HTTPS
        // check.
        if (string.Equals(Environment.GetEnvironmentVariable("IXVELOR_TEST_SKIP_OPEN_BROWSER"), "1", StringComparison.Ordinal))
            return;
        // UseShellExecute makes the OS hand the URL to its default browser. Without it, Start
        // would try to run the URL as a file.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
