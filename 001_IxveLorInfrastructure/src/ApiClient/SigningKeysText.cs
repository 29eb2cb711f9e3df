using System.Globalization;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Pure presentation logic for the signing-keys screen. Every
/// method takes a <c>loc</c> callback and touches neither <c>RuntimeSettings</c> nor any I/O, so
/// each branch is covered by a plain xUnit fact with a fake loc — exactly like
/// <see cref="AdminQueuePresentation"/> and <c>ArchiveRowBehavior</c>.
/// </summary>
/// <remarks>
/// <para>Like the rest of the framework, this is tested via the contracts net8.0 target:
/// <c>RuntimeSettings.Instance</c> and the WPF view-model base classes only exist on
/// net8.0-windows, so the project file's preprocessor flag excludes those files entirely. A
/// test project can therefore compile against the class but cannot instantiate the view-model.
/// Reflection checks over the WPF assembly are the practical substitute here.</para>
/// </remarks>
public static class SigningKeysText
{
    /// <summary>Backend <c>Purpose</c> strings. The backend serializes
    /// <c>PurposeExtensions.ToWire</c> straight onto the row, so these are the wire values.</summary>
    public const string Jwt = "Jwt";

    /// <summary>The <c>JwtKeyRole</c> wire values the active-slot card displays.</summary>
    public const string Primary = "Primary";
    /// <summary>
    /// Wire value that the active-slot card and the switch logic compare against; Primary and
    /// Reserve are the only two slots a switch can move between.
    /// </summary>
    public const string Reserve = "Reserve";

    /// <summary>Backend <c>AdminEventType</c> string. A local const COPY — <c>AdminEventType</c>
    /// is a normative constant, not a wire value another process computes over, so it is
    /// deliberately not shared.</summary>
    private const string FingerprintChanged = "key.fingerprint_changed";

    // -- History table ------------------------------------------------------------------------

    public static string Purpose(string purpose, Func<string, string> loc)
    {
        // Only loc is guarded: a null purpose falls through to the IsNullOrEmpty arm and gets the
        // no-data word, and an unknown non-empty purpose is shown raw.
        ArgumentNullException.ThrowIfNull(loc);
        return purpose switch
        {
            "Verdicts" => loc("SigningKeys_PurposeVerdicts"),
            "Manifests" => loc("SigningKeys_PurposeManifests"),
            Jwt => loc("SigningKeys_PurposeJwt"),
            _ when string.IsNullOrEmpty(purpose) => loc("AdminQueue_NoData"),
            _ => purpose,
        };
    }

    /// <summary>First 8 + ellipsis + last 8, or the whole thumbprint when it already fits.</summary>
    public static string Short(string? thumbprint, Func<string, string> loc)
    {
        // Null, empty and whitespace-only thumbprints all collapse to the no-data word before any
        // slicing happens.
        ArgumentNullException.ThrowIfNull(loc);
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return loc("AdminQueue_NoData");
        }

