using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Billing;

/// <summary>The payment window's defaults and the refusal codes it tells apart.</summary>
public static class ApiClientDefaults
{
    /// <summary>The currency shown when an order names none.</summary>
    public const string Currency = PageHelpers.DefaultCurrency;

    /// <summary>The server charged a different amount than the draft named.</summary>
    public const string RefusalAmountChanged = PaymentFlowService.AmountChangedCode;

    /// <summary>The payment page was created but not opened (the code PaymentDialog reads too).</summary>
    public const string RefusalTillNotOpened = "till_not_opened";
}
