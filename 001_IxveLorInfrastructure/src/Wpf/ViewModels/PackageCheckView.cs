using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

    /// <summary>A read-only view of a response envelope's "packageCheck".
    /// NoData / NotChecked / Passed / Warnings are reused verbatim (the production vocabulary); Refused
    /// is the view's only addition; Checking is client-only and never produced from server data.</summary>
    public sealed record PackageCheckView(
        PackageCheckState State,
        DateTime? CheckedAtLocal,
        IReadOnlyList<PackageCheckRow> Rows,
        string? RefusalText)
    {
        /// <summary>
        /// Every state but NoData is shown, so Checking, NotChecked and Refused all display; only
        /// an absent packageCheck hides the block.
        /// </summary>
        public bool IsShown => State != PackageCheckState.NoData;

        /// <summary>The envelope carried no "packageCheck" at all (key absent / value undefined).</summary>
        public static PackageCheckView NoData { get; } =
            new(PackageCheckState.NoData, null, Array.Empty<PackageCheckRow>(), null);

        /// <summary>The client-only in-flight state a real render's log-panel Loading path seeds.</summary>
        public static PackageCheckView Checking { get; } =
            new(PackageCheckState.Checking, null, Array.Empty<PackageCheckRow>(), null);

        /// <summary>An explicit JSON null — the recipe emits it for XML/CSV/GeoPackage, for /readme, and
        /// for a useful:false response — distinct, per the contract, from an absent key (NoData).</summary>
        private static PackageCheckView NotChecked { get; } =
            new(PackageCheckState.NotChecked, null, Array.Empty<PackageCheckRow>(), null);

        /// <summary>The 422 outcome (PackageCheckFailed + the machine is active): refused, per the v1.3.3
        /// contract leg. The refusal text comes from the machine's existing localized code->text mapping
        /// (validation.PackageCheckFailed...), which the server message fallback feeds.</summary>
        public static PackageCheckView? RefusedBy(string? code, string? serverMessage)
        {
            // Only codes in the PackageCheckFailed family produce a refusal; any other code, or
            // null, returns null so the caller can fall through to its own error handling.
            if (code == null || !code.StartsWith("PackageCheckFailed", StringComparison.Ordinal))
            {
                return null;
            }

            var refusalText = IxveLorApiClient.RefusalText(code, serverMessage);
            // A blank mapping still yields visible text, the generic request-failed message, so a
            // Refused view never shows an empty reason.
            if (string.IsNullOrWhiteSpace(refusalText))
            {
                refusalText = LocalizationService.Instance["error.request.failed"];
            }

            return new PackageCheckView(PackageCheckState.Refused, null, Array.Empty<PackageCheckRow>(), refusalText);
        }

        /// <summary>Interprets a response envelope's "packageCheck" JSON value.</summary>
        public static PackageCheckView From(JsonElement packageCheck) => packageCheck.ValueKind switch
        {
            JsonValueKind.Undefined => NoData,
            JsonValueKind.Null => NotChecked,

            // The slice's own criterion: an object with a warnings array (its entries each carrying the
            // three fields). Anything else — no warnings key, a non-array, a non-object — stays NoData,
            // never a guessed State.
            JsonValueKind.Object when packageCheck.TryGetProperty("warnings", out var warnings) &&
                                      warnings.ValueKind == JsonValueKind.Array =>
                FromWarnings(packageCheck, warnings),
            _ => NoData,
        };

        /// <summary>
        /// Rows keep the server's order and count, one per array entry, including entries that are
        /// malformed.
        /// </summary>
        private static PackageCheckView FromWarnings(JsonElement container, JsonElement warnings)
        {
            var checkedAtLocal = ReadCheckedAt(container);

            var rows = new List<PackageCheckRow>();
            foreach (var warning in warnings.EnumerateArray())
            {
                rows.Add(ReadWarning(warning));
            }

            // Empty warnings array = Passed.
            var state = rows.Count == 0 ? PackageCheckState.Passed : PackageCheckState.Warnings;
            return new PackageCheckView(state, checkedAtLocal, rows, null);
        }

        /// <summary>
        /// A non-object entry or a missing or non-string field still makes a row: code becomes
        /// empty, the text falls back to the unknown-code message, and the path becomes null.
        /// </summary>
        private static PackageCheckRow ReadWarning(JsonElement warning)
        {
            string? code = null;
            string? path = null;
            if (warning.ValueKind == JsonValueKind.Object)
            {
                if (warning.TryGetProperty("code", out var codeElement) &&
                    codeElement.ValueKind == JsonValueKind.String)
                {
                    code = codeElement.GetString();
                }

                if (warning.TryGetProperty("path", out var pathElement) &&
                    pathElement.ValueKind == JsonValueKind.String)
                {
                    path = pathElement.GetString();
                }
            }

            // A whitespace-only path is stored as null, so PathText and the view treat it the same
            // as an absent path.
            return new PackageCheckRow(code ?? string.Empty, ResolveText(code), string.IsNullOrWhiteSpace(path) ? null : path);
        }

        /// <summary>The code's stable gettext message from strings.json (PackageCheck_<code>); the
        /// server's message is never used and an unknown code falls back to a code-quoting generic
        /// message — never mojibake.</summary>
        private static string ResolveText(string? code)
        {
            // Null or blank codes skip the lookup and use the generic template unformatted, so no
            // empty code is ever quoted into it.
            if (string.IsNullOrWhiteSpace(code))
            {
                return LocalizationService.Instance["packageCheck.code.unknown"];
            }

            var key = "PackageCheck_" + code;
            var message = LocalizationService.Instance[key];
            // The localizer's bracketed key, for example "[PackageCheck_X]", is treated as a miss,
            // so the code-quoting fallback runs instead of showing the raw key.
            if (!string.IsNullOrEmpty(message) && message != ("[" + key + "]"))
            {
                return message;
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.Instance["packageCheck.code.unknown"],
                code);
        }

        /// <summary>
        /// NoData and any unlisted state give an empty string. The Warnings template takes the row
        /// count as argument {0}.
        /// </summary>
        public string StateText => State switch
        {
            PackageCheckState.Checking => LocalizationService.Instance["packageCheck.state.checking"],
            PackageCheckState.Passed => LocalizationService.Instance["packageCheck.state.passed"],
            PackageCheckState.Warnings => string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.Instance["packageCheck.state.warnings"],
                Rows.Count),
            PackageCheckState.Refused => LocalizationService.Instance["packageCheck.state.refused"],
            PackageCheckState.NotChecked => LocalizationService.Instance["packageCheck.state.notChecked"],
            _ => string.Empty,
        };

        /// <summary>
        /// Empty when no stamp was read, so a Checking, Refused or NotChecked view shows no time.
        /// </summary>
        public string CheckedAtText => CheckedAtLocal is { } checkedAtLocal
            ? string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.Instance["packageCheck.checkedAt"],
                checkedAtLocal.ToString("g", CultureInfo.CurrentCulture))
            : string.Empty;

        /// <summary>One warning row's path clause — empty when SubmitBlock did not carry the path. Both
        /// log-panel reveal paths build their warning rows from this helper, so the path fidelity is one
        /// definition.</summary>
        public static string PathText(PackageCheckRow row) =>
            string.IsNullOrWhiteSpace(row.Path)
                ? string.Empty
                : string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationService.Instance["packageCheck.path"],
                    row.Path);

        /// <summary>The success-modal block for the check result. Passed and
        /// Warnings only — every other state returns empty. The warn-and-continue contract leg ends the
        /// warnings block with the Review-details hint as the last line.</summary>
        public string SubmitBlock()
        {
            // The block opens with two newlines so it can be appended straight after the modal's
            // existing message text.
            switch (State)
            {
                case PackageCheckState.Passed:
                    return Environment.NewLine + Environment.NewLine +
                           LocalizationService.Instance["packageCheck.submit.passed"];
                case PackageCheckState.Warnings:
                    var block = Environment.NewLine + Environment.NewLine +
                                string.Format(
                                    CultureInfo.CurrentCulture,
                                    LocalizationService.Instance["packageCheck.submit.warnings"],
                                    Rows.Count);
                    foreach (var row in Rows)
                    {
                        // Each warning becomes an indented bullet line with its text only; paths
                        // are left to PathText.
                        block += Environment.NewLine + "  \u2022 " + row.Text;
                    }

                    // The hint is always the last line of the warnings block.
                    return block + Environment.NewLine + LocalizationService.Instance["packageCheck.submit.hint"];
                default:
                    return string.Empty;
            }
        }

        /// <summary>The success modal's icon for the check result: Information for a clean package
        /// (MessageBoxImage.Information), Warning for the warn-and-continue acknowledged-result leg
        /// (MessageBoxImage.Warning). Both are non-blocking — the dialog's only button is OK.</summary>
        public MessageBoxImage SuccessIcon =>
            State == PackageCheckState.Warnings ? MessageBoxImage.Warning : MessageBoxImage.Information;

        /// <summary>Reads the v1.7.2 "checkedAtUtc" stamp off the envelope's packageCheck container; an
        /// absent or unparseable stamp is simply null — never a guessed time.</summary>
        private static DateTime? ReadCheckedAt(JsonElement container)
        {
            if (!container.TryGetProperty("checkedAtUtc", out var element) ||
                element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // A stamp without an offset is read as UTC and normalised to UTC, then converted to
            // local time. For example, "2024-01-01T12:00:00" in a UTC+2 zone gives 14:00 local.
            return DateTime.TryParse(
                element.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed.ToLocalTime()
                : null;
        }
    }
