namespace Syberio.Commands.User.Library;

/// <summary>
/// Resolves the rows for a bulk operation into the concrete per-card step the
/// executor will run, by each row's state rather than by applying one step to the
/// whole selection (a mixed-state selection can mean Install for one row and Update
/// for another).
/// </summary>
public static class LibraryBatchTargets
{
    /// <summary>
    /// Maps <paramref name="rows"/> to the targets for <paramref name="mode"/>.
    ///
    /// <b>When <paramref name="installationsKnown"/> is <see langword="false"/></b> no
    /// row's installation state is trustworthy yet, so every mode's target list is
    /// empty until the snapshot is whole.
    /// </summary>
    /// <param name="mode">Which bulk operation.</param>
    /// <param name="rows">The snapshot's rows.</param>
    /// <param name="installationsKnown">Whether <see cref="LibrarySnapshot.InstallationsKnown"/> is true yet.</param>
    public static IReadOnlyList<LibraryBatchTarget> For(
        LibraryBatchMode mode,
        IEnumerable<LibraryRow> rows,
        bool installationsKnown)
    {
        // Null rows throws even when installations are unknown, because the check runs before the
        // early return.
        ArgumentNullException.ThrowIfNull(rows);
        if (!installationsKnown)
        {
            return Array.Empty<LibraryBatchTarget>();
        }

        IReadOnlyList<LibraryBatchTarget> targets = mode switch
        {
            LibraryBatchMode.NotInstalled => rows
                .Where(row => row.IsLicensedButNotInstalled)
                .Select(row => new LibraryBatchTarget(row, LibraryBatchStep.Install))
                .ToList(),
            LibraryBatchMode.BringLicensedUpToDate => rows
                .Where(HasActiveLicense)
                .Select(row => new LibraryBatchTarget(
                    row,
                    !row.IsInstalled
                        ? LibraryBatchStep.Install
                        : row.HasUpdates ? LibraryBatchStep.Update : LibraryBatchStep.AlreadyCurrent))
                .ToList(),
            LibraryBatchMode.ReinstallInstalled => rows
                .Where(row => row.IsInstalled)
                .Select(row => new LibraryBatchTarget(row, LibraryBatchStep.Reinstall))
                .ToList(),
            _ => Array.Empty<LibraryBatchTarget>(),
        };

        return targets;
    }

    /// <summary>
    /// How many targets in <paramref name="targets"/> actually have something to do —
    /// every target except those already current.
    /// </summary>
    public static int ActionableCount(IEnumerable<LibraryBatchTarget> targets)
    {
        return targets.Count(target => target.Step is not LibraryBatchStep.AlreadyCurrent);
    }

    private static bool HasActiveLicense(LibraryRow row)
    {
        // A null Licenses is treated the same as having no active license, so such rows never
        // reach BringLicensedUpToDate.
        if (row.Licenses != null)
        {
            // A row counts as licensed when at least one of its license cards is active; an empty
            // Cards list means no active license.
            return row.Licenses.Cards.Any(card => !card.IsInactive);
        }

        return false;
    }
}
