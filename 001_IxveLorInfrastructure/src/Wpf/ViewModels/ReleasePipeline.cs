/*
 * Maps a review status string from the server to what the release views show: pipeline stages, a
 * status label and a list segment. The status constants are shared by all three mappings, which
 * compare them by exact match. Stage titles and labels are read from the localization service each
 * time a method runs, not stored.
 */
using System.Collections.Generic;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// Одна стадия конвейера модерации обзора. <see cref="ConnectorAfter"/> — соединительная линия
    /// к следующей стадии, скрытая у последней.
    /// </summary>
    public sealed class PipelineStage
    {
        public PipelineStage(string title, PipelineStageState state)
        {
            Title = title;
            State = state;
        }

        public string Title { get; }
        public PipelineStageState State { get; }
        /// <summary>
        /// StagesOf sets this on every stage except the last, so lines are drawn only between
        /// stages.
        /// </summary>
        public bool ConnectorAfter { get; init; }
    }

    /// <summary>
    /// Статусы обзора с сервера и их отображение: стадии конвейера, подписи и сегменты.
    /// </summary>
    public static class ReleasePipeline
    {
        /// <summary>
        /// These values must match the server's status strings exactly, because the switches below
        /// compare them case-sensitively.
        /// </summary>
        public const string Draft = "Draft";
        public const string PendingReview = "PendingReview";
        public const string Published = "Published";
        public const string Rejected = "Rejected";
        public const string Withdrawn = "Withdrawn";

        /// <summary>
        /// Read on every access instead of being held in a field.
        /// </summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// Стадии конвейера по статусу обзора; для прочих статусов — пустой список.
        /// </summary>
        public static IReadOnlyList<PipelineStage> StagesOf(string status)
        {
            // These titles are looked up even for statuses that end up with no stages.
            string draft = Loc["ReleasePipelineDraft"];
            string review = Loc["ReleasePipelineReview"];
            string decision = Loc["ReleasePipelineDecision"];
            // Each known status yields the draft, review and decision stages in that order, and
            // the status decides which stage is Current, Done, Pending or Failed. For Rejected,
            // the middle stage takes the rejected title and is marked Failed while decision stays
            // Pending. Withdrawn and any other value give an empty list.
            return status switch
            {
                Draft => [
                    new PipelineStage(draft, PipelineStageState.Current) { ConnectorAfter = true },
                    new PipelineStage(review, PipelineStageState.Pending) { ConnectorAfter = true },
                    new PipelineStage(decision, PipelineStageState.Pending),
                ],
                PendingReview => [
                    new PipelineStage(draft, PipelineStageState.Done) { ConnectorAfter = true },
                    new PipelineStage(review, PipelineStageState.Current) { ConnectorAfter = true },
                    new PipelineStage(decision, PipelineStageState.Pending),
                ],
                Published => [
                    new PipelineStage(draft, PipelineStageState.Done) { ConnectorAfter = true },
                    new PipelineStage(review, PipelineStageState.Done) { ConnectorAfter = true },
                    new PipelineStage(decision, PipelineStageState.Current),
                ],
                Rejected => [
                    new PipelineStage(draft, PipelineStageState.Done) { ConnectorAfter = true },
                    new PipelineStage(Loc["ReleasePipelineRejected"], PipelineStageState.Failed) { ConnectorAfter = true },
                    new PipelineStage(decision, PipelineStageState.Pending),
                ],
                _ => [],
            };
        }

        /// <summary>
        /// Подпись статуса обзора: для статусов конвейера пусто, для неизвестных — сам статус.
        /// </summary>
        public static string LabelOf(string? status)
            => status switch
            {
                Draft or PendingReview or Published or Rejected => string.Empty,
                Withdrawn => status,
                null or "" => Loc["ReleaseFilterOnReview"],
                _ => status,
            };

        /// <summary>Сегмент статуса обзора: отклонено показывается вместе с «в работе».</summary>
        public static ReleaseSegment SegmentOf(string status)
            => status switch
            {
                Draft or PendingReview or Rejected => ReleaseSegment.InWork,
                Published => ReleaseSegment.Published,
                _ => ReleaseSegment.Other,
            };
    }
}
