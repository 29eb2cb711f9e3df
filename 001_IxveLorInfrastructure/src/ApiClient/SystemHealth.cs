namespace IxveLor.Infrastructure.ApiClient;

/// <summary>The one reading of a service's health status.</summary>
/// <remarks>
/// The server distinguishes exactly these four values; anything else is shown as unknown.
/// </remarks>
public static class SystemHealth
{
    /// <summary>
    /// These lowercase tokens are what Normalize returns and what Presentation switches on, so
    /// changing one changes which input gets which colour and label.
    /// </summary>
    public const string Healthy = "healthy";
    public const string Degraded = "degraded";
    public const string Unhealthy = "unhealthy";
    public const string Unknown = "unknown";

    /// <summary>The token and its word, for the client to colour and say.</summary>
    public static (string BrushKey, string LabelKey) Presentation(string? value) => Normalize(value) switch
    {
        Healthy => ("SuccessGreen", "Monitoring_HealthHealthy"),
        Degraded => ("WarningOrange", "Monitoring_HealthDegraded"),
        Unhealthy => ("ErrorRed", "Monitoring_HealthUnhealthy"),
        _ => ("TextMuted", "Monitoring_Unknown"),
    };

    /// <summary>Folds anything that is not one of the four tokens into <see cref="Unknown"/>.</summary>
    /// <remarks>
    /// Comparison ignores case, so "Healthy" reads as <see cref="Healthy"/>; null, empty or
    /// whitespace reads as <see cref="Unknown"/>.
    /// </remarks>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Unknown;
        // Returning the constant rather than the input turns "HEALTHY" into "healthy", so callers
        // can compare the result with == afterwards.
        if (string.Equals(value, Healthy, StringComparison.OrdinalIgnoreCase)) return Healthy;
        if (string.Equals(value, Degraded, StringComparison.OrdinalIgnoreCase)) return Degraded;
        if (string.Equals(value, Unhealthy, StringComparison.OrdinalIgnoreCase)) return Unhealthy;
        return Unknown;
    }
}
