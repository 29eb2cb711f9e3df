namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Форматирование UTC-метки последнего входа для панелей;
/// null — вход ещё не фиксировался, «—»; DateTime без указанного Kind трактуется как UTC.</summary>
public static class LastLoginText
{
    public static string For(DateTime? lastLoginAtUtc)
    {
        if (lastLoginAtUtc is null)
            return "—";

        // Same rule as LastActivityText.For: Unspecified means UTC, so both panels show the same
        // local time.
        var utc = lastLoginAtUtc.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(lastLoginAtUtc.Value, DateTimeKind.Utc)
            : lastLoginAtUtc.Value;
        // The format must stay identical to LastActivityText so that login and activity times line
        // up.
        return utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }
}
