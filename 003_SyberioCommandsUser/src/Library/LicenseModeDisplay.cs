/*
 * Converts license mode strings to LicenseModeKind and back, and derives UI flags from the kind.
 * Parse trims and lowercases, so " Machine " gives Machine, while null or any other text gives
 * Unknown. WireName reverses this for the three named kinds and returns null for Unknown.
 */
namespace Syberio.Commands.User.Library;

public static class LicenseModeDisplay
{
    public static LicenseModeKind Parse(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "user" => LicenseModeKind.User,
        "machine" => LicenseModeKind.Machine,
        "concurrent" => LicenseModeKind.Concurrent,
        _ => LicenseModeKind.Unknown,
    };

    public static bool ShowsBadge(LicenseModeKind kind) => kind != LicenseModeKind.Unknown;

    public static bool CanSellSeats(LicenseModeKind kind) => kind != LicenseModeKind.Unknown;

    public static string? WireName(LicenseModeKind kind) => kind switch
    {
        LicenseModeKind.User => "user",
        LicenseModeKind.Machine => "machine",
        LicenseModeKind.Concurrent => "concurrent",
        _ => null,
    };

    /// <summary>
    /// For a named kind exactly one flag is true, and for Unknown all three are false.
    /// </summary>
    public static (bool User, bool Machine, bool Concurrent) SectionsFor(LicenseModeKind kind) => (
        User: kind == LicenseModeKind.User,
        Machine: kind == LicenseModeKind.Machine,
        Concurrent: kind == LicenseModeKind.Concurrent);
}
