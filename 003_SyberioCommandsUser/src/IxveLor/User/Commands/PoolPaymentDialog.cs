/*
 * Opens the payment dialog for a pool payment request that already carries an order, wrapping its
 * order id, amount and payment URL in a successful payment result. A confirmed amount hands that
 * result over as the confirmed payment; otherwise the draft-creation callback returns it. A
 * missing order id, or an exception while showing the dialog, ends in a notification and a null
 * outcome.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Syberio.Commands.User.Billing;

namespace IxveLor.User.Commands
{
    internal static class PoolPaymentDialog
    {
        private static LocalizationService Localization => LocalizationService.Instance;

        public static PaymentDialogOutcome ShowPoolPayment(FrameworkElement owner, PoolPaymentRequest request, string title, string subtitle)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(request);
            // The pattern both rejects a null order id and unwraps it into orderId for the payment
            // result.
            if (request.OrderId is not Guid orderId)
            {
                NotificationService.Instance.ShowInfo(Localization[ea.vf.bZ()], 6000);
                return null!;
            }
            try
            {
                PaymentFlowResult payment = new PaymentFlowResult
                {
                    IsSuccess = true,
                    OrderId = orderId,
                    Amount = request.Amount,
                    Currency = ea.vf.Bg(),
                    ConfirmationUrl = request.PaymentUrl
                };

                return PaymentDialog.ShowFrom(
                    owner,
                    new PaymentWindowRequest
                    {
                        Title = title,
                        Subtitle = subtitle,
                        OrderType = ea.vf.ak(),
                        ConfirmedPayment = request.AmountConfirmed ? payment : null,
                        CreateDraftAsync = request.AmountConfirmed ? null : (_ => Task.FromResult(payment)),
                        PersonalDataConsentPreGiven = request.PersonalDataConsentPreGiven
                    });
            }
            catch (Exception exc)
            {
                FailureFunnel.Record(exc, ea.vf.bz(), ea.vf.CA());
                NotificationService.Instance.ShowError(
                    string.Format(Localization[ea.vf.Ca()], exc.Message), 5000);
                return null!;
            }
        }
    }
}
