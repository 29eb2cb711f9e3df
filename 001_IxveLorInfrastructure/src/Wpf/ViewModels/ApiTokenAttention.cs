/*
 * Decides which attention flags an API token row shows and turns day counts into localized
 * relative text. Evaluate applies the 60-day unused threshold and the 14-day expiry threshold, and
 * DaysAgo and DaysUntil give clamped whole-day counts for AgoText and InText.
 */
using System;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public readonly record struct ApiTokenAttention(bool NotUsedLong, bool NeverUsedLong, bool ExpiresSoon)
{
    public bool LastUsedHighlighted => NotUsedLong || NeverUsedLong;
}

public static class ApiTokenAttentionRules
{
    public const int UnusedDays = 60;
    public const int ExpiresSoonDays = 14;

    public static ApiTokenAttention Evaluate(ApiTokenState state, DateTime createdAt, DateTime? lastUsedAt, DateTime expiresAt, DateTime utcNow)
    {
        // Any state other than Active gets all flags false.
        if (state != ApiTokenState.Active) return default;
        var used = lastUsedAt is not null;
        // Inclusive threshold: a token last used exactly 60 days before utcNow is flagged, one
        // used 59.9 days before is not.
        var notUsedLong = used && utcNow - lastUsedAt!.Value >= TimeSpan.FromDays(UnusedDays);
        var neverUsedLong = !used && utcNow - createdAt >= TimeSpan.FromDays(UnusedDays);
        // Also inclusive: 14 days 0 hours left is flagged, 14 days 1 hour is not.
        var expiresSoon = expiresAt - utcNow <= TimeSpan.FromDays(ExpiresSoonDays);
        return new ApiTokenAttention(notUsedLong, neverUsedLong, expiresSoon);
    }

    /// <summary>
    /// Floors, then clamps at zero: 36 hours ago gives 1, and a moment in the future gives 0.
    /// </summary>
    public static int DaysAgo(DateTime moment, DateTime utcNow) => Math.Max(0, (int)Math.Floor((utcNow - moment).TotalDays));

    public static int DaysUntil(DateTime moment, DateTime utcNow) => Math.Max(0, (int)Math.Floor((moment - utcNow).TotalDays));

    public static string AgoText(int days)
    {
        var l = Localization.LocalizationService.Instance;
        // 0 and 1 get their own words; larger counts use a key with a plural suffix chosen for the
        // count, then insert the number.
        return days switch
        {
            0 => l[Localization.LocalizationKeys.ApiTokensToday],
            1 => l[Localization.LocalizationKeys.ApiTokensYesterday],
            _ => string.Format(l[Localization.LocalizationKeys.ApiTokensDaysAgo + Localization.PluralForms.Suffix(days)], days)
        };
    }

    public static string InText(int days)
    {
        var l = Localization.LocalizationService.Instance;
        // Only 0 has its own word; 1 day goes through the plural-form key.
        return days == 0
            ? l[Localization.LocalizationKeys.ApiTokensToday]
            : string.Format(l[Localization.LocalizationKeys.ApiTokensInDays + Localization.PluralForms.Suffix(days)], days);
    }
}
