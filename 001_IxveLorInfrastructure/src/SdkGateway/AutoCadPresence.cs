/*
 * Finds the host application's processes by matching either of two configured process names.
 * IsHostProcessName checks one name without querying the process table, HostProcesses gathers live
 * matches for both names, and IsRunning gives a yes-or-no answer, deferring to IsRunningOverride
 * when one is assigned.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace IxveLor.Infrastructure.SdkGateway;

public static class AutoCadPresence
{
    private static readonly string[] HostProcessNames = [Constants.AutoCadHostProcessName, Constants.LegacyAutoCadHostProcessName];

    /// <summary>
    /// Null or blank names never match, and the comparison ignores case, so the same name in
    /// different casing still counts as a host.
    /// </summary>
    public static bool IsHostProcessName(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        foreach (var hostName in HostProcessNames)
        {
            if (string.Equals(processName, hostName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static Func<bool>? IsRunningOverride;

    /// <summary>
    /// A lookup that fails for one name is skipped so the other name is still searched. The
    /// returned Process objects are not disposed here, so the caller owns them.
    /// </summary>
    public static Process[] HostProcesses()
    {
        var matches = new List<Process>();
        foreach (var hostName in HostProcessNames)
        {
            try
            {
                matches.AddRange(Process.GetProcessesByName(hostName));
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
        }

        return matches.ToArray();
    }

    public static bool IsRunning()
    {
        var overrideIsRunning = IsRunningOverride;
        if (overrideIsRunning is not null)
        {
            return overrideIsRunning();
        }

        // A failed lookup counts as running. Each fetched Process is disposed in the finally
        // block, even when the method returns true early.
        foreach (var hostName in HostProcessNames)
        {
            Process[] matches;
            try
            {
                matches = Process.GetProcessesByName(hostName);
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (Win32Exception)
            {
                return true;
            }

            try
            {
                if (matches.Length > 0)
                {
                    return true;
                }
            }
            finally
            {
                foreach (var match in matches)
                {
                    match.Dispose();
                }
            }
        }

        return false;
    }
}
