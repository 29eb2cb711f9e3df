/*
 * Flags a publish time as new when it lies between 0 and 30 days before now; null or future times
 * are not new.
 */
using System;

namespace Syberio.Commands.User.Pages;

public static class CatalogNovelty
{
    public const int Days = 30;

    public static bool IsNew(DateTime? publishedAtUtc, DateTime nowUtc)
    {
        if (publishedAtUtc is not { } published) return false;
        if (published > nowUtc) return false;
        return nowUtc - published <= TimeSpan.FromDays(Days);
    }
}
