using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Operator-facing wording for an admin action's outcome.
///
/// Everything here is language-neutral so it unit-tests without the portal's
/// <code>Loc.S(...)</code> wiring. The caller resolves keys through its own loc table and formats.
/// </summary>
public static class OperatorActivationText
{
    /// <summary>The outcome code returned when the activation hold refuses admission.</summary>
    public const string InProgressCode = "ACTIVATION_IN_PROGRESS";

    /// <summary>
    /// True for the activation-in-progress outcome code.
    /// </summary>
    public static bool IsInProgress(string? errorCode)
        => string.Equals(errorCode, InProgressCode, StringComparison.Ordinal);

    /// <summary>
    /// The operator's next-action wording for a <see cref="AdminOperatorActivation"/> outcome:
    /// <c>activated</c> — names the granted licence when there is one;
    /// <c>refused</c> — includes the reason; <c>stillPaid</c> — nothing pending;
    /// <c>alreadyFulfilled</c> — a licence exists.
    /// </summary>
    public static string ForOutcome(AdminOperatorActivation? result, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // A null result and a missing outcome both fall through to the unknown branch, shown as
        // "—".
        var outcome = result?.Outcome ?? string.Empty;
        if (Is(outcome, "activated"))
        {
            // The formatted variant is used only when LicenseId is present; its value is passed to
            // string.Format as it stands.
            return result?.LicenseId is { } id
                ? string.Format(CultureInfo.CurrentCulture, loc("Admin_PaidUnfulfilled_RetryActivationActivatedFmt"), id)
                : loc("Admin_PaidUnfulfilled_RetryActivationActivated");
        }

        if (Is(outcome, "refused"))
        {
            // A blank reason becomes "—", so the format never renders an empty gap.
            var reason = string.IsNullOrWhiteSpace(result?.RefusalReason) ? "—" : result.RefusalReason;
            return string.Format(CultureInfo.CurrentCulture, loc("Admin_PaidUnfulfilled_RetryActivationRefusedFmt"), reason);
        }

        if (Is(outcome, "stillPaid"))
        {
            return loc("Admin_PaidUnfulfilled_RetryActivationStillPaid");
        }

        if (Is(outcome, "alreadyFulfilled"))
        {
            return loc("Admin_PaidUnfulfilled_RetryActivationAlreadyFulfilled");
        }

        // No recognised outcome — show the raw code rather than inventing language.
        return string.Format(CultureInfo.CurrentCulture, loc("Admin_PaidUnfulfilled_RetryActivationUnknownFmt"), outcome.Length == 0 ? "—" : outcome);
    }

    /// <summary>
    /// Case-insensitive, so "Activated" and "ACTIVATED" pick the same wording; unlike IsInProgress,
    /// which is ordinal.
    /// </summary>
    private static bool Is(string outcome, string expected)
        => string.Equals(outcome, expected, StringComparison.OrdinalIgnoreCase);
}
