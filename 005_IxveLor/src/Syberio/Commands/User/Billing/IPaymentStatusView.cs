/*
 * Declares a view that shows payment order status, a confirmation URL, or a terminal problem.
 */
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Billing;

public interface IPaymentStatusView
{
    void ShowOrderStatus(PaymentOrderStatusResponse data);
    void ShowConfirmationUrl(string url);
    void ShowTerminalProblem(string title, string details);
}
