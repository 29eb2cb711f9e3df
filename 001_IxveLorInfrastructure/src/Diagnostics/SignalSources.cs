/*
 * Lowercase, hyphenated identifiers for the app that sends a diagnostic signal and for the source
 * that raised it, plus the enum of send results.
 */
namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>Приложения, от имени которых уходит сигнал.</summary>
public static class SignalClientApps
{
    public const string UserPanel = "user-panel";
    public const string DeveloperPortal = "developer-portal";
    public const string AdminPanel = "admin-panel";
    public const string AutoCadPlugin = "autocad-plugin";
}

/// <summary>Итог отправки сигнала.</summary>
public enum SignalSendOutcome
{
    /// <summary>
    /// Zero value, so an unset send outcome never reads as Delivered.
    /// </summary>
    Unknown,
    Delivered,
    Rejected,
    Unavailable,
    ServerError,
}

/// <summary>Источники сигнала.</summary>
public static class SignalSources
{
    /// <summary>
    /// Each source name is a fixed string; renaming a value changes how a signal's origin reads.
    /// </summary>
    public const string CrashReporter = "crash-reporter";
    public const string Logger = "logger";
    public const string ApiClient = "api-client";
    public const string ConnectivityMonitor = "connectivity-monitor";
    public const string UserReport = "user-report";
    public const string Plugin = "plugin";
    public const string SdkGateway = "sdk-gateway";
    public const string Installer = "installer";
}
