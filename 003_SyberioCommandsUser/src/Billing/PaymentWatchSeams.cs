/*
 * Gathers replaceable delegates for status lookups, delays, the clock, timeout changes and license
 * or maintenance side effects, so calling code can swap each dependency.
 */
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Billing;

public sealed class PaymentWatchSeams
{
    /// <summary>
    /// Both status delegates throw InvalidOperationException until assigned, so they must be set
    /// before use.
    /// </summary>
    public Func<Guid, CancellationToken, Task<PaymentResult<PaymentOrderStatusResponse>>> GetStatusAsync { get; set; } = (_, _) => throw new InvalidOperationException();

    public Func<Guid, CancellationToken, Task<PaymentResult<PaymentOrderStatusResponse>>> SyncStatusAsync { get; set; } = (_, _) => throw new InvalidOperationException();

    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// By default this calls CancelAfter, which restarts the source's cancellation countdown from
    /// the given timeout.
    /// </summary>
    public Action<CancellationTokenSource, TimeSpan> AdjustTimeout { get; set; } = static (cts, timeout) => cts.CancelAfter(timeout);

    /// <summary>
    /// These defaults do nothing, so the side effects are optional.
    /// </summary>
    public Action<Guid> InvalidateProductLicense { get; set; } = static _ => { };

    public Func<Task> InvalidatePoolLicensesAsync { get; set; } = static () => Task.CompletedTask;

    public Func<Guid, Guid, Task> OfferMaintenanceAsync { get; set; } = static (_, _) => Task.CompletedTask;
}
