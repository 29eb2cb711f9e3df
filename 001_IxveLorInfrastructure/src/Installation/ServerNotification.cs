/*
 * Sends one installation-related notification and decides whether to defer it. An exception from
 * the send delegate or a retryable failure puts the deferred operation into the queue, when a
 * queue is given. The two known refusal codes are logged with localized text, and any other
 * refusal is recorded in the failure funnel. Only success returns true.
 */
using System;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Доставка уведомлений о фактах установки и установленной версии.
/// </summary>
public static class ServerNotification
{
    /// <summary>
    /// Отправляет уведомление. Исключение <paramref name="send"/> трактуется как обрыв: снимок уходит
    /// в очередь. Повторяемый отказ — тоже в очередь. Окончательный отказ сервера в очередь не ставится.
    /// </summary>
    public static async Task<bool> SendOrDeferAsync(
        Func<Task<InstallationResult>> send,
        PendingOperation deferred,
        PendingOperationQueue? queue)
    {
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(deferred);

        InstallationResult result;
        try
        {
            // The send delegate is invoked exactly once per call; retrying is left to whoever
            // drains the queue.
            result = await send().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(SendOrDeferAsync));
            // With no queue the operation is only recorded in the funnel and then dropped.
            queue?.Enqueue(deferred);

            return false;
        }

        if (result.IsSuccess)
        {
            return true;
        }

        if (result.IsRetryableFailure)
        {
            queue?.Enqueue(deferred);
            return false;
        }

        // Codes are compared case-sensitively. Known refusals are final, so they are logged but
        // not queued.
        if (string.Equals(result.ErrorCode, "PRODUCT_NOT_ON_STOREFRONT",
                StringComparison.Ordinal))
        {
            IxveLor.Infrastructure.Logging.IpcDiagLog.Write(
                IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                    "Refusal_PRODUCT_NOT_ON_STOREFRONT"));
            return false;
        }

        if (string.Equals(result.ErrorCode, "PRODUCT_BLOCKED",
                StringComparison.Ordinal))
        {
            IxveLor.Infrastructure.Logging.IpcDiagLog.Write(
                IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString(
                    "Refusal_PRODUCT_BLOCKED"));
            return false;
        }

        // Неизвестный код отказа — в воронку сбоев.
        IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(
            new System.InvalidOperationException(
                $"Сервер отказал в уведомлении {deferred.Type}: {result.StatusCode} {result.ErrorCode}"),
            nameof(SendOrDeferAsync));
        // Unknown refusals are not queued either; the funnel entry carries the operation type,
        // HTTP status and error code.
        return false;
    }
}
