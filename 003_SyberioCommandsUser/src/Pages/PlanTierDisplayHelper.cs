using System;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Display helpers for plan tiers: the user-facing name (free → Free,
/// pro → Pro, enterprise → Corporate) and prefixing license-gated notice
/// text with the tier display name.
/// </summary>
internal static class PlanTierDisplayHelper
{
    /// <summary>
    /// User-facing name: free → Free, pro → Pro, proplus → Pro+,
    /// enterprise → Corporate, maintenance → Maintenance. Unknown
    /// tiers are returned unchanged.
    /// </summary>
    public static string GetDisplayText(string? planTier) => planTier?.ToLowerInvariant() switch
    {
        "free" => LocalizationService.Instance["License_FreeType"],
        "pro" => "Pro",
        "proplus" => "Pro+",
        "enterprise" => LocalizationService.Instance["License_CorporateType"],
        "maintenance" => LocalizationService.Instance["License_MaintenanceType"],
        _ => planTier ?? string.Empty
    };

    /// <summary>
    /// Prefixes notice text with the tier display name (
    /// <c>"Pro/Corporate • …"</c>) so license-gated messages say which plan
    /// they apply to. Free and empty tiers leave the text unprefixed.
    /// </summary>
    public static string WithTierPrefix(string text, string? planTier)
    {
        // Compared case-insensitively, matching GetDisplayText, so "FREE" is left unprefixed like
        // "free".
        if (string.IsNullOrWhiteSpace(planTier) || string.Equals(planTier, "free", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        // An unknown tier is prefixed as given, e.g. "beta" produces "beta • text".
        return GetDisplayText(planTier) + " • " + text;
    }
}
