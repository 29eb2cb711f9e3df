using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// The audit journal's presentation decisions, pulled out of <c>AuditJournalViewModel</c> so they are testable WITHOUT WPF.
    /// Everything here is a pure function of the row and a strings delegate; the view model owns observable state, this class
    /// owns the wording.
    /// </summary>
    public static class AuditJournalText
    {
        /// <summary>Category tabs, in display order: the filter value and the key of the tab's caption. The first tab (empty
        /// filter) shows everything.</summary>
        public static IReadOnlyList<(string TestSuffix, string LocKey)> Categories { get; } = new (string, string)[]
        {
            (string.Empty, "AuditJournal_CategoryAll"),
            ("Licenses", "AuditJournal_CategoryLicenses"),
            ("Finance", "AuditJournal_CategoryFinance"),
            ("Releases", "AuditJournal_CategoryReleases"),
            ("Studios", "AuditJournal_CategoryStudios"),
            ("Keys", "AuditJournal_CategoryKeys"),
            ("Accounts", "AuditJournal_CategoryAccounts"),
            ("System", "AuditJournal_CategorySystem"),
            ("Unknown", "AuditJournal_CategoryUnknown")
        };

        /// <summary>«Who» column: the name when there is one, else the first eight characters of the id, else «system».</summary>
        public static string Who(AuditEventListItem item, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(loc);
            // A whitespace-only name counts as no name and falls through to the id.
            if (!string.IsNullOrWhiteSpace(item.ActorName))
                return item.ActorName;
            if (item.ActorId is { } actorId)
                return actorId.ToString().Substring(0, 8);
            return loc("AuditJournal_System");
        }

        /// <summary>«Object» column: «type · details», either half may be missing. When the details already begin with the type
        /// as a whole word, the details alone are shown so the type is not repeated.</summary>
        public static string Object(AuditEventListItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            string type = item.EntityTypeText, details = item.Details;
            // Case-insensitive under the current culture, matching how the type text is localized
            // for display.
            if (!string.IsNullOrWhiteSpace(type) && !string.IsNullOrWhiteSpace(details)
                && details.StartsWith(type, StringComparison.CurrentCultureIgnoreCase))
            {
                // Whole-word check: "Key" must not swallow "Keyring…", so the character right
                // after the type must not be a letter or digit.
                if (details.Length == type.Length || !char.IsLetterOrDigit(details[type.Length]))
                    return details;
            }
            // Whitespace-only halves are dropped, so the separator never sits next to an empty
            // part.
            var parts = new[] { type, details }.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            return parts.Length == 0 ? "—" : string.Join(" · ", parts);
        }

        /// <summary>«Reason» column: the entry's own justification, or a dash — the column is always shown.</summary>
        public static string Reason(AuditEventListItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            return string.IsNullOrWhiteSpace(item.Reason) ? "—" : item.Reason;
        }

        /// <summary>Severity as shown: nothing at the default level, a word for anything that left it (the column writes what is
        /// there rather than hiding it).</summary>
        public static string Severity(string severity, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);
            return severity switch {
                null or "" or "Info" => null,
                "Warning" => loc("AuditJournal_SeverityWarning"),
                "Error" => loc("AuditJournal_SeverityError"),
                "Critical" => loc("AuditJournal_SeverityCritical"),
                _ => severity
            };
        }

        /// <summary>«Who object» filter chip: null when neither filter is active. When both are active, the object text carries
        /// a leading « · » so the two read as one line.</summary>
        public static AuditJournalFilterChip FilterChip(Guid? actorId, string actorName, Guid? entityId, string entityName, Func<string, string> loc)
        {
            ArgumentNullException.ThrowIfNull(loc);
            // A name without an id does not activate a filter; only the ids decide.
            if (actorId is null && entityId is null)
                return null;
            string who = actorId is null ? null : string.Format(CultureInfo.CurrentCulture, loc("AuditJournal_FilterByWhoFmt"), actorName);
            string obj = entityId is null ? null : string.Format(CultureInfo.CurrentCulture, loc("AuditJournal_FilterByObjectFmt"), entityName);
            // The separator is added only when a who text precedes it, so a lone object filter
            // never starts with « · ».
            string objectText = obj == null ? string.Empty : who == null ? obj : " · " + obj;
            // The Show flags mirror which filter is active; texts are empty rather than null so
            // bindings need no null handling.
            return new AuditJournalFilterChip(who ?? string.Empty, who != null, objectText, obj != null);
        }

        /// <summary>Whether the server refused an export because it holds too many journal entries.</summary>
        public static bool IsExportTooLarge(string errorCode) => errorCode == "EXPORT_TOO_LARGE";

        public sealed record AuditJournalFilterChip(string WhoText, bool ShowWho, string ObjectText, bool ShowObject);
    }
}
