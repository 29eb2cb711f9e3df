/*
 * Turns a pool statistics response into display strings and an ordered tile list, taking every
 * label and format pattern from the caller's localizer. Compose has two paths: a null response
 * fills each field with the localized no-data text and yields three tiles without revenue, while a
 * real response builds tiles and formatted lines from the same values. The private helpers produce
 * the per-plan and churn texts for both the tiles and the lines, so the two views stay consistent.
 */
using System.Globalization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Компоновка сводки статистики набора.
/// </summary>
public static class PoolStatsText
{
    /// <summary>
    /// Плитка одного показателя: подпись и значение.
    /// </summary>
    public sealed class Tile
    {
        public string Label { get; init; } = string.Empty;

        public string Value { get; init; } = string.Empty;
    }

    /// <summary>
    /// Text for one statistics summary; every string except Revenue defaults to empty, never null.
    /// </summary>
    public sealed class Block
    {
        public string Subscribers { get; init; } = string.Empty;

        public string ByPlan { get; init; } = string.Empty;

        /// <summary>
        /// Готовый текст суммы выручки; <see langword="null"/> — выручка недоступна, секцию скрывают.
        /// </summary>
        public string? Revenue { get; init; }

        public string Churn { get; init; } = string.Empty;

        /// <summary>
        /// Показатель оттока приближённый — строку показывают в приближённом формате с подсказкой.
        /// </summary>
        public bool ChurnApproximate { get; init; }

        public string ChurnHint { get; init; } = string.Empty;

        /// <summary>Плитки — порядок на разметке: подписчики, уровни, [выручка], отток.</summary>
        public IReadOnlyList<Tile> Tiles { get; init; } = Array.Empty<Tile>();
    }

    /// <param name="stats">Ответ статистики; <see langword="null"/> — эндпоинт недоступен.</param>
    /// <param name="loc">Локализатор ключа; поставляется вызывающей стороной.</param>
    public static Block Compose(PoolStatsClientDto? stats, Func<string, string> loc)
    {
        // The localizer is checked before anything else, so a null loc throws even when stats is
        // null.
        ArgumentNullException.ThrowIfNull(loc);

        string noData = loc("Common_NoData");
        // With no response, Revenue stays null, ChurnApproximate stays false and ChurnHint stays
        // empty, so no revenue section or hint is shown.
        if (stats is null)
        {
            return new Block
            {
                Subscribers = noData,
                ByPlan = noData,
                Revenue = null,
                Churn = noData,
                Tiles = new[]
                {
                    new Tile { Label = loc("DevPool_Stats_TileSubscribers"), Value = noData },
                    new Tile { Label = loc("DevPool_Stats_TileByPlan"), Value = noData },
                    new Tile { Label = loc("DevPool_Stats_TileChurn"), Value = noData },
                },
            };
        }

        // The approximate flag needs an actual value: if the server marks churn approximate but
        // sends no Churn30d, the plain format with no-data text is used and no hint appears.
        bool approximate = stats.ChurnIsApproximate && stats.Churn30d.HasValue;
        string churn = ChurnPercent(stats.Churn30d, noData);
        // Capacity 4 is the largest possible tile count: subscribers, by-plan, optional revenue,
        // churn.
        var tiles = new List<Tile>(4)
        {
            new Tile { Label = loc("DevPool_Stats_TileSubscribers"), Value = stats.Subscribers.ToString(CultureInfo.CurrentCulture) },
            ByPlanTile(loc, stats.ByPlan, noData),
        };

        // Revenue is added before churn so the list keeps the order described on Tiles.
        if (stats.Revenue30d is { } revenue)
        {
            tiles.Add(new Tile { Label = loc("DevPool_Stats_TileRevenue"), Value = PageHelpers.FormatCurrency(revenue) });
        }

        tiles.Add(new Tile { Label = loc("DevPool_Stats_TileChurn"), Value = churn });

        return new Block
        {
            Subscribers = string.Format(loc("DevPool_Stats_SubscribersFmt"), stats.Subscribers),
            ByPlan = string.Format(loc("DevPool_Stats_ByPlanFmt"), ByPlanText(loc, stats.ByPlan, noData)),
            Revenue = stats.Revenue30d is { } r ? string.Format(loc("DevPool_Stats_RevenueFmt"), MoneyText.Number(r)) : null,
            Churn = string.Format(approximate ? loc("DevPool_Stats_ChurnApproxFmt") : loc("DevPool_Stats_ChurnFmt"), churn),
            ChurnApproximate = approximate,
            ChurnHint = approximate ? loc("DevPool_Stats_ChurnApproxHint") : string.Empty,
            Tiles = tiles,
        };
    }

    private static Tile ByPlanTile(Func<string, string> loc, IReadOnlyList<PoolPlanSubscribersClientDto> byPlan, string noData)
    {
        if (byPlan.Count == 0)
        {
            return new Tile { Label = loc("DevPool_Stats_TileByPlan"), Value = noData };
        }

        // Names and counts are joined in the same list order, so the nth label part matches the
        // nth value part; counts 12 and 3 give the value "12 / 3".
        return new Tile
        {
            Label = string.Join(" / ", byPlan.Select(p => ReviewAtReviewText.TierName(p.PlanTier, noData))),
            Value = string.Join(" / ", byPlan.Select(p => p.Subscribers.ToString(CultureInfo.CurrentCulture))),
        };
    }

    private static string ByPlanText(Func<string, string> loc, IReadOnlyList<PoolPlanSubscribersClientDto> byPlan, string noData)
    {
        if (byPlan.Count == 0)
        {
            return noData;
        }

        // Each tier becomes one TierFmt entry of name and count, and the entries are separated by
        // a middle dot.
        return string.Join(" · ", byPlan.Select(p =>
        {
            string name = ReviewAtReviewText.TierName(p.PlanTier, noData);
            return string.Format(loc("DevPool_Stats_TierFmt"), name, p.Subscribers);
        }));
    }

    /// <summary>Доля 0.07 выводится как «7%», без вычисления процентов на разметке.</summary>
    private static string ChurnPercent(decimal? churn30d, string noData)
    {
        // Example: 0.1234 becomes 12.34, and the "0.#" pattern rounds it to "12.3%", with the
        // decimal separator taken from the current culture.
        return churn30d is { } c ? (c * 100m).ToString("0.#", CultureInfo.CurrentCulture) + "%" : noData;
    }
}
