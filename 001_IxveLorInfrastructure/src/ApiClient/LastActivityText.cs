using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Единый источник отображения «последняя работа»: форматирование
/// локального времени и локализованных источников активности для панелей,
/// чтобы подписи и формат не расходились.</summary>
public static class LastActivityText
{
    /// <summary>UTC-момент активности → локальное время «dd.MM.yyyy HH:mm»; «—» для null.</summary>
    public static string For(DateTime? lastActivityAtUtc)
    {
        if (lastActivityAtUtc is null)
            return "—";

        // A value with Kind Unspecified is treated as UTC. Without this, ToLocalTime would treat
        // it as local and shift nothing, showing UTC as local time.
        var utc = lastActivityAtUtc.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(lastActivityAtUtc.Value, DateTimeKind.Utc)
            : lastActivityAtUtc.Value;
        // Example: 2024-05-01 21:30 UTC in UTC+3 shows as 02.05.2024 00:30. The fixed pattern
        // keeps this order of fields whatever the culture.
        return utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Код источника активности ("login", "panel", "plugin", "audit") → локализованная
    /// подпись; неизвестный код — как есть; null — «—».</summary>
    public static string Source(string? source)
    {
        // The codes are matched case-sensitively, so "Login" falls through and is shown unchanged.
        return source switch
        {
            "login" => LocalizationService.Instance["AdminActivity_SourceLogin"],
            "panel" => LocalizationService.Instance["AdminActivity_SourcePanel"],
            "plugin" => LocalizationService.Instance["AdminActivity_SourcePlugin"],
            "audit" => LocalizationService.Instance["AdminActivity_SourceAudit"],
            null => "—",
            _ => source,
        };
    }
}
