/*
 * Opens the payment window for a pool order request, or shows a notice and returns null when the
 * request has no order id yet. The request becomes one successful payment result in CNY. If the
 * amount is confirmed, that result is passed in directly; otherwise a draft callback returns it.
 * Any exception is recorded and shown as a pool network error, and the method returns null.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf.ViewModels;
using System.Windows;
using Syberio.Commands.User.Billing;

namespace App.ErrorReporting;

internal static class PaymentDialogLauncher
{
    private static LocalizationService L => LocalizationService.Instance;
    public static PaymentDialogOutcome? ShowPaymentDialog(FrameworkElement owner, PoolPaymentRequest request, string title, string subtitle)
    {
        ArgumentNullException.ThrowIfNull(owner);ArgumentNullException.ThrowIfNull(request);
        if(request.OrderId is not {}orderId){NotificationService.Instance.ShowInfo(L[Str.Msg_ActivationOrderNotReady],6000);return null;}
        // Exactly one of ConfirmedPayment and CreateDraftAsync is set, and both carry the same
        // result object.
        try{var confirmed=new PaymentFlowResult{IsSuccess=true,OrderId=orderId,Amount=request.Amount,Currency="CNY",ConfirmationUrl=request.PaymentUrl};return PaymentDialog.ShowFrom(owner,new PaymentWindowRequest{Title=title,Subtitle=subtitle,OrderType="pool",ConfirmedPayment=request.AmountConfirmed?confirmed:null,CreateDraftAsync=request.AmountConfirmed?null:_=>Task.FromResult(confirmed),PersonalDataConsentPreGiven=request.PersonalDataConsentPreGiven}); }
        catch(Exception e){ FailureFunnel.Record(e,"activation.pool.content","payment",null); NotificationService.Instance.ShowError(string.Format(L[Str.Msg_PoolNetworkError],e.Message),5000); return null; }
    }
}
