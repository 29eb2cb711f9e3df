using IxveLor.Infrastructure.ApiClient;
namespace Syberio.Commands.User.Billing;

/// <summary>Where the payment flow reports what it learns about an order.</summary>
public interface IPaymentStatusView
{
    void ShowOrderStatus(PaymentOrderStatusResponse data);
    void ShowConfirmationUrl(string url);
    /// <summary>
    /// The title and the details are passed as two separate texts.
    /// </summary>
    void ShowTerminalProblem(string title, string details);
}
