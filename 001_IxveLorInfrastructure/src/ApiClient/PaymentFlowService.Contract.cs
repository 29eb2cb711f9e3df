using System.Net.Http.Json;
using System.Text.Json;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Поток покупки: создание заказа, подтверждение суммы, оплата и открытие ссылки.
/// </summary>
public interface IPaymentFlowService
{
    /// <summary>Создаёт заказ.</summary>
    Task<PaymentFlowResult> CreateOrderAsync(PaymentOrderSpec order, CancellationToken ct = default);

    /// <summary>Считает промокод, не изменяя заказ.</summary>
    Task<PaymentPromoPreviewResponse> PreviewPromoAsync(string promoCode, PaymentOrderSpec order,
        CancellationToken ct = default);

    /// <summary>
    /// Подтверждает сумму и согласие на обработку персональных данных и начинает оплату.
    /// </summary>
    Task<PaymentFlowResult> PayAsync(Guid orderId, decimal confirmedAmount,
        bool personalDataConsentGiven, CancellationToken ct = default);

    /// <summary>
    /// Открывает ссылку, которую вернула оплата.
    /// </summary>
    PaymentFlowResult OpenStartedPayment(Guid orderId, string confirmationUrl);
}

/// <summary>Шаг, на котором поток вернул ошибку.</summary>
public enum PaymentFlowStage
{
    /// <summary>
    /// Unknown comes first so a default-initialised value never claims a real stage.
    /// </summary>
    Unknown,
    CreateOrder,
    ConfirmAmount,
    InitiatePayment,

    /// <summary>Оплата уже начата; открыть ссылку не удалось.</summary>
    OpenBrowser,

    /// <summary>Промокод не удалось посчитать.</summary>
    PromoPreview,
}
