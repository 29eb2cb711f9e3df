/*
 * Tracks how often and until when the user postponed an update, for each app. UpdatePostponeState
 * is an immutable snapshot read from stored settings, with its timestamps forced to UTC.
 * UpdatePostponePolicy computes the postpones left, whether a pause is active, the new state after
 * another postpone, whether an offer is suppressed and how long the check loop waits. A state
 * counts only when its version matches the offered one, ignoring case; otherwise it is treated as
 * absent.
 */
namespace IxveLor.Infrastructure.Updates;

public sealed class UpdatePostponeState
{
    public string? Version { get; init; }
    public int Count { get; init; }
    public DateTime? PressedAtUtc { get; init; }
    public DateTime? UntilUtc { get; init; }

    public static UpdatePostponeState FromSettings(UpdateSettings settings, string appName)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(appName);

        // A missing dictionary, a missing entry or a null entry all give an empty state (null
        // version, count 0), which the policy treats as never postponed.
        if (settings.Postpones is null
            || !settings.Postpones.TryGetValue(appName, out var stored)
            || stored is null)
        {
            return new UpdatePostponeState();
        }

        return new UpdatePostponeState
        {
            Version = stored.Version,
            Count = stored.Count,
            PressedAtUtc = NormalizeUtc(stored.PressedAtUtc),
            UntilUtc = NormalizeUtc(stored.UntilUtc),
        };
    }

    /// <summary>
    /// Unspecified kind is taken as already UTC and only relabelled, not shifted; Local values are
    /// converted.
    /// </summary>
    private static DateTime? NormalizeUtc(DateTime? value) => value?.Kind switch
    {
        DateTimeKind.Utc => value.Value,
        DateTimeKind.Local => value.Value.ToUniversalTime(),
        _ => value is null ? null : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc),
    };
}

public static class UpdatePostponePolicy
{
    /// <summary>Сколько раз пользователь может отложить обязательное обновление.</summary>
    public const int MaxPostpones = 3;

    /// <summary>Длительность одной паузы.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromHours(24);

    public static int RemainingFor(UpdatePostponeState? state, string version)
    {
        if (state is null || !SameVersion(state, version))
            return MaxPostpones;

        // A negative stored count is treated as 0 and the result is clamped to 0..3; for example,
        // count 5 gives 3 - 5 = -2, which clamps to 0.
        return Math.Clamp(MaxPostpones - Math.Max(0, state.Count), 0, MaxPostpones);
    }

    public static bool IsActiveFor(UpdatePostponeState? state, string version, DateTime nowUtc)
    {
        if (state is null || !SameVersion(state, version))
            return false;
        if (state.PressedAtUtc is not { } pressedAtUtc || state.UntilUtc is not { } untilUtc)
            return false;

        // The window is half-open: the pause is active from the press time inclusive until the end
        // time exclusive, so a clock set earlier than the press time counts as inactive.
        return nowUtc >= pressedAtUtc && nowUtc < untilUtc;
    }

    public static UpdatePostponeState RecordPostpone(
        UpdatePostponeState? state, string version, DateTime nowUtc)
    {
        // A different version restarts the count at 1; for example, count 2 for "1.2.0" becomes 3
        // when "1.2.0" is postponed again, but 1 for "1.3.0".
        var count = (state is not null && SameVersion(state, version) ? Math.Max(0, state.Count) : 0) + 1;
        return new UpdatePostponeState
        {
            Version = version,
            Count = count,
            PressedAtUtc = nowUtc,
            UntilUtc = nowUtc + Duration,
        };
    }

    /// <summary>
    /// Подавляется ли предложение: только обязательное обновление при активной паузе,
    /// если паузу следует учитывать.
    /// </summary>
    public static bool SuppressesOffer(bool respectPostpone, bool isRequired, bool postponeActive)
        => respectPostpone && isRequired && postponeActive;

    /// <summary>
    /// Задержка цикла проверки: если пауза кончается раньше интервала проверки —
    /// ждём только до её конца.
    /// </summary>
    public static TimeSpan LoopDelayFor(TimeSpan checkInterval, TimeSpan? postponeEndsIn)
        => postponeEndsIn is { } ends && ends >= TimeSpan.Zero && ends < checkInterval
            ? ends
            : checkInterval;

    /// <summary>
    /// A null stored version never matches a non-null version.
    /// </summary>
    private static bool SameVersion(UpdatePostponeState state, string version)
        => string.Equals(state.Version, version, StringComparison.OrdinalIgnoreCase);
}
