using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.SDK;

/// <summary>
/// Публичный API для проверки лицензии IxveLor.
/// </summary>
public static partial class IxveLorLicense
{
    /// <summary>
    /// Возвращает последний результат, если инициализация уже завершена; иначе ждёт её
    /// не дольше <paramref name="timeout"/> и по истечении времени возвращает
    /// <see cref="LicenseResult.NotCheckedYet"/>.
    /// </summary>
    private static async Task<LicenseResult> WaitForResultAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // A finished initialization with a stored result answers at once, without touching the
        // pending task or the delay.
        if (initialized && latestResult != null)
            return latestResult;

        var delayTask = Task.Delay(timeout, cancellationToken);
        // Whichever finishes first wins; a cancelled token completes the delay task as cancelled,
        // so the await itself does not throw and the call returns NotCheckedYet.
        if (await Task.WhenAny(pendingResult.Task, delayTask).ConfigureAwait(false) != pendingResult.Task)
            return LicenseResult.NotCheckedYet();
        return await pendingResult.Task.ConfigureAwait(false);
    }

    private enum DenialDecision
    {
        Off = 0,
        On = 1,
        Auto = 2,
        Forced = 3
    }

    private static class FeatureFilterHolder
    {
        public static Func<string, bool>? Filter;
    }
}
