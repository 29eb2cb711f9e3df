namespace IxveLor.SDK;

/// <summary>
/// Texts of the SDK's own error results and log lines. A *Title is the Localizer key and the
/// matching *Message its Russian fallback; *Prefix/*Suffix wrap values in diagnostic lines.
/// </summary>
internal static class LicenseErrorCatalog
{
    internal const string RateLimitedTitle = "Lic.RateLimited";
    internal const string RateLimitedMessage = "Слишком много проверок лицензии подряд. Повторите через минуту.";
    internal const string CheckRateLimitedLogPrefix = "License check rate-limited, retry after ";
    internal const string SessionRateLimitedLogPrefix = "Session start rate-limited, retry after ";
    internal const string RateLimitedLogSuffix = " s";
    internal const string SessionRateLimitedTitle = "Session.RateLimited";
    internal const string SessionRateLimitedMessage = "Слишком много попыток занять место. Повторите через минуту.";
    internal const string SdkNotInitializedTitle = "Sdk.NotInitialized";
    internal const string SdkNotInitializedMessage = "Лицензирование ещё не инициализировано.";
    internal const string NotActivatedTitle = "Lic.NotActivated";
    internal const string NotActivatedMessage = "Лицензия продукта ещё не проверена: сначала выполните проверку лицензии.";
    internal const string OfflineRegistrationTitle = "Session.CloudOnly";
    internal const string OfflineRegistrationMessage = "Место занимается только для облачной лицензии.";
    internal const string SessionStartFailedTitle = "Session.StartFailed";
    internal const string SessionStartFailedMessage = "Не удалось занять место.";
    internal const string SdkSessionNotReadyTitle = "Usage.InvalidRequest";
    internal const string SdkSessionNotReadyMessage = "Не указаны фича или лимит.";
    internal const string UsageReportFailedTitle = "Usage.ReportFailed";
    internal const string UsageReportFailedMessage = "Не удалось записать расход лимита.";
    internal const string UsageReportFailedPrefix = "Usage report failed: ";
    internal const string UsageReportExceptionMessage = "Usage report exception: ";
    internal const string UsageQueryFailedPrefix = "Usage query failed: ";
    internal const string UsageQueryExceptionMessage = "Usage query exception: ";
    internal const string UpdateCheckFailedPrefix = "Update check failed: ";
    internal const string UpdateAvailableFallbackVersion = "unknown";
    internal const string HeartbeatAlreadyRunningMessage = "Heartbeat pass already running, tick skipped";
    internal const string HeartbeatFailedPrefix = "Heartbeat failed for ";
    internal const string HeartbeatBatchFailedPrefix = "Heartbeat pass failed: ";
}
