/*
 * Maps enforcement refusal codes to ones a given SDK version can handle by parsing the SDK version
 * string and comparing it with fixed version floors. BlockedProductCodeForSdk picks the code sent
 * in place of ProductBlocked. EnforcementRefusalCodeForSdk decides whether other refusal codes
 * pass through or fall back to DesiredStateBlocked. Both rely on TryParseSdkVersion, so its
 * normalization shapes every comparison.
 */
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.SdkGateway;

public static class BlockedProductCodeForSdk
{
    public static readonly Version FirstKnowingProductBlocked = new(2, 2, 0);
    private static readonly Version FirstVersionWithKnowingProductSync = new(2, 1, 15);

    /// <summary>
    /// Example: 2.2.0 or later gets ProductBlocked, and 2.1.20 lies between the floors and gets
    /// DesiredStateBlocked. Both 2.0.5 and an unparseable string get ProductAccessExpired.
    /// </summary>
    public static string For(string? sdkVersion)
    {
        if (!TryParseSdkVersion(sdkVersion, out var version))
        {
            return WebBackedOutOfSessionSolveRefusalCodes.ProductAccessExpired;
        }

        if (version >= FirstKnowingProductBlocked)
        {
            return EnforcementRefusalCodeForSdk.ProductBlocked;
        }

        return version >= FirstVersionWithKnowingProductSync
            ? EnforcementRefusalCodeForSdk.DesiredStateBlocked
            : WebBackedOutOfSessionSolveRefusalCodes.ProductAccessExpired;
    }

    /// <summary>
    /// Only ProductBlocked is rewritten. Any other code, null included, is returned as given.
    /// </summary>
    public static string TranslateRefusalCode(string? code, string? sdkVersion)
    {
        return string.Equals(code, EnforcementRefusalCodeForSdk.ProductBlocked, StringComparison.Ordinal)
            ? For(sdkVersion)
            : code;
    }

    /// <summary>
    /// Text from the first '-', '+' or space onward is cut, so 2.1.15-beta parses as 2.1.15. A
    /// missing build becomes 0 and any revision is dropped, since a two-part version such as
    /// Version(2,1) would otherwise compare below 2.1.0.
    /// </summary>
    public static bool TryParseSdkVersion(string? raw, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var spotted = raw.Trim();
        var separator = spotted.IndexOfAny(['-', '+', ' ']);
        if (separator >= 0)
        {
            spotted = spotted[..separator];
        }

        if (!Version.TryParse(spotted, out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }
}

public static partial class EnforcementRefusalCodeForSdk
{
    private static readonly Version DefaultCarryFromSdk = new(2, 0, 0);
    private static readonly Version CommandPolicyFromSdk = new(2, 1, 7);
    private static readonly Version SolveLimitFromSdk = new(2, 1, 17);

    /// <summary>
    /// Null and unrecognized server codes are replaced by DesiredStateBlocked.
    /// </summary>
    public static string Carried(string? serverCode)
    {
        return IsCarriable(serverCode)
            ? serverCode!
            : EnforcementRefusalCodeForSdk.DesiredStateBlocked;
    }

    /// <summary>
    /// Codes outside the carriable set pass through unchanged. Carriable codes that the SDK is too
    /// old for fall back to DesiredStateBlocked.
    /// </summary>
    public static string TranslateForSdk(string? code, string sdkVersion)
    {
        if (!IsCarriable(code))
        {
            return code!;
        }

        return CanCarry(code!, sdkVersion)
            ? code!
            : EnforcementRefusalCodeForSdk.DesiredStateBlocked;
    }

    private static bool IsCarriable(string? b)
    {
        return StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.CommandNotPermitted)
            || StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.SolveLimitExceeded)
            || StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.DesiredStateBlocked)
            || StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.ProductBlockedByOtherApp)
            || StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.ProductBlocked)
            || StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.OtherAppHeld);
    }

    private static bool CanCarry(string b, string sdkVersion)
    {
        // These two codes are never carried as-is through this path, whatever the SDK version.
        if (StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.ProductBlocked)
            || StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.OtherAppHeld))
        {
            return false;
        }

        if (!BlockedProductCodeForSdk.TryParseSdkVersion(sdkVersion, out var version))
        {
            return false;
        }

        // Example: SolveLimitExceeded for SDK 2.1.10 is below the 2.1.17 floor, so it becomes
        // DesiredStateBlocked. CommandNotPermitted passes at that version, since 2.1.10 is at
        // least 2.1.7.
        var floor = StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.SolveLimitExceeded)
            ? SolveLimitFromSdk
            : StringComparer.Ordinal.Equals(b, EnforcementRefusalCodeForSdk.CommandNotPermitted)
                ? CommandPolicyFromSdk
                : DefaultCarryFromSdk;
        return version >= floor;
    }
}
