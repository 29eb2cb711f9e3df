using System;
using System.IO;
using System.Linq;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Backup‑swap primitives for updates: files‑busy signals, previous‑copy retirement
/// and the bounded move‑aside retry loop. They are UI‑free and turn expected
/// failures into negative results.
/// </summary>
public static class BundleSwap
{
    /// <summary>
    /// True for an <see cref="IOException"/> carrying a sharing violation, a lock violation or an
    /// access-denied HRESULT. <see cref="UnauthorizedAccessException"/> is not an
    /// <see cref="IOException"/> and therefore never counts as transient.
    /// </summary>
    public static bool IsTransientlyBlocked(System.Exception ex)
    {
        if (ex is not IOException io)
        {
            return false;
        }

        // Win32 errors surface as HRESULT 0x8007xxxx, so sharing violation 32, lock violation 33
        // and access denied 5 appear as these negative ints.
        return io.HResult == -2147024864 // 0x80070020 sharing violation
            || io.HResult == -2147024863 // 0x80070021 lock violation
            || io.HResult == -2147024891; // 0x80070005 access denied
    }

    /// <summary>True for an <see cref="IOException"/> carrying E_ACCESSDENIED.</summary>
    public static bool IsAccessDenied(System.Exception ex) => ex is IOException io && io.HResult == -2147024891;

    /// <summary>
    /// Retire the previous install copy so the swap applies the new version. First tries to delete the
    /// folder outright; when that fails, read-only attributes are cleared and the delete is retried.
    /// If the folder still exists it is RENAMED aside to a timestamped sibling
    /// (“….yyyyMMddHHmmss”, then “….yyyyMMddHHmmssfff”). If it cannot be renamed either, it is
    /// reported as remaining.
    /// </summary>
    public static PreviousCopyDisposition RetirePreviousCopy(
        string previousDir,
        System.Action<string>? log = null,
        System.Func<string, string, bool>? moveAside = null)
    {
        // A missing folder counts as already retired, so callers can invoke this on every update
        // without checking first.
        if (!Directory.Exists(previousDir))
        {
            return PreviousCopyDisposition.Removed;
        }

        log?.Invoke("[Swap] Previous copy exists, retiring: " + previousDir);

        var deleteResult = TryDeleteDirectory(previousDir, log);
        if (deleteResult.Success)
        {
            return PreviousCopyDisposition.Removed;
        }

        // Read-only files make Directory.Delete throw, so the attributes are cleared and the
        // delete is tried once more before renaming.
        ClearReadOnlyRecursive(previousDir, log);
        deleteResult = TryDeleteDirectory(previousDir, log);
        if (deleteResult.Success)
        {
            log?.Invoke("[Swap] Previous copy removed after clearing read-only attributes");
            return PreviousCopyDisposition.Removed;
        }

        // The stamped names are siblings of the folder, so the rename stays on the same volume;
        // the millisecond candidate is tried when the second-precision name is already taken or
        // the first rename failed.
        foreach (var target in RenameAsideCandidates(previousDir))
        {
            // An injected moveAside replaces the real rename, letting tests drive the fallback
            // without the file system.
            var renamed = moveAside is null
                ? TryMove(previousDir, target, log)
                : moveAside(previousDir, target);

            if (renamed)
            {
                log?.Invoke("[Update] Previous copy renamed aside: " + target);
                return PreviousCopyDisposition.RenamedAside;
            }
        }

        // Remains is the only outcome where the old folder is still at its original path.
        log?.Invoke("[Swap] Previous copy remains: " + previousDir);
        return PreviousCopyDisposition.Remains;
    }

    /// <summary>
    /// Pauses between attempts for a transient sharing violation in
    /// <see cref="MoveDirectoryWithRetriesAsync"/> (≈7.5 s in total).
    /// </summary>
    public static readonly System.TimeSpan[] RetryPauses = new[]
    {
        System.TimeSpan.FromMilliseconds(500),
        System.TimeSpan.FromSeconds(1),
        System.TimeSpan.FromSeconds(2),
        System.TimeSpan.FromSeconds(4),
    };

