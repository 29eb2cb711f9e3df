namespace IxveLor.Infrastructure.Caching;

/// <summary>
/// Формирует человекочитаемый итог по продуктам состава для карточки студии в
/// админке. Чистая функция: делегат локализации передается снаружи.
/// </summary>
public static class StudioBundleText
{
    /// <param name="poolCount">Сколько продуктов в пуле студии; null — нет данных.</param>
    /// <param name="activeCount">Сколько из них опубликовано; null — нет данных.</param>
    /// <param name="draftCount">Сколько черновиков; null — нет данных.</param>
    /// <param name="poolEnabled">Пул открыт.</param>
    /// <param name="loc">Локализатор; передается снаружи, чтобы функция оставалась чистой.</param>
    public static string Compose(int? poolCount, int? activeCount, int? draftCount, bool poolEnabled, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // All three counts must be known; any single null yields the no-data text even if the
        // others are set.
        if (poolCount is not int pool || activeCount is not int active || draftCount is not int drafts)
        {
            return loc("AdminQueue_NoData");
        }

        // An empty pool overrides the flags and counts, so no published or draft status is shown.
        if (pool == 0)
        {
            return loc("AdminStudios_BundleNone");
        }

        // Published wins over draft, draft over archived: 2 active and 3 drafts reads as
        // published.
        var bundle = active > 0
            ? loc("AdminStudios_BundlePublished")
            : drafts > 0
                ? loc("AdminStudios_BundleDraft")
                : loc("AdminStudios_BundleArchived");

        // The closed-pool suffix is appended only to a published bundle; drafts and archived
        // bundles never get it.
        if (active > 0 && !poolEnabled)
        {
            bundle += loc("AdminStudios_BundleSubscriptionClosed");
        }

        return bundle;
    }
}
