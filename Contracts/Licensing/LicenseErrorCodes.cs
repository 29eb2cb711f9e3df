namespace IxveLor.Contracts.Licensing;

/// <summary>Error codes that licence results carry in <c>ErrorCode</c>, shared by the panel and the SDK.</summary>
public static class LicenseErrorCodes
{
    public const string InvalidUsageRequest = "INVALID_USAGE_REQUEST";
    public const string NotActivated = "NOT_ACTIVATED";
    public const string OfflineRegistration = "OFFLINE_REGISTRATION";
    public const string RateLimited = "RATE_LIMITED";
    public const string SdkNotInitialized = "SDK_NOT_INITIALIZED";
    public const string StartSessionFailed = "START_SESSION_FAILED";
    public const string UsageQuotaExceeded = "USAGE_QUOTA_EXCEEDED";
}
