namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Чистое правило итогового бейджа «Уведомления» в левом меню.
///
/// <para>Три состояния — иначе не отличить «всё прочитано» от «не проверил»:</para>
/// <list type="bullet">
///   <item><c>Unknown</c> — любой источник неизвестен: цифра скрыта, бейдж «?» с
///     нейтральной заливкой;</item>
///   <item><c>KnownZero</c> — все источники известны и сумма равна 0: бейдж скрыт;</item>
///   <item><c>Nonzero</c> — все источники известны и сумма больше 0: цифра суммы
///     на предупреждающем красном.</item>
/// </list>
/// </summary>
public enum NotificationBadgeState
{
    Unknown,
    KnownZero,
    Nonzero,
}

public readonly struct NotificationBadgeOutcome
{
    public NotificationBadgeState State { get; }
    public int Count { get; }

    private NotificationBadgeOutcome(NotificationBadgeState state, int count)
    {
        State = state;
        Count = count;
    }

    /// <summary>
    /// Свернуть учтённые части в одно состояние. Каждая часть — (известна, количество);
    /// любая неизвестная часть, как и пустой набор, даёт Unknown.
    /// </summary>
    public static NotificationBadgeOutcome From(params (bool Known, int Count)[] parts)
    {
        // Null or empty input counts as Unknown, not as zero: with no sources nothing can be
        // called read.
        if (parts is null || parts.Length == 0)
            return new NotificationBadgeOutcome(NotificationBadgeState.Unknown, 0);

        int total = 0;
        foreach (var (known, count) in parts)
        {
            // A single unknown part ends the fold at once; the counts already summed are dropped
            // and Count stays 0.
            if (!known)
                return new NotificationBadgeOutcome(NotificationBadgeState.Unknown, 0);
            total += count;
        }

        // A total of 0 or less is KnownZero. For example, parts (true,3),(true,0) give Nonzero
        // 3, while (true,3),(false,5) give Unknown.
        return total > 0
            ? new NotificationBadgeOutcome(NotificationBadgeState.Nonzero, total)
            : new NotificationBadgeOutcome(NotificationBadgeState.KnownZero, 0);
    }

    /// <summary>Текст наклейки пункта; пуст в KnownZero (наклейка скрыта).</summary>
    public string BadgeText => State switch
    {
        NotificationBadgeState.Unknown => "?",
        NotificationBadgeState.Nonzero => Count > 99 ? "99+" : Count.ToString(),
        _ => string.Empty,
    };

    /// <summary>false только в KnownZero — наклейка скрыта.</summary>
    public bool IsVisible => State != NotificationBadgeState.KnownZero;

    /// <summary>true только в Nonzero — известная ненулевая сумма.</summary>
    public bool IsNonzero => State == NotificationBadgeState.Nonzero;

    /// <summary>Фон: «?» — нейтральный, цифра — предупреждающий красный.</summary>
    public string BackgroundResourceKey => State == NotificationBadgeState.Unknown
        ? "BadgeDefaultBg"
        : "ErrorBg";

    /// <summary>
    /// Uses the same split as the background: a neutral foreground for "?" and error text whenever
    /// a number is shown.
    /// </summary>
    public string ForegroundResourceKey => State == NotificationBadgeState.Unknown
        ? "BadgeDefaultFg"
        : "ErrorText";
}
