using System;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Licensing;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// Painted state of the verification strip: the stage plus how many of the
/// three steps are shown done. <see cref="Done"/> is an explicit field, not a
/// derivation, because an approved record has no current step left
/// (<see cref="Current"/> is -1), so “done” and “current” must be able to disagree.
/// </summary>
public readonly record struct KycStepState(
    KycStage Stage,
    int Done,
    int Current,
    bool Rejected);

/// <summary>
/// Status code to <see cref="KycStepState"/>. Pending and rejected share the
/// same step position; only the rejected flag tells them apart.
/// </summary>
public static class KycSteps
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other spelling, or an empty string, falls to
    /// Unknown.
    /// </summary>
    public static KycStage StageOf(string status) => status switch
    {
        "NONE" => KycStage.NotSubmitted,
        "PENDING" => KycStage.Pending,
        "APPROVED" => KycStage.Approved,
        "REJECTED" => KycStage.Rejected,
        _ => KycStage.Unknown
    };

    /// <summary>
    /// Unknown reports Current -1 like Approved but Done 0, so a strip for an unrecognised status
    /// shows no progress and no active step.
    /// </summary>
    public static KycStepState Of(string status) => StageOf(status) switch
    {
        KycStage.NotSubmitted => new(KycStage.NotSubmitted, Done: 0, Current: 0, Rejected: false),
        KycStage.Pending => new(KycStage.Pending, Done: 1, Current: 1, Rejected: false),
        KycStage.Approved => new(KycStage.Approved, Done: 3, Current: -1, Rejected: false),
        KycStage.Rejected => new(KycStage.Rejected, Done: 1, Current: 1, Rejected: true),
        _ => new(KycStage.Unknown, Done: 0, Current: -1, Rejected: false)
    };
}

/// <summary>
/// Strings and switches of the read-only tax-number block. Property names are
/// part of binding lookup.
/// </summary>
public sealed record KycDetails(
    string TaxId,
    string SubmittedAt,
    string DecidedAt,
    string RejectionText,
    bool RejectionVisible,
    bool SubmitVisible,
    bool SubmittedRowVisible,
    bool DecidedRowVisible);

/// <summary>
/// Decides which parts of the tax-number block are shown and how its dates read, from the payee
/// type, ownership and stage.
/// </summary>
public static class KycVerification
{
    /// <summary>
    /// Whether the tax-number block may appear at all: only when a payee type is known.
    /// </summary>
    public static bool BlockVisible(string payeeType) => payeeType is not null;

    /// <summary>
    /// The submit button exists only to be filled with something: an approved
    /// or pending upload cannot be re-done. So it shows on the owner's own
    /// record, and only while it is still incomplete.
    /// </summary>
    public static bool SubmitVisible(bool isOwner, KycStage stage) =>
        isOwner && stage is KycStage.NotSubmitted or KycStage.Rejected;

    // Date, not date-and-time.
    private static string LocalDate(DateTime? value, LocalizationService localization) => value is { } date
        ? date.ToLocalTime().ToString("dd.MM.yyyy")
        : localization["kyc.login.value.none"];
}

/// <summary>
/// What a licence page shows as its remaining term – a server value when the
/// client is online, otherwise one worked out from the stored expiry date.
/// </summary>
public readonly struct LicenseTerm
{
    /// <summary>
    /// A null day count is kept as it is, distinct from 0, so a view can tell "no count known" from
    /// "none left".
    /// </summary>
    public LicenseTerm(bool isExpired, int? daysRemaining)
    {
        IsExpired = isExpired;
        DaysRemaining = daysRemaining;
    }

    public bool IsExpired { get; }

    public int? DaysRemaining { get; }
}

public static class LicenseTermView
{
    /// <summary>
    /// A <c>null</c> server value only ever means “offline”, so a date the client
    /// already holds wins over the bare flag.
    /// </summary>
    /// <param name="serverIsExpired">The server's own verdict.</param>
    /// <param name="serverDaysRemaining">Days the reply reported, <c>null</c> when offline.</param>
    /// <param name="expiresAt">The instant the term runs out.</param>
    /// <param name="copySavedAtUtc">The moment the copy loaded a server reply; <c>null</c> for a fresh fetch
    /// and for a locally derived copy.</param>
    /// <param name="nowUtc">Captured by the caller, never read here, so this stays testable.</param>
    public static LicenseTerm Of(bool serverIsExpired, int? serverDaysRemaining,
        DateTime? expiresAt, DateTime? copySavedAtUtc, DateTime nowUtc)
    {
        // With no server days but a known expiry, the date alone decides, so a held date can mark
        // the term expired even when the server flag says otherwise.
        if (serverDaysRemaining is null && expiresAt is not null)
        {
            return new LicenseTerm(serverIsExpired || expiresAt.Value < nowUtc,
                LicenseDays.Until(expiresAt, nowUtc));
        }
        var days = AgedDays(serverDaysRemaining, expiresAt, copySavedAtUtc, nowUtc);
        // Only a saved copy can lapse to expired by counting down to zero; a fresh fetch that
        // reports 0 days keeps the server's flag.
        var expired = serverIsExpired || copySavedAtUtc is not null && days == 0;
        return new LicenseTerm(expired, days);
    }

