using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Builds the gateway's unsuccessful replies, with the refusal code translated to one the requesting SDK
/// version understands.
/// </summary>
public static class RefusalWriter
{
    /// <summary>The code of a refusal that names no reason of its own.</summary>
    public const string ReasonProductNotActivated = LicenseErrorCodes.NotActivated;

    public const string ProtocolVersionMismatch = "PROTOCOL_VERSION_MISMATCH";
    public const string UnknownRequestType = "UNKNOWN_REQUEST_TYPE";
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string PluginNotRegistered = "PLUGIN_NOT_REGISTERED";
    public const string NotAuthenticated = "NOT_AUTHENTICATED";
    public const string ServiceUnavailable = "SERVICE_UNAVAILABLE";

    /// <summary>A request the gateway could not serve (not a licence verdict).</summary>
    public static SdkResponse Failure(SdkRequest? request, string code, string? message = null) => new()
    {
        RequestId = request?.RequestId,
        Success = false,
        ErrorCode = code,
        ErrorMessage = message ?? code,
    };

    /// <summary>
    /// A licence refusal: not successful and not valid, so the SDK takes its denial path, with the code the SDK
    /// version can read.
    /// </summary>
    public static SdkResponse Refusal(SdkRequest request, string? code, string? message, LicenseCheckStatus status)
    {
        string resolved = string.IsNullOrWhiteSpace(code) ? ReasonProductNotActivated : code!;
        // A blocked product has its own translation; the other enforcement codes are carried or reduced.
        resolved = resolved == EnforcementRefusalCodeForSdk.ProductBlocked
            ? BlockedProductCodeForSdk.For(request.SdkVersion)
            : EnforcementRefusalCodeForSdk.TranslateForSdk(resolved, request.SdkVersion ?? string.Empty);
        return new SdkResponse
        {
            RequestId = request.RequestId,
            Success = false,
            IsValid = false,
            Status = (int)status,
            ErrorCode = resolved,
            ErrorMessage = message ?? resolved,
            Message = message,
        };
    }
}
