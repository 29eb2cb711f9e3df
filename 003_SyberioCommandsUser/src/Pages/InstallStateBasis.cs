namespace Syberio.Commands.User.Pages;

/// <summary>
/// Pure helpers that translate the raw facts the spoke gathers (is this an MSI
/// record, what does the server say, what's on disk) into an
/// <see cref="InstallBasis"/>. Kept WPF-free so the decision tree is unit-testable
/// without any UI.
/// </summary>
public static class InstallStateBasis
{
    /// <summary>
    /// The decision tree. <paramref name="serverSaysInstalled"/> is tri-state:
    /// null = unknown (server unreachable / never responded), false = the row says
    /// not installed, true = the row says installed.
    /// </summary>
    /// <param name="isMsiProduct">True when the resolved row is an MSI. The server
    /// cannot recognise an out-of-band MSI install, so server-says-installed on an
    /// MSI row must be checked against the disk before we trust the record.</param>
    /// <param name="serverSaysInstalled">Tri-state server answer; null = unknown.</param>
    /// <param name="foundOnDisk">True when the product was detected on disk.</param>
    public static InstallBasis From(bool isMsiProduct, bool? serverSaysInstalled, bool foundOnDisk)
    {
        // Only an explicit true counts as a server yes; null (unknown) and false both fall through
        // to the disk-negative branches below.
        var serverYes = serverSaysInstalled == true;

        // Disk is checked first so that a positive scan wins over any server answer, including
        // null and false.
        if (foundOnDisk)
        {
            // Disk is positive evidence. Show it, attributed to whichever record
            // (if any) also agrees. A stale not-installed row must NOT demote this.
            return serverYes ? InstallBasis.ServerRecordAndDisk : InstallBasis.FoundOnDisk;
        }

        // Reached only with nothing on disk, so the result depends on whether the row is an MSI.
        if (serverYes)
        {
            // Server claims installed but disk can't confirm. For a real MSI row
            // this is treated as a stale record.
            return isMsiProduct ? InstallBasis.StaleServerRecord : InstallBasis.ServerRecord;
        }

        // Server did speak and said not-installed, and the disk is negative: a
        // genuine definitive not-installed. Only positive server evidence
        // produces StaleServerRecord.
        if (serverSaysInstalled == false)
        {
            // Requires both a definite server no and a negative disk scan.
            return InstallBasis.NotInstalled;
        }

        // Only a null server answer with nothing on disk lands here; IsInstalled maps it, like
        // StaleServerRecord, to false.
        return InstallBasis.Unknown;
    }

    /// <summary>Translates a basis into the single bit the verb row consumes.</summary>
    public static bool IsInstalled(InstallBasis basis) => basis switch
    {
        InstallBasis.ServerRecord
            or InstallBasis.FoundOnDisk
            or InstallBasis.ServerRecordAndDisk => true,
        _ => false,
    };
}
