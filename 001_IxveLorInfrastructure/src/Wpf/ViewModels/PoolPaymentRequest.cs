/*
 * Immutable parameters for opening the pool payment modal. OrderId may be null, but a null
 * PaymentUrl makes the constructor throw. The pre-given consent flag is derived from two stored
 * flags.
 */
namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>Параметры перехода в модальное окно оплаты пула продуктов.</summary>
public sealed class PoolPaymentRequest
{
    public PoolPaymentRequest(
        Guid? orderId,
        string paymentUrl,
        decimal amount,
        bool amountConfirmed = false,
        bool personalDataConsentGiven = false)
    {
        OrderId = orderId;
        PaymentUrl = paymentUrl ?? throw new ArgumentNullException(nameof(paymentUrl));
        Amount = amount;
        AmountConfirmed = amountConfirmed;
        PersonalDataConsentGiven = personalDataConsentGiven;
    }

    public Guid? OrderId { get; }
    public string PaymentUrl { get; }
    public decimal Amount { get; }
    public bool AmountConfirmed { get; }

    /// <summary>Первая половина согласия получена до выставления заказа.</summary>
    public bool PersonalDataConsentGiven { get; }

    /// <summary>
    /// True only when consent was given and the amount is unconfirmed. Consent true with confirmed
    /// false gives true; consent true with confirmed true gives false.
    /// </summary>
    public bool PersonalDataConsentPreGiven => PersonalDataConsentGiven && !AmountConfirmed;
}
