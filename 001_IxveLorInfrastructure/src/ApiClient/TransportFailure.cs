namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Classifies an <see cref="ApiResponse"/> as a transport fact ("the client could not reach or
/// complete with the backend") versus an application verdict ("the backend answered
/// authoritatively").
/// </summary>
public static class TransportFailure
{
    /// <summary>
    /// With status 0, these codes mean no HTTP response was received at all.
    /// </summary>
    public const string NetworkErrorCode = "NETWORK_ERROR";
    public const string CancelledCode = "CANCELLED";

    /// <summary>The transport reached a captive portal rather than the backend.</summary>
    public const string CaptivePortalCode = "CAPTIVE_PORTAL";

    /// <summary>
    /// This is an exact ordinal match that ignores status; null or any other code counts as an
    /// application verdict. IsServerUnreachable is wider, because it also counts 5xx and 429.
    /// </summary>
    public static bool IsTransportOnlyCode(string? errorCode)
        => errorCode == NetworkErrorCode
           || errorCode == CancelledCode
           || errorCode == CaptivePortalCode;

    /// <summary>
    /// True for any failure that means the caller could not OBTAIN an answer — transport
    /// trouble, cancellation, AND backend 5xx/429 — as opposed to a 2xx/4xx the backend
    /// produced deliberately.
    /// </summary>
    public static bool IsServerUnreachable(int statusCode, string? errorCode)
        => statusCode == 0
            ? (errorCode == NetworkErrorCode || errorCode == CancelledCode || errorCode == CaptivePortalCode)
            : statusCode >= 500 || statusCode == 429;
}
