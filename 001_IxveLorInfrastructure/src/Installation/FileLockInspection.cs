using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// After a files-busy preflight, names the process holding a bundle file open (Restart Manager).
/// Read-only inspection — no process is ever killed.
/// </summary>
/// <remarks>
/// <para>Any failure — Restart Manager unavailable, an API error, an exception — is reported in the
/// result instead of being thrown, and the caller falls back to generic wording. Never throws for a
/// non-null input.</para>
/// </remarks>
public static class FileLockInspection
{
    /// <summary>Maximum number of file paths registered with one Restart Manager session.</summary>
    public const int MaxRegisteredFiles = 100;

    /// <summary>Maximum number of distinct holders included in the joined name list.</summary>
    private const int MaxHoldersNamed = 3;

    /// <summary><c>rstrtmgr</c> ERROR_MORE_DATA: the proc-info array was too small; RM wrote the needed count.</summary>
    private const int ErrorMoreData = 234;

    /// <summary>RM's maximum application and service name lengths, excluding the terminator.</summary>
    private const int CchRmMaxAppName = 255;

    private const int CchRmMaxSvcName = 63;

    /// <summary>RM session key length in UTF-16 chars, excluding the terminating NUL.</summary>
    private const int CchRmSessionKey = 32;

    /// <summary>Inspection outcome carrying the formatted holder names and a diagnostic.</summary>
    public sealed class InspectionResult
    {
        /// <summary>Comma-joined holders, or null/empty when no holder was identified.</summary>
        public string? Names { get; internal set; }

        /// <summary>
        /// Whether a Restart Manager API failure occurred, as opposed to a negative result
        /// (nobody holds the inspected files).
        /// </summary>
        public bool RmUnavailable { get; internal set; }

        /// <summary>
        /// Plain-text diagnostic describing what happened during the inspection.
        /// </summary>
        public string? Diagnostic { get; internal set; } = string.Empty;
    }

    /// <summary>Processes that hold any of <paramref name="filePaths" /> open, or null.</summary>
    public static string? NameProcessLockingAny(IReadOnlyCollection<string> filePaths)
    {
        return NameProcessLockingAnyDetailed(filePaths).Names;
    }

