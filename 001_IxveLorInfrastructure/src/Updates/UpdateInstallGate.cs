using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Решение «Установить» — можно ли запускать установщик сейчас, и ключ
/// причины отказа.
/// </summary>
public sealed record UpdateInstallDecision(bool Allowed, string? ReasonKey);

public static class UpdateInstallGate
{
    /// <summary>Сейчас работает AutoCAD — установку запускать нельзя.</summary>
    public const string AutoCadRunningKey = "Update_BlockedAutoCadRunning";

    public static UpdateInstallDecision Decide(bool autoCadRunning)
    {
        // The reason key is set only on refusal; null when allowed.
        return autoCadRunning
            ? new UpdateInstallDecision(false, AutoCadRunningKey)
            : new UpdateInstallDecision(true, null);
    }

    /// <summary>
    /// Решение о запуске установщика + сам запуск. <paramref name="launch"/> не
    /// вызывается вообще, когда решение — отказ. Решение отдаётся в
    /// <paramref name="decision"/>: его причину (отказ) зовущему коду надо доложить
    /// наверх, а не проглотить.
    /// </summary>
    public static T? LaunchIfAllowed<T>(
        Func<bool> autoCadRunning,
        Func<T?> launch,
        out UpdateInstallDecision decision) where T : class
    {
        ArgumentNullException.ThrowIfNull(autoCadRunning);
        ArgumentNullException.ThrowIfNull(launch);

        // The AutoCAD check runs right before launch so the decision reflects the current state.
        decision = Decide(autoCadRunning());
        // On refusal, launch is never called and null is returned; callers read the reason from
        // decision.
        if (!decision.Allowed)
            return null;

        return launch();
    }
}
