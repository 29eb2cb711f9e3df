namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The two client endpoints the backend may not have deployed. A 404 on either is an
/// expected outcome rather than an error.
/// </summary>
/// <remarks>
/// Kept apart from <c>IxveLorApiClient</c> so the classification is testable as data without
/// a socket.
/// </remarks>
public static class TelemetryEndpointsUnknown
{
    /// <summary>The usage telemetry route.</summary>
    public const string UsageRoute = "/api/telemetry/usage";

    /// <summary>The user agreements route.</summary>
    public const string AgreementsRoute = "/api/user/agreements";

    /// <summary>True iff a 404 status arrived on one of the known routes.</summary>
    public static bool IsExpectedOutcome(int statusCode, string path)
        => statusCode == (int)System.Net.HttpStatusCode.NotFound && IsKnownRoute(path);

    /// <summary>True iff <paramref name="path"/> is one of the two known routes, ignoring trailing slashes.</summary>
    public static bool IsKnownRoute(string? path)
    {
        // A null or blank path never counts as known, so a 404 without a path stays an error.
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Only trailing slashes are trimmed, so "/api/telemetry/usage/" matches. A query string, a
        // different case or a full URL does not.
        var trimmed = path.TrimEnd('/');
        return string.Equals(trimmed, UsageRoute, StringComparison.Ordinal)
            || string.Equals(trimmed, AgreementsRoute, StringComparison.Ordinal);
    }
}
