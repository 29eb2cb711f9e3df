using System.Text;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// A breadcrumb per process start, readable WITHOUT the process being alive.
///
/// <para>
/// A process that will not start often produces no other output, so a trace ending in
/// <c>start</c> with no <c>ready</c> or <c>exit</c> after it is the symptom itself.
/// </para>
///
/// <para>
/// <b>Why it must never be able to crash the thing it watches.</b> A diagnostics breadcrumb
/// that throws on startup would be a failure of its own, so every write here is best-effort
/// and a failure is counted rather than rethrown.
/// </para>
/// </summary>
public static class StartupTrace
{
    public const string FileName = "startup-trace.log";

    /// <summary>Bounded by trimming, so a process that restarts for a week cannot fill the disk.</summary>
    private const long MaxFileBytes = 128 * 1024;

    // How long anyone waits for another process to finish its own append.
    //
    // Past this the entry is COUNTED AND DROPPED rather than queued behind the other writer.
    // A trace that can freeze the process is not a trace, it is a trap.
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromMilliseconds(500);

    // The receipt for a lost write waits even less: it is written right after a failure,
    // and a second long wait would trade one failure for another.
    private static readonly TimeSpan PoisonTimeout = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Breadcrumbs we owed and could not write.
    /// </summary>
    private static int s_lostWrites;

    // Set only by tests. Production always uses the real install root, and never more than once: the
    // mutex name is keyed on this path, so changing it mid-run would write two different logs under
    // two different names.
    private static string? s_directory;

    public static string Directory => s_directory ?? DefaultDirectory;

    /// <summary>The logs folder under the shared local root.</summary>
    public static string DefaultDirectory { get; } =
        Path.Combine(IxveLor.Infrastructure.SharedSettings.SharedPaths.LocalRoot, "logs");

    /// <summary>Point the trace at a scratch folder. Tests only, and it must run before the first record.</summary>
    public static void RedirectForTests(string directory) => s_directory = directory;

    public static int LostWrites => s_lostWrites;

    /// <summary>
    /// The cross-process lock for one trace file.
    ///
    /// <para>
    /// The name is derived from the folder, not hard-coded, because several processes may
    /// write into the same folder at once, and it lives in the <c>Local\</c> namespace,
    /// which needs no admin rights.
    /// </para>
    /// </summary>
    public static string MutexNameFor(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        // Case-folded first: NTFS does not distinguish case, and two processes that resolved the
        // same folder differently must not end up arguing with different locks.
        string folded = directory.ToUpperInvariant();
        byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(folded));

        // Only the first eight hash bytes are used, giving a 16-hex-character suffix that is
        // stable for a given folder.
        return "Local\\IxveLor.StartupTrace." + Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>
    /// Called at the top of a process's <c>Main</c>, before anything that can throw.
    /// </summary>
    public static void RecordStart(string appType)
    {
        Append($"start {Sanitize(appType)} version={Sanitize(SafeVersion())} pid={SafeProcessId()}");
    }

    /// <summary>
    /// Called once the process is far enough along that a real window has been shown.
    /// Recorded separately from the bare start entry.
    /// </summary>
    public static void RecordReady(string appType)
    {
        Append($"ready {Sanitize(appType)} pid={SafeProcessId()}");
    }

    /// <summary>
    /// Called on a clean exit, so a trace ending in <c>start</c> rather than <c>exit</c> stands
    /// out in the report view.
    /// </summary>
    public static void RecordExit(string appType, int exitCode, string reason)
    {
        Append($"exit {Sanitize(appType)} code={exitCode} reason={Sanitize(reason)} pid={SafeProcessId()}");
    }

    // ---------------------------------------------------------------------

    private static void Append(string entry)
    {
        try
        {
            string directory = Directory;
            System.IO.Directory.CreateDirectory(directory);

            string path = System.IO.Path.Combine(directory, FileName);

            // The mutex is opened per append and disposed after it, so nothing is held between
            // entries and a crashed process leaves at most an abandoned handle.
            using var writer = new System.Threading.Mutex(initiallyOwned: false, MutexNameFor(directory), out _);
            if (!Enter(writer, WriteTimeout))
            {
                RecordLost();
                return;
            }

            try
            {
                WriteTrimmed(path, entry);
            }
            finally
            {
                writer.ReleaseMutex();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Best-effort: count the lost breadcrumb instead of throwing.
            RecordLost();
        }
    }

    private static bool Enter(System.Threading.Mutex mutex, TimeSpan timeout)
    {
        try
        {
            // Treating an abandoned mutex as acquired lets writing continue after another process
            // died holding the lock.
            return mutex.WaitOne(timeout);
        }
        catch (System.Threading.AbandonedMutexException)
        {
            // A prior holder died without releasing it. The file it was mid-way through writing
            // is at worst one damaged line in an append-only log.
            return true;
        }
    }

    private static void RecordLost()
    {
        // Incremented before the receipt attempt, so the count in the receipt includes this loss.
        System.Threading.Interlocked.Increment(ref s_lostWrites);

        // Try once more, with the shorter timeout, to leave a receipt in the log,
        // and give up if that fails too.
        try
        {
            string directory = Directory;
            System.IO.Directory.CreateDirectory(directory);

            using var mutex = new System.Threading.Mutex(initiallyOwned: false, MutexNameFor(directory), out _);

            if (!Enter(mutex, PoisonTimeout))
            {
                return;
            }

            try
            {
                string path = System.IO.Path.Combine(directory, FileName);
                // RecordLost does not call back into Append or into itself, so a failed receipt
                // cannot cascade into further receipts.
                string entry = $"lost-write count={System.Threading.Volatile.Read(in s_lostWrites)} pid={SafeProcessId()}";
                WriteTrimmed(path, entry);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // The trace failed, the receipt failed. Nothing more is attempted here.
        }
    }

    private static void WriteTrimmed(string path, string entry)
    {
        // Trimming runs inside the mutex, before the append, so no other process can append
        // between the read and the rewrite.
        TrimIfLarge(path);

        string line = $"{DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)} {entry}{Environment.NewLine}";
        File.AppendAllText(path, line);
    }

    private static void TrimIfLarge(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaxFileBytes)
            {
                return;
            }

            // Keep the newer half and drop the older.
            string[] lines = File.ReadAllLines(path);
            // Keeps the newer half by line count: with 3,001 lines the last 1,500 remain; a
            // single-line file becomes empty.
            string[] kept = lines[^(lines.Length / 2)..];
            File.WriteAllLines(path, kept);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Trimming is an optimisation. An untrimmed file is still readable, so a failure to
            // trim is not worth an error of its own.
        }
    }

    private static string SafeVersion()
    {
        try
        {
            return (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly())
                .GetName().Version?.ToString() ?? "unknown";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "unknown";
        }
    }

    private static int SafeProcessId()
    {
        try
        {
            return Environment.ProcessId;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return -1;
        }
    }

    /// <summary>One line per entry: a CR or LF in a field would forge a second breadcrumb.</summary>
    private static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "unknown";
        }

        // Whitespace at the ends is trimmed after the line breaks are replaced, so a value made
        // only of line breaks becomes empty rather than "unknown".
        return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}
