/*
 * Fetches developer releases page by page through a caller-supplied function and joins them into
 * one flat list. It stops on a short page, on reaching the server's total, or at the page limit. A
 * failed page discards everything collected and returns only an error. The same file also turns a
 * raw review moderation history entry into a display row with a classified action kind, keeping
 * the original action text alongside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// Результат полной выборки релизов: плоский список страниц, общее число с сервера и сообщение об ошибке;
    /// при ошибке список пуст.
    /// </summary>
    public sealed class ReleasesLoad
    {
        public ReleasesLoad(IReadOnlyList<DeveloperReleaseWithProductInfo> items, int serverTotal, string? error)
        {
            Items = items;
            ServerTotal = serverTotal;
            Error = error;
        }

        public IReadOnlyList<DeveloperReleaseWithProductInfo> Items { get; }
        public int ServerTotal { get; }
        public string? Error { get; }

        /// <summary>Выборка упёрлась в лимит страниц, реальное число релизов шире показанного.</summary>
        public bool IsTruncated => Error == null && ServerTotal > Items.Count;
    }

    /// <summary>
    /// Полный сбор списка релизов постранично: страницы клеются в одну коллекцию.
    /// </summary>
    public static class ReleasePaging
    {
        /// <summary>
        /// With the defaults, at most 50 × 100 = 5000 releases are fetched, and anything beyond
        /// that shows up through IsTruncated.
        /// </summary>
        public const int PageSize = 100;
        public const int MaxPages = 50;

        public static async Task<ReleasesLoad> LoadAllAsync(
            Func<int, int, Task<DeveloperResult<DeveloperReleasesResponse>>> fetchPage,
            int pageSize = PageSize,
            int maxPages = MaxPages,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(fetchPage);
            var accumulated = new List<DeveloperReleaseWithProductInfo>();
            var serverTotal = 0;
            // Pages are numbered from 1, and fetchPage receives the page number followed by the
            // page size.
            for (var page = 1; page <= maxPages; page++)
            {
                // Cancellation is checked only before each request, not while a page is being
                // awaited.
                ct.ThrowIfCancellationRequested();
                var result = await fetchPage(page, pageSize).ConfigureAwait(false);
                // A failed or data-less response aborts the whole load with an empty list and a
                // zero total. The server's message is used, or the ReleaseTableTitle localized
                // text when there is none, so IsTruncated is false.
                if (!result.IsSuccess || result.Data == null)
                    return new ReleasesLoad(Array.Empty<DeveloperReleaseWithProductInfo>(), 0, result.ErrorMessage ?? LocalizationService.Instance["ReleaseTableTitle"]);
                accumulated.AddRange(result.Data.Items);
                // The total is taken from the most recent page, so a total that changes during the
                // load ends with the last reported value.
                serverTotal = result.Data.TotalCount;
                // Конец выборки: неполная страница либо набрано общее число с сервера.
                if (result.Data.Items.Count < pageSize || accumulated.Count >= serverTotal)
                    break;
            }
            // Math.Max keeps ServerTotal at least the item count. Example: maxPages 2 with total
            // 350 ends after 200 items, giving ServerTotal 350, so IsTruncated is true.
            return new ReleasesLoad(accumulated, Math.Max(serverTotal, accumulated.Count), null);
        }
    }

    /// <summary>
    /// Событие журнала модерации обзора, связанного с релизом. Сырое действие сохраняется
    /// рядом с классифицированным видом.
    /// </summary>
    public sealed class ReviewModerationHistoryRow
    {
        private ReviewModerationHistoryRow(ReviewModerationActionKind action, string rawAction, string actorName, DateTime timestamp, string? comment)
        {
            Action = action;
            RawAction = rawAction;
            ActorName = actorName;
            Timestamp = timestamp;
            Comment = comment;
        }

        public ReviewModerationActionKind Action { get; }

        /// <summary>Исходное имя действия с сервера.</summary>
        public string RawAction { get; }
        public string ActorName { get; }
        public bool HasActor => !string.IsNullOrWhiteSpace(ActorName);
        public DateTime Timestamp { get; }
        public string? Comment { get; }

        public static ReviewModerationHistoryRow From(ReviewModerationHistoryEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            // A null action or admin name becomes an empty string, so HasActor is false when no
            // admin is given. The raw action is kept even when Classify returns Unknown.
            return new ReviewModerationHistoryRow(Classify(entry.Action), entry.Action ?? string.Empty, entry.AdminName ?? string.Empty, entry.Timestamp, entry.Comment);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and null or any unlisted string maps to Unknown.
        /// </summary>
        private static ReviewModerationActionKind Classify(string? action)
            => action switch
            {
                "ReviewApproved" => ReviewModerationActionKind.Approved,
                "ReviewHidden" => ReviewModerationActionKind.Hidden,
                "ReviewDeleted" => ReviewModerationActionKind.Deleted,
                "ReviewRestored" => ReviewModerationActionKind.Restored,
                "ReportResolved" => ReviewModerationActionKind.ReportResolved,
                "ReportDismissed" => ReviewModerationActionKind.ReportDismissed,
                "ReportResolvedAndHidden" => ReviewModerationActionKind.ReportResolvedAndHidden,
                _ => ReviewModerationActionKind.Unknown,
            };
    }
}