    /// <remarks>
    /// <para>Restart Manager probing of <paramref name="filePaths" /> (capped at <see cref="MaxRegisteredFiles" />).</para>
    /// <para>Result protocol: Names on a positive hit; RmUnavailable with a Diagnostic when the RM API
    /// failed; neither when RM worked and found nobody.</para>
    /// </remarks>
    /// <returns>An <see cref="InspectionResult" />.</returns>
    public static InspectionResult NameProcessLockingAnyDetailed(IReadOnlyCollection<string> filePaths)
    {
        var result = new InspectionResult();
        // Extra paths beyond the cap are dropped silently, so a holder of only a later file is not
        // found.
        var paths = filePaths.Take(MaxRegisteredFiles).ToArray();

        // An empty list never opens a session and returns no names without marking RM as
        // unavailable.
        if (paths.Length == 0)
        {
            result.Diagnostic = "files: none";

            return result;
        }

        uint sessionCreated;
        // The session key buffer needs room for the terminating NUL that RM expects after the 32
        // chars.
        var sessionKey = new char[CchRmSessionKey + 1];

        try
        {
            // A GUID in "N" format is exactly 32 hex chars, filling the key and leaving the last
            // char as NUL.
            Guid.NewGuid().ToString("N").CopyTo(0, sessionKey, 0, CchRmSessionKey);

            var startCode = RmStartSession(out sessionCreated, 0, sessionKey);
            if (startCode != 0)
            {
                result.RmUnavailable = true;
                result.Diagnostic = $"RmStartSession={startCode}";

                return result;
            }
        }
        catch (System.Exception ex)
        {
            result.RmUnavailable = true;
            result.Diagnostic = $"RmStartSession threw {ex.GetType().Name}: {ex.Message}";

            return result;
        }

        // From here the session exists, so the finally block ends it on every path, including
        // early returns.
        try
        {
            var registerCode = RmRegisterResources(
                sessionCreated,
                (uint)paths.Length,
                paths,
                nApplications: 0,
                rgApplications: null,
                nServices: 0,
                rgsServiceNames: null);

            if (registerCode != 0)
            {
                result.RmUnavailable = true;
                result.Diagnostic = $"RmRegisterResources={registerCode}";

                return result;
            }

            uint needed = 0;
            // Start with room for 16 holders; RM reports the needed count when more are present.
            uint returned = 16;
            uint reasons = 0;
            var holders = new RM_PROCESS_INFO[returned];

            var getCode = RmGetList(sessionCreated, out needed, ref returned, holders, ref reasons);

            // A second call with the exact needed size covers the common overflow; if holders
            // appear between calls it fails again and is reported as an RM error.
            if (getCode == ErrorMoreData)
            {
                returned = needed;
                holders = new RM_PROCESS_INFO[needed];
                getCode = RmGetList(sessionCreated, out needed, ref returned, holders, ref reasons);
            }

            if (getCode != 0)
            {
                result.RmUnavailable = true;
                result.Diagnostic = $"RmGetList={getCode}";

                return result;
            }

            // RM worked and nobody holds the files: neither Names nor RmUnavailable is set.
            if (needed == 0)
            {
                result.Diagnostic = "RmGetList=0, holders=0";

                return result;
            }

            result.Names = CollectHolders(holders, needed);
            result.Diagnostic = $"RmGetList=0, holders={needed}";

            return result;
        }
        catch (System.Exception ex)
        {
            result.RmUnavailable = true;
            result.Diagnostic = $"RM threw {ex.GetType().Name}: {ex.Message}";

            return result;
        }
        finally
        {
            _ = RmEndSession(sessionCreated);
        }
    }

    /// <summary>
    /// Comma-joins the distinct holders (by PID) of a successful RmGetList, reading no more entries
    /// than the array holds and naming at most <see cref="MaxHoldersNamed" />.
    /// </summary>
    private static string CollectHolders(RM_PROCESS_INFO[] holders, uint needed)
    {
        var names = new List<string>();
        var seenPids = new HashSet<int>();

        // Needed may exceed the array if the list grew, so reading is capped at the array length.
        foreach (var holder in holders.Take((int)Math.Min(needed, (uint)holders.Length)))
        {
            // One process can hold several registered files; the PID set keeps it listed once.
            if (!seenPids.Add(holder.Process.dwProcessId))
            {
                continue;
            }

            // Falls back to the bare PID when RM gives no application name.
            var label = string.IsNullOrWhiteSpace(holder.strAppName)
                ? $"PID {holder.Process.dwProcessId}"
                : $"{holder.strAppName} (PID {holder.Process.dwProcessId})";

            names.Add(label);

            if (names.Count >= MaxHoldersNamed)
            {
                break;
            }
        }

        return names.Count == 0 ? string.Empty : string.Join(", ", names);
    }

    // ---------------------------------------------------------------------------------------------
    // Restart Manager P/Invoke
    // ---------------------------------------------------------------------------------------------

    /// <summary>P/Invoke `RmStartSession`.</summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, char[] strSessionKey);

    /// <summary>P/Invoke `RmRegisterResources`.</summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[]? rgsFileNames, uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    /// <summary>P/Invoke `RmGetList`.</summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In] [Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    /// <summary>P/Invoke `RmEndSession`.</summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    /// <summary>RM_APP_TYPE — informational only; no decision depends on it.</summary>
    private enum RM_APP_TYPE
    {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000
    }

    /// <summary>RM_UNIQUE_PROCESS — PID + creation time, identifying one running holder process.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>RM_PROCESS_INFO — one per holder, with UTF-16 app/service names.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        /// <summary>
        /// ByValTStr sizes include the terminator, so the marshalled layout matches RM's
        /// fixed-length name fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string strServiceShortName;

        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }
}