    /// <summary>
    /// Counts the server's reported days down in real time from the moment the
    /// copy was saved, so an offline viewing is cut off at the end of the reported
    /// term instead of waiting for the expiry instant. Without a server value the
    /// days are worked out from <paramref name="expiresAt"/>; a fresh fetch keeps
    /// the raw value.
    /// </summary>
    public static int? AgedDays(int? serverDaysRemaining, DateTime? expiresAt,
        DateTime? copySavedAtUtc, DateTime nowUtc)
    {
        if (serverDaysRemaining is not { } days) return expiresAt is null ? null : LicenseDays.Until(expiresAt, nowUtc);
        if (copySavedAtUtc is not { } fetchedAt) return days;
        // Unspecified and UTC kinds pass as they are and are both treated as UTC, since only Local
        // is converted before subtracting from nowUtc.
        var fetched = fetchedAt.Kind == DateTimeKind.Local ? fetchedAt.ToUniversalTime() : fetchedAt;
        var elapsed = nowUtc - fetched;
        // A save time in the future, from clock skew or a clock set back, ages nothing, so the
        // reported days are never raised above the server value.
        var left = days - (elapsed > TimeSpan.Zero ? elapsed.TotalDays : 0d);
        // Rounds a part day up, so any time left still counts as a day: 3 reported days read 2.5
        // days later give ceil(0.5) = 1. Only a value at or below zero shows 0, never a negative
        // count.
        return left > 0 ? (int)Math.Ceiling(left) : 0;
    }

    /// <summary>
    /// The remaining days of the own term. A saved copy with an own expiry counts
    /// to that expiry; otherwise the value is taken as in <see cref="AgedDays"/>.
    /// </summary>
    /// <param name="serverDaysRemaining">The copy's stored own days.</param>
    /// <param name="ownExpiresAt">The copy's own expiry instant.</param>
    /// <param name="copySavedAtUtc">The moment the copy loaded a server reply; <c>null</c>
    /// for a fresh fetch and for a locally derived copy.</param>
    public static int? OwnTermDays(int? serverDaysRemaining, DateTime? ownExpiresAt,
        DateTime? copySavedAtUtc, DateTime nowUtc) =>
            copySavedAtUtc is not null && ownExpiresAt is not null
                ? LicenseDays.Until(ownExpiresAt, nowUtc)
                : AgedDays(serverDaysRemaining, ownExpiresAt, copySavedAtUtc, nowUtc);

    /// <summary>
    /// A positive server verdict, lapsed by the client's own clock once a saved
    /// copy's expiry has passed.
    /// </summary>
    /// <param name="serverFlag">The bare server flag.</param>
    /// <param name="ownExpiresAt">The date the flag derives from.</param>
    /// <param name="copySavedAtUtc">The moment the copy loaded a server reply; <c>null</c>
    /// for a fresh fetch and for a locally derived copy – the raw flag then.</param>
    public static bool StillActive(bool serverFlag, DateTime? ownExpiresAt,
        DateTime? copySavedAtUtc, DateTime nowUtc) =>
            serverFlag && (copySavedAtUtc is null || ownExpiresAt is null || !(ownExpiresAt.Value <= nowUtc));

    /// <summary>
    /// The account's grant term, capped by the trial: for a saved copy under a
    /// trial whose end the grant does not outlast, the term is expired with zero
    /// days once the trial has lapsed by the client's clock.
    /// </summary>
    public static LicenseTerm OfLicense(bool serverIsExpired, int? serverDaysRemaining,
        DateTime? expiresAt, bool serverIsTrial, DateTime? trialExpiresAt,
        DateTime? copySavedAtUtc, DateTime nowUtc)
    {
        var term = Of(serverIsExpired, serverDaysRemaining, expiresAt, copySavedAtUtc, nowUtc);
        // The trial caps the term only for a saved copy whose grant ends no later than the trial;
        // a grant that outlasts the trial keeps its own term. StillActive with true gives the
        // trial's own lapse by the client's clock.
        var trialWins = copySavedAtUtc is not null && serverIsTrial
            && trialExpiresAt is not null && expiresAt is not null && expiresAt.Value <= trialExpiresAt.Value
            && !StillActive(true, trialExpiresAt, copySavedAtUtc, nowUtc);
        // Zero days and expired together, so an offline copy cannot show days beyond a lapsed
        // trial.
        return trialWins ? new LicenseTerm(true, 0) : term;
    }

    /// <summary>
    /// Whole days left – the server's rule, so the chips agree with the
    /// conversion chain.
    /// </summary>
    public static int DaysLeft(DateTime expiresAt, DateTime nowUtc) =>
        LicenseDays.Until(expiresAt, nowUtc) ?? 0;
}
