/*
 * Checks error codes against a fixed set of known codes. A listed code passes through unchanged,
 * any other non-blank code becomes OTHER, and a null or blank code stays null.
 */
namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>
/// Closed-set normalization for <see cref="InstallAttemptReport.ErrorCode"/> before enqueue —
/// OTHER is the catch-all.
/// </summary>
public static class InstallAttemptCodes
{
    /// <summary>
    /// Not itself in the set, so an input of "OTHER" comes back through the fallback branch with
    /// the same value.
    /// </summary>
    public const string Other = "OTHER";

    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so a lowercase spelling of a listed code
    /// becomes OTHER.
    /// </summary>
    private static readonly HashSet<string> Closed = new(StringComparer.Ordinal)
    {
        "MSI_ERR_" + "1602",
        "MSI_ERR_" + "1603",
        "MSI_ERR_" + "1618",
        "MSI_ERR_" + "1619",
        "MSI_ERR_" + "1620",
        "MSI_ERR_" + "1622",
        "MSI_ERR_" + "1633",
        "MSI_ERR_" + "1638",
        "RESTART_" + "REQUIRED",
        "MSI_ERR_" + "3010",
        "UPGRADE_" + "NOT_FOUND",
        "UPGRADE_" + "VERSION_CONFLICT",
        "UPGRADE_" + "UNSUPPORTED",
        "UPGRADE_" + "DOWNGRADE_BLOCKED",
        "UPGRADE_" + "RELOCATE_BLOCKED",
        "UPGRADE_" + "PRODUCT_MISMATCH",
        "UPGRADE_" + "APPLY_FAILED",
        "DOWNLOAD_" + "FAILED",
        "HASH_" + "MISMATCH",
        "DEPENDENCIES_" + "MISSING",
        "PREREQ_" + "BUILD_MISMATCH",
        "POST_INSTALL_" + "INCOMPLETE",
        "ZERO_" + "PRODUCT",
        "BILLING_" + "UNREACHABLE",
        "ENTITLEMENT_" + "REJECTED",
        "TRIAL_" + "ALREADY_" + "CLAIMED",
        "MIGRATE_" + "UNREACHABLE",
        "MIGRATE_" + "REJECTED",
        "MIGRATE_" + "ALREADY_" + "CLEARED",
        "MIGRATE_" + "NOT_FOUND",
        "MIGRATE_" + "TOKEN_" + "INVALID",
        "MIGRATE_" + "UNSUPPORTED",
        "MIGRATE_" + "TERMINAL",
        "TRIAL_" + "EXPIRED",
        "TRIAL_" + "INELIGIBLE",
        "ARCHIVE_" + "BAD",
        "MANIFEST_" + "INVALID",
        "GENERIC_" + "ERROR",
    };

    /// <summary>Null stays null (omitted from the payload); unknown-but-present collapses to OTHER.</summary>
    public static string? Normalize(string? code)
    {
        // Whitespace-only input counts as absent, so "  " returns null rather than OTHER.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // For example, "HASH_MISMATCH" is returned as passed in, while "HASH_ERR" becomes "OTHER".
        return Closed.Contains(code) ? code : Other;
    }
}
