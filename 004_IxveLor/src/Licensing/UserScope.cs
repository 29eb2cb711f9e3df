/*
 * Builds a scope string from a fixed prefix plus the current Windows user's SID. A fixed fallback
 * is used when the SID is missing or reading it throws.
 */
using System.Security.Principal;
using App.Strings;

namespace Licensing;

internal static class UserScope
{
    internal const string GatewayName = "IxveLor.UserPanel.LicenseGateway";

    internal static string GetUserScope()
    {
        string userId;
        try
        {
            userId = WindowsIdentity.GetCurrent().User?.Value ?? StringCache.GetString369();
        }
        catch (Exception)
        {
            userId = StringCache.GetString369();
        }

        return StringCache.GetString370() + userId;
    }
}