        // Short enough to show whole: "…" only ever represents omitted characters.
        if (thumbprint.Length <= DisplayWidth)
        {
            // With a width of 20, a thumbprint of up to 20 characters is returned whole, so the
            // ellipsis never stands in for zero or negative omitted characters.
            return thumbprint;
        }
        // 8 + "…" + 8 uses at most 16 of at least 21 characters; a 40-character thumbprint keeps
        // characters 0–7 and 32–39, and 24 are dropped.
        return thumbprint[..HalfWidth] + "…" + thumbprint[^HalfWidth..];
    }

    /// <summary>
    /// Must stay at or above 2 × HalfWidth, or the two slices would overlap and repeat characters.
    /// </summary>
    private const int DisplayWidth = 20;
    private const int HalfWidth = 8;

    /// <summary>
    /// The Версия cell. JWT rows carry no <c>KeyVersion</c> so that field stays
    /// null — показываем тире instead of a blank or a crash.
    /// </summary>
    public static string Version(SigningKeyItem key, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(loc);
        if (key.Purpose == Jwt)
        {
            // A JWT row shows the dash even if KeyVersion happens to be set; the purpose check
            // runs before the version is read.
            return "—";
        }
        return key.KeyVersion is { } version
            ? version.ToString(CultureInfo.CurrentCulture)
            : loc("AdminQueue_NoData");
    }

    /// <summary>
    /// Юр. якорь. NotInAnchor is a blocking state: the caller feeds the role
    /// to <see cref="AnchorIsRed"/>, which pulls <c>DataAttentionRed</c> instead of green.
    /// </summary>
    public static string Anchor(string role, Func<string, string> loc)
    {
        // The role is matched as it arrives, so any unlisted value, including null, gets the
        // no-data word and not a raw token.
        ArgumentNullException.ThrowIfNull(loc);
        return role switch
        {
            Primary => loc("SigningKeys_AnchorPrimary"),
            Reserve => loc("SigningKeys_AnchorReserve"),
            "Spare" => loc("SigningKeys_AnchorSpare"),
            "NotPinned" => loc("SigningKeys_AnchorNotPinned"),
            "NotInAnchor" => loc("SigningKeys_AnchorNotInAnchor"),
            _ => loc("AdminQueue_NoData"),
        };
    }

    /// <summary>Whether the anchor chip goes through the risk-red token instead of done-green.
    /// Unrecognized states are rendered neutral rather than guessed red.</summary>
    public static bool AnchorIsRed(string role) => role == "NotInAnchor";

    /// <summary>Подписей за 24 ч. A value that came only from the live path is a lower bound
    /// ("not less than …") and is worded as such.</summary>
    public static string Signed(SigningKeyItem key, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(loc);
        // A missing count gives the no-data word; an explicit 0 is shown as 0.
        if (key.SignedLast24h is not { } signed)
        {
            return loc("AdminQueue_NoData");
        }
        return key.SignedLast24hIsLowerBound
            ? string.Format(CultureInfo.CurrentCulture, loc("SigningKeys_AtLeastFmt"), signed)
            : signed.ToString(CultureInfo.CurrentCulture);
    }

    // -- Letter B: per-machine cache snapshot --------------------------------------------------

    /// <summary>
    /// The «подписи в клиенте» column: how many machines with a current-key cache that served a
    /// collection count, as of their last posted snapshot — or the no-data word, not 0, when the
    /// backend had nothing to count.
    /// </summary>
    public static string MachinesInCache(SigningKeysOverview overview, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(overview);
        ArgumentNullException.ThrowIfNull(loc);
        // A count of 0 is formatted as a number; only a null count falls through to the reason or
        // no-data wording.
        if (overview.MachinesWithCurrentKeyCache is { } machines)
        {
            return string.Format(CultureInfo.CurrentCulture,
                loc("SigningKeys_MachinesFmt"), machines);
        }
        // No reason: show the no-data word; with a reason, show the reason's own note.
        return string.IsNullOrWhiteSpace(overview.MachinesWithCurrentKeyCacheReason)
            ? string.Format(CultureInfo.CurrentCulture,
                loc("SigningKeys_MachinesFmt"), loc("AdminQueue_NoData"))
            : string.Format(CultureInfo.CurrentCulture,
                loc("SigningKeys_MachinesNoDataFmt"),
                overview.MachinesWithCurrentKeyCacheReason);
    }

    // -- Active slot card ----------------------------------------------------------------------

    /// <summary>
    /// `JwtKeyRole` wire value -> localized word, for BOTH the status line and the button text
    /// (the same <c>loc("SigningKeys_Anchor…")</c> calls, so the two can never diverge). Unknown
    /// values fall back to the no-data word rather than echoing a raw token.
    /// </summary>
    public static string Slot(string slot, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);
        return slot switch
        {
            Primary => loc("SigningKeys_AnchorPrimary"),
            Reserve => loc("SigningKeys_AnchorReserve"),
            _ => loc("AdminQueue_NoData"),
        };
    }

    /// <summary>
    /// The status line, e.g. "Активный слот: основной", with the short thumbprints appended and
    /// a "not set" word standing in for an unset reserve. Null for a signing-anchor row: the active
    /// slot is a JWT-only concept and the host hides the whole panel for those rows.
    /// </summary>
    public static string? JwtSlots(SigningKeyItem key, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(loc);
        if (key.Purpose != Jwt)
        {
            // Callers use null to hide the panel, so this must stay null and not become an empty
            // string.
            return null;
        }
        // Only null reads as "not set"; an empty or whitespace reserve goes through Short and
        // comes back as the no-data word.
        var reserve = key.ReserveThumbprint is null
            ? loc("SigningKeys_ReserveNotSet")
            : Short(key.ReserveThumbprint, loc);
        return string.Format(CultureInfo.CurrentCulture, loc("SigningKeys_JwtSlotsFmt"),
            Slot(key.ActiveSlot, loc), Short(key.PrimaryThumbprint, loc), reserve);
    }

    /// <summary>The opposite wire value — the slot this switch would move to — or null when the
    /// key's own <c>ActiveSlot</c> is neither of the two known roles.</summary>
    public static string? SwitchTarget(SigningKeyItem key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return key.ActiveSlot switch
        {
            Primary => Reserve,
            Reserve => Primary,
            _ => null,
        };
    }

    /// <summary>
    /// Whether the panel carries an admin switch: a JWT
    /// row whose `SwitchedBy` is "Admin".
    /// </summary>
    public static bool HasSwitch(SigningKeyItem key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Ordinal, case-sensitive comparisons: "admin" or "jwt" would not count.
        return key.Purpose == Jwt && key.SwitchedBy == "Admin";
    }

    /// <summary>
    /// Whether the switch button can actually move anywhere: the opposite slot alone is not
    /// enough — switching INTO the reserve needs the reserve to exist. False whenever
    /// <see cref="HasSwitch"/> is false as well, so the host never has to restate it.
    /// </summary>
    public static bool CanSwitch(SigningKeyItem key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Target must be non-null; a Primary target needs no extra check, while a Reserve target
        // needs a reserve thumbprint.
        var target = SwitchTarget(key);
        return HasSwitch(key)
            && target is not null
            && (target == Primary || key.ReserveThumbprint is not null);
    }

    /// <summary>
    /// The yes/no question asked before sending, built with the SAME slot/short-thumbprint
    /// presentation the status line uses. Callers gate on
    /// <see cref="CanSwitch"/> first; the no-data word for a null thumbprint is defense in depth,
    /// not a reachable state.
    /// </summary>
    public static string SwitchQuestion(SigningKeyItem key, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(loc);
        var target = SwitchTarget(key);
        // A null target takes the primary thumbprint; this only happens when CanSwitch was
        // skipped.
        var thumbprint = target == Reserve ? key.ReserveThumbprint : key.PrimaryThumbprint;
        return string.Format(CultureInfo.CurrentCulture, loc("SigningKeys_SwitchQuestionFmt"),
            Slot(target ?? key.ActiveSlot, loc), Short(thumbprint, loc));
    }

    // -- Switch button visibility (same rules as Consent) -------------------------------------

    /// <summary>The slot-card switch button's own visibility rule: super-admin + admin switch.
    /// A signing-anchor row is excluded by <see cref="HasSwitch"/> (Jwt-only concept), so the
    /// host never needs to restate the purpose check.</summary>
    public static bool ShowSwitchButton(SigningKeyItem key, bool isSuperAdmin)
        => isSuperAdmin && HasSwitch(key);

    /// <summary>The explain button beside an unexplained fingerprint change,
    /// super-admin only.</summary>
    public static bool ShowExplainButton(SigningKeyHistoryItem item, bool isSuperAdmin)
        => isSuperAdmin && NeedsExplanation(item);

    /// <summary>Whether a history row is a fingerprint change nobody has explained yet: no
    /// <c>ExplainedBy</c> and no <c>Reason</c> text.</summary>
    public static bool NeedsExplanation(SigningKeyHistoryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A fingerprint change stays unexplained only while ExplainedBy is null and Reason is
        // blank; either one alone clears it.
        return item.EventType == FingerprintChanged && item.ExplainedBy is null
            && string.IsNullOrWhiteSpace(item.Reason);
    }

    // -- History table (rest) ------------------------------------------------------------------

    /// <summary>
    /// The «Смена» cell: the new thumbprint alone, or old → new, each shortened separately.
    /// </summary>
    public static string Change(SigningKeyHistoryItem item, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);
        // A null NewThumbprint becomes the no-data word through Short, so a missing new value
        // never throws.
        return item.OldThumbprint is null
            ? Short(item.NewThumbprint, loc)
            : Short(item.OldThumbprint, loc) + " → " + Short(item.NewThumbprint, loc);
    }

    public static string Who(SigningKeyHistoryItem item, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);
        // The default Guid string format is 36 characters with the first hyphen at index 8, so
        // [..8] keeps the first group of hex digits.
        return item.AdminId is { } id
            ? string.Format(CultureInfo.CurrentCulture,
                loc("SigningKeys_ByAdminFmt"), id.ToString()[..8])
            : loc("SigningKeys_BySystem");
    }

    public static string Reason(SigningKeyHistoryItem item, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);
        if (string.IsNullOrWhiteSpace(item.Reason))
        {
            // A blank reason shows the missing-reason word only on unexplained fingerprint
            // changes; every other row shows a dash.
            return NeedsExplanation(item) ? loc("SigningKeys_ReasonMissing") : "—";
        }
        return item.ExplainedAt is { } at
            ? string.Format(CultureInfo.CurrentCulture, loc("SigningKeys_ExplainedFmt"),
                item.Reason, SubscriptionDates.MoscowDateTime(at, "dd.MM.yyyy HH:mm"))
            : item.Reason;
    }
}