    /// <summary>
    /// Move <paramref name="sourceDir"/> onto <paramref name="targetDir"/>,
    /// retrying a <em>transient</em> block once per entry of <see cref="RetryPauses"/>
    /// before reporting the error. Any other error returns on the first attempt —
    /// no retry, no wait. <paramref name="move"/> and <paramref name="delay"/> are
    /// injectable so the loop can be tested without touching the file system.
    /// </summary>
    public static async System.Threading.Tasks.Task<MoveAsideOutcome> MoveDirectoryWithRetriesAsync(
        string sourceDir,
        string targetDir,
        System.Threading.CancellationToken ct,
        System.Action<string>? log = null,
        System.Func<string, string, System.Threading.Tasks.Task>? move = null,
        System.Func<System.TimeSpan, System.Threading.Tasks.Task>? delay = null)
    {
        var outcome = new MoveAsideOutcome();
        // The loop exits only by success, by a non-transient or exhausted error, or by
        // cancellation thrown from the token or the delay.
        while (true)
        {
            // Cancellation is checked before each attempt, so a cancelled token never starts
            // another move.
            ct.ThrowIfCancellationRequested();
            // Attempts is counted before the move, so the first failure sees Attempts == 1 and
            // picks the first pause.
            outcome.Attempts++;

            try
            {
                if (move is not null)
                {
                    await move(sourceDir, targetDir).ConfigureAwait(false);
                }
                else
                {
                    Directory.Move(sourceDir, targetDir);
                    // Keeps both branches awaiting something; Directory.Move itself runs
                    // synchronously.
                    await System.Threading.Tasks.Task.CompletedTask.ConfigureAwait(false);
                }

                outcome.Success = true;
                return outcome;
            }
            catch (IOException ex) when (IsTransientlyBlocked(ex)
                                         && outcome.Attempts <= RetryPauses.Length)
            {
                // The filter allows Attempts up to RetryPauses.Length, so the index stays in
                // range; with four pauses there are at most five attempts and the fifth transient
                // failure falls through to the general catch.
                var pause = RetryPauses[outcome.Attempts - 1];
                outcome.RetryPausesRequested.Add(pause);
                log?.Invoke(
                    $"[Swap] Files busy moving '{sourceDir}' aside " +
                    $"(attempt {outcome.Attempts}, hr 0x{ex.HResult:X8}), retrying in {pause.TotalSeconds:0.#} s: {ex.Message}");

                if (delay is not null)
                {
                    await delay(pause).ConfigureAwait(false);
                }
                else
                {
                    // The default delay observes the token, so cancellation during a pause throws
                    // out of the loop instead of being stored in Error.
                    await System.Threading.Tasks.Task.Delay(pause, ct).ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                outcome.Error = ex;
                return outcome;
            }
        }
    }

    /// <summary>
    /// Resource key for the files-busy install error: a named locking process first,
    /// then whether AutoCAD is running, then a generic fallback.
    /// </summary>
    public static string FilesBusyLocKey(string? lockingProcessName, bool autoCadRunning)
    {
        // A named locking process wins over the AutoCAD flag because the message can then cite it.
        if (!string.IsNullOrWhiteSpace(lockingProcessName))
        {
            return "Plugin_UpdateFilesBusyProcessFmt"; // arg: {0} = process name
        }

        if (!autoCadRunning)
        {
            return "Plugin_UpdateFilesBusyNoAutoCad";
        }

        return "Plugin_UpdateFilesBusy";
    }

    /// <summary>
    /// Rename candidates for a previous copy that could not be deleted: a second-precision UTC stamp,
    /// then the same stamp with milliseconds appended.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> RenameAsideCandidates(string previousDir)
    {
        // The stamp is taken once so both candidates share the same seconds; only the second adds
        // milliseconds.
        var stamp = System.DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        yield return previousDir + "." + stamp;
        // The milliseconds are read when the second candidate is requested, after the first rename
        // attempt.
        yield return $"{previousDir}.{stamp}{System.DateTime.UtcNow.Millisecond:D3}";
    }

    private static bool TryMove(string from, string to, System.Action<string>? log)
    {
        try
        {
            Directory.Move(from, to);
            return true;
        }
        catch (System.Exception ex)
        {
            log?.Invoke("[Swap] Rename aside failed: " + to + " — " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Clears the read-only attribute on the root directory and on every file and subdirectory below it.
    /// Failures are logged, never thrown.
    /// </summary>
    private static void ClearReadOnlyRecursive(string directoryPath, System.Action<string>? log)
    {
        try
        {
            var attributes = new DirectoryInfo(directoryPath);
            // The root is handled first so its own attribute does not block the recursive delete.
            if ((attributes.Attributes & FileAttributes.ReadOnly) != 0)
            {
                attributes.Attributes &= ~FileAttributes.ReadOnly;
            }

            foreach (var file in Directory.EnumerateFiles(
                         directoryPath,
                         "*",
                         SearchOption.AllDirectories))
            {
                var fileInfo = new FileInfo(file);
                if ((fileInfo.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    fileInfo.Attributes &= ~FileAttributes.ReadOnly;
                }
            }

            // Directories are enumerated after files; a failure anywhere stops the whole pass and
            // is only logged.
            foreach (var dir in Directory.EnumerateDirectories(
                         directoryPath,
                         "*",
                         SearchOption.AllDirectories))
            {
                var dirInfo = new DirectoryInfo(dir);
                if ((dirInfo.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    dirInfo.Attributes &= ~FileAttributes.ReadOnly;
                }
            }
        }
        catch (System.Exception ex)
        {
            log?.Invoke("[Swap] Could not clear read-only attributes: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a directory robustly: tries a recursive delete first; if that fails, deletes every
    /// file that is not locked, removes the emptied subdirectories and finally the root when no
    /// files remain. Locked file names are collected in the result.
    /// </summary>
    public static BundleSwapDeleteResult TryDeleteDirectory(string directoryPath, System.Action<string>? log)
    {
        var result = new BundleSwapDeleteResult();
        log?.Invoke("[TryDelete] Starting for: " + directoryPath);

        try
        {
            log?.Invoke("[TryDelete] Attempting direct Directory.Delete...");
            // The fast path; Unauthorized and IO failures fall through to the file-by-file scan,
            // while other exceptions propagate to the caller.
            Directory.Delete(directoryPath, true);
            result.Success = true;
            log?.Invoke("[TryDelete] Direct delete succeeded");
            return result;
        }
        catch (UnauthorizedAccessException ex)
        {
            log?.Invoke("[TryDelete] UnauthorizedAccessException: " + ex.Message);
        }
        catch (IOException ex)
        {
            log?.Invoke("[TryDelete] IOException: " + ex.Message);
        }

        log?.Invoke("[TryDelete] Scanning for locked files...");
        try
        {
            var allFiles = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);

            log?.Invoke($"[TryDelete] Total files: {allFiles.Length}");

            foreach (var file in allFiles)
            {
                // Locked files are skipped so the remaining files still get removed and the caller
                // can report which names are busy.
                if (IsFileLocked(file))
                {
                    result.LockedFiles.Add(Path.GetFileName(file));
                    log?.Invoke("[TryDelete] LOCKED: " + Path.GetFileName(file));
                    continue;
                }

                try
                {
                    File.Delete(file);
                    log?.Invoke("[TryDelete] Deleted: " + Path.GetFileName(file));
                }
                catch (System.Exception ex)
                {
                    log?.Invoke("[TryDelete] Failed to delete " + Path.GetFileName(file) + ": " + ex.Message);
                }
            }

            log?.Invoke($"[TryDelete] Locked files count: {result.LockedFiles.Count}");

            // Longest paths first so children are removed before their parents, e.g. a\b\c before
            // a\b.
            var dirs = Directory.GetDirectories(directoryPath, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToList();
            foreach (var dir in dirs)
            {
                try
                {
                    // Only truly empty directories are deleted; any that still hold a locked file
                    // stay, and errors are ignored.
                    if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                    {
                        Directory.Delete(dir);
                        log?.Invoke("[TryDelete] Deleted empty dir: " + Path.GetFileName(dir));
                    }
                }
                catch
                {
                }
            }

            log?.Invoke("[TryDelete] Final check...");
            // A root already gone counts as zero remaining files.
            var remaining = Directory.Exists(directoryPath) ? Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories).Length : 0;
            log?.Invoke($"[TryDelete] Remaining files: {remaining}");

            if (remaining == 0)
            {
                try
                {
                    Directory.Delete(directoryPath, true);
                    log?.Invoke("[TryDelete] Root directory deleted");
                }
                catch (System.Exception ex)
                {
                    log?.Invoke("[TryDelete] Failed to delete root: " + ex.Message);
                }
            }

            // Success reflects only whether the root is gone, not whether each step succeeded.
            result.Success = !Directory.Exists(directoryPath);
            log?.Invoke($"[TryDelete] Final Success: {result.Success}");
        }
        catch (System.Exception ex)
        {
            // ErrorMessage is set only when enumeration itself failed; locked files alone leave it
            // empty.
            result.ErrorMessage = ex.Message;
            log?.Invoke("[TryDelete] Exception: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Probes a file by briefly opening it for exclusive read/write access; any IO or access failure
    /// counts as locked.
    /// </summary>
    private static bool IsFileLocked(string filePath)
    {
        try
        {
            // FileShare.None fails when any other handle is open, which is what marks the file as
            // locked.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);

            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
