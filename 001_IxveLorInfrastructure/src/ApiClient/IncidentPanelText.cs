using System;
using System.Globalization;
using System.Linq;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// Formatting and mapping helpers for the incident view. They have no side effects.
    /// </summary>
    public static class IncidentPanelText
    {
        /// <summary>Maximum number of studios a notice may go to at once.</summary>
        public const int MaxStudios = 5;

        /// <summary>
        /// Compact text for the card's accounts badge: the account total, optionally with the
        /// count without an account, or a no-data line when there are no accounts data.
        /// </summary>
        public static string AccountsLine(IncidentAccounts accounts, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);

            if (accounts == null)
            {
                return loc("IncidentPanel_AccountsNoData");
            }

            // Zero accounts is split by whether any count without an account exists, so
            // zero-and-zero gets its own line.
            if (accounts.Total == 0)
            {
                return accounts.WithoutAccount > 0
                    ? string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_AccountsUnsetFmt"), accounts.WithoutAccount)
                    : loc("IncidentPanel_AccountsNone");
            }

            // Both values go into the format, Total first, then WithoutAccount, so the resource
            // must take {0} and {1} in that order.
            return accounts.WithoutAccount > 0
                ? string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_AccountsWithAnonFmt"), accounts.Total, accounts.WithoutAccount)
                : string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_AccountsFmt"), accounts.Total);
        }

        /// <summary>
        /// Classifies a notice response (success + HTTP status + JSON "error" code) into
        /// a display kind. A failure needs both the status and the matching code; anything
        /// else is Unknown.
        /// </summary>
        public static IncidentNoticeKind NoticeKindOf(bool isSuccess, int statusCode, string errorCode)
        {
            // Success wins over any status or code passed along, so a failed-looking status with
            // isSuccess true still maps to Sent.
            if (isSuccess)
            {
                return IncidentNoticeKind.Sent;
            }

            // Codes are compared with exact, case-sensitive equality; a 404 with any other code,
            // or a known code on the wrong status, falls to Unknown.
            return statusCode switch
            {
                404 when errorCode == "NOT_FOUND"
                    => IncidentNoticeKind.NotFound,
                409 when errorCode == "NO_STUDIO"
                    => IncidentNoticeKind.NoStudio,
                409 when errorCode == "TOO_MANY_STUDIOS"
                    => IncidentNoticeKind.TooManyStudios,
                409 when errorCode == "ALREADY_NOTIFIED"
                    => IncidentNoticeKind.AlreadyNotified,
                _ => IncidentNoticeKind.Unknown,
            };
        }

        /// <summary>True for every kind except Sent and AlreadyNotified.</summary>
        public static bool NoticeIsFailure(IncidentNoticeKind kind)
            => kind is not (IncidentNoticeKind.Sent or IncidentNoticeKind.AlreadyNotified);

        /// <summary>Human-readable outcome line for the notice section.</summary>
        public static string NoticeOutcomeText(IncidentNoticeKind kind, IncidentNoticeResult result, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);

            // Only Sent reads result; every other kind ignores it, which is why NoticeBlockedText
            // may pass null.
            return kind switch
            {
                IncidentNoticeKind.Sent => NoticeDone(result, loc),
                IncidentNoticeKind.AlreadyNotified => loc("IncidentPanel_NoticeAlreadyNotified"),
                IncidentNoticeKind.TooManyStudios => string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_NoticeTooManyStudiosFmt"), MaxStudios),
                IncidentNoticeKind.NoStudio => loc("IncidentPanel_NoticeNoStudio"),
                IncidentNoticeKind.NotFound => loc("IncidentPanel_NoticeNotFound"),
                _ => loc("IncidentPanel_NoticeUnknown"),
            };
        }

        /// <summary>Whether a notice can be sent, judged from the preview's studio count.</summary>
        public static IncidentNoticeAvailability NoticeAvailability(IncidentNoticePreview? preview)
        {
            if (preview == null)
            {
                return IncidentNoticeAvailability.Unknown;
            }

            // An empty list means NoStudio, not Unknown; Unknown is kept for a missing preview.
            if (preview.Studios.Count == 0)
            {
                return IncidentNoticeAvailability.NoStudio;
            }

            // The limit is inclusive: 5 studios is Available, 6 is TooManyStudios.
            return preview.Studios.Count > MaxStudios ? IncidentNoticeAvailability.TooManyStudios : IncidentNoticeAvailability.Available;
        }

        /// <summary>Inline line shown when the notice cannot be sent (null when it can).</summary>
        public static string? NoticeBlockedText(IncidentNoticeAvailability availability, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);

            // Reuses the outcome text so the blocked line matches the reply shown after a failed
            // send of the same kind; Available and Unknown give null.
            return availability switch
            {
                IncidentNoticeAvailability.NoStudio => NoticeOutcomeText(IncidentNoticeKind.NoStudio, null, loc),
                IncidentNoticeAvailability.TooManyStudios => NoticeOutcomeText(IncidentNoticeKind.TooManyStudios, null, loc),
                _ => null,
            };
        }

        /// <summary>Card badge line naming who claimed the incident, or a not-claimed line.</summary>
        public static string ClaimLine(IncidentClaim? claim, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);

            return claim != null
                ? string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_ClaimedByFmt"), claim.Name)
                : loc("IncidentPanel_NotClaimed");
        }

        /// <summary>Confirm-dialog body built from the preview (per-studio line + who gets it).</summary>
        public static string NoticeQuestion(IncidentNoticePreview preview, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(preview);
            ArgumentNullException.ThrowIfNull(loc);

            // One line per studio, joined with "\n"; an empty list gives an empty string inside
            // the question.
            var lines = string.Join("\n", preview.Studios.Select(s =>
                string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_StudioLineFmt"), s.Name, s.Owners)));
            return string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_NoticeQuestionFmt"), lines);
        }

        /// <summary>Outcome line for a successful send.</summary>
        public static string NoticeDone(IncidentNoticeResult? result, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);

            // A success with no parsed body still gets a line instead of a format with missing
            // values.
            if (result == null)
            {
                return loc("IncidentPanel_NoticeDoneNoData");
            }

            // Letters fills {0} and the comma-joined studio names fill {1}; with no studios {1} is
            // empty.
            return string.Format(CultureInfo.CurrentCulture, loc("IncidentPanel_NoticeDoneFmt"),
                result.Letters, string.Join(", ", result.Studios.Select(s => s.Name)));
        }
    }
}
