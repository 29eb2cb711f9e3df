/*
 * Three operator actions on a paid but unfulfilled order (refund, mark refunded manually, retry
 * activation) share one shape. Each builds a localized prompt from the order's amount and id and
 * shows a DangerousActionDialog. Only if the operator confirms does it send the dialog's reason to
 * the AdminApiClient. Each returns true when the action went through, or for retry when it is
 * already running, and false on cancel, API refusal or exception. Refusals show the server's text;
 * exceptions are recorded in FailureFunnel and shown as a load error. loc resolves every resource
 * key, and owner may be null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Действия поддержки над оплаченным, но не исполненным заказом — общие для всех
/// экранов, где такой заказ показан.
/// </summary>
public static class PaidUnfulfilledOrderActions
{
    /// <summary>
    /// Операторский возврат денег по заказу. Если у заказа есть лицензия, диалог
    /// дополнительно предупреждает о ней.
    /// </summary>
    public static async Task<bool> OperatorRefundAsync(
        AdminApiClient api,
        AdminPaidUnfulfilledOrder order,
        Func<string, string> loc,
        Window? owner)
    {
        // api, order and loc are required; owner may be null, and the dialogs then get no owner
        // window.
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(loc);

        var message = string.Format(CultureInfo.CurrentCulture, loc("Admin_PaidUnfulfilled_RefundConfirmFmt"),
            order.AmountFormatted, order.OrderId);
        // The license note is appended only when the order carries a license id, and a blank line
        // separates it from the prompt.
        if (order.LicenseId.HasValue)
            message += Environment.NewLine + Environment.NewLine + loc("Admin_PaidUnfulfilled_RefundConfirmLicenseNote");

        var dialog = new DangerousActionDialog(message, loc("Admin_PaidUnfulfilled_RefundButton")) { Owner = owner };
        // Anything but an explicit true, such as cancel or close, returns before any request, so
        // no reason is sent.
        if (dialog.ShowDialog() != true)
            return false;

        try
        {
            var result = await api.RequestOperatorRefundAsync(order.OrderId, dialog.Reason);
            if (!result.IsSuccess)
            {
                // The shown text falls back in order: server message, then error code, then the
                // generic localized error.
                ShowError(result.ErrorMessage ?? result.ErrorCode ?? loc("Common_Error"), loc, owner);
                return false;
            }

            ThemedMessageDialog.Show(loc("Admin_PaidUnfulfilled_RefundDone"), loc("Common_Success"),
                MessageBoxButton.OK, MessageBoxImage.Information, owner);
            return true;
        }
        catch (Exception ex)
        {
            // Any thrown exception, a network failure included, is recorded first and then
            // reported through Error_LoadWithMessage with its message; the method returns false
            // and does not rethrow.
            FailureFunnel.Record(ex, nameof(OperatorRefundAsync));
            ShowConnectionError(ex, loc, owner);
            return false;
        }
    }

    /// <summary>
    /// Отметить заказ как возвращённый вручную, вне автоматического возврата.
    /// Коды: Admin_PaidUnfulfilled_ManualRefund*.
    /// </summary>
    public static async Task<bool> MarkRefundedManuallyAsync(
        AdminApiClient api,
        AdminPaidUnfulfilledOrder order,
        Func<string, string> loc,
        Window? owner)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(loc);

        var message = string.Format(CultureInfo.CurrentCulture,
            loc("Admin_PaidUnfulfilled_ManualRefundPromptFmt"),
            order.AmountFormatted, order.OrderId);

        var dialog = new DangerousActionDialog(message, loc("Admin_PaidUnfulfilled_ManualRefundButton"))
        {
            Owner = owner
        };
        if (dialog.ShowDialog() != true)
            return false;

        try
        {
            // This follows the same flow as the refund, but the server call marks the order as
            // refunded by hand instead of requesting a refund.
            var result = await api.MarkRefundedManuallyAsync(order.OrderId, dialog.Reason);
            if (!result.IsSuccess)
            {
                ShowError(result.ErrorMessage ?? result.ErrorCode ?? loc("Common_Error"), loc, owner);
                return false;
            }

            ThemedMessageDialog.Show(loc("Admin_PaidUnfulfilled_ManualRefundDone"), loc("Common_Success"),
                MessageBoxButton.OK, MessageBoxImage.Information, owner);
            return true;
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(MarkRefundedManuallyAsync));
            ShowConnectionError(ex, loc, owner);
            return false;
        }
    }

    /// <summary>
    /// Повторная попытка активации по оплаченному заказу.
    /// </summary>
    public static async Task<bool> RetryActivationAsync(
        AdminApiClient api,
        AdminPaidUnfulfilledOrder order,
        Func<string, string> loc,
        Window? owner)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(loc);

        // Unlike the refund prompt, the retry prompt never gets a license note.
        var dialog = new DangerousActionDialog(
            string.Format(CultureInfo.CurrentCulture, loc("Admin_PaidUnfulfilled_RetryActivationPromptFmt"),
                order.AmountFormatted, order.OrderId),
            loc("Admin_PaidUnfulfilled_RetryActivationButton"))
        {
            Owner = owner
        };
        if (dialog.ShowDialog() != true)
            return false;

        try
        {
            var result = await api.RetryOrderActivationAsync(order.OrderId, dialog.Reason);
            if (!result.IsSuccess)
            {
                // Операция по этому заказу уже идёт — это не ошибка.
                if (OperatorActivationText.IsInProgress(result.ErrorCode))
                {
                    // The in-progress case is shown under the retry button's caption with an
                    // information icon, and it reports true to the caller.
                    ThemedMessageDialog.Show(loc("Admin_PaidUnfulfilled_RetryActivationInProgress"),
                        loc("Admin_PaidUnfulfilled_RetryActivationButton"),
                        MessageBoxButton.OK, MessageBoxImage.Information, owner);
                    return true;
                }

                ShowError(result.ErrorMessage ?? result.ErrorCode ?? loc("Common_Error"), loc, owner);
                return false;
            }

            // On success the message comes from OperatorActivationText.ForOutcome applied to the
            // returned data, not from a fixed resource key.
            ThemedMessageDialog.Show(OperatorActivationText.ForOutcome(result.Data, loc),
                loc("Admin_PaidUnfulfilled_RetryActivationButton"), MessageBoxButton.OK, MessageBoxImage.Information, owner);
            return true;
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(RetryActivationAsync));
            ShowConnectionError(ex, loc, owner);
            return false;
        }
    }

    /// <summary>
    /// API refusals use a warning icon under the Common_Error title.
    /// </summary>
    private static void ShowError(string message, Func<string, string> loc, Window? owner)
        => ThemedMessageDialog.Show(message, loc("Common_Error"), MessageBoxButton.OK,
            MessageBoxImage.Warning, owner);

    /// <summary>
    /// Error_LoadWithMessage is formatted with the current culture and receives only ex.Message.
    /// </summary>
    private static void ShowConnectionError(Exception ex, Func<string, string> loc, Window? owner)
        => ThemedMessageDialog.Show(string.Format(CultureInfo.CurrentCulture, loc("Error_LoadWithMessage"), ex.Message),
            loc("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Warning, owner);
}
