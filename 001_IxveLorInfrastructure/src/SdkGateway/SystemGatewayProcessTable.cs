using System;
using System.ComponentModel;
using System.Diagnostics;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Reads processes with the ordinary system call, so that the stale gateway check can work out whether a recorded
/// owner is still alive without calling into the private SDK at all.
/// </summary>
public sealed class SystemGatewayProcessTable : IGatewayProcessTable
{
    public ProcessIdentity Current()
    {
        using Process process = Process.GetCurrentProcess();
        // The start time is converted to UTC here and in every other identity, so it compares
        // directly with the UTC value stored in the record.
        return ToIdentity(process);
    }

    /// <summary>
    /// Returns null both when the process has gone and when it can no longer be inspected, and those are deliberately
    /// treated the same. Whichever it was, we cannot confirm the recorded identity still belongs to a live process,
    /// and an unconfirmed owner is never killed.
    /// </summary>
    public ProcessIdentity? Find(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return ToIdentity(process);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Catching these also covers a pid of zero or less and a process that exits between
            // lookup and reading its start time.
            return null;
        }
    }

    /// <summary>
    /// Refuses to kill anything unless the identity is re-read immediately before the kill and still matches the
    /// expected one. The start time is what makes this safe: a pid can be reused even moments later.
    /// </summary>
    public bool Kill(ProcessIdentity expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        try
        {
            using Process process = Process.GetProcessById(expected.Id);
            // Compares the whole identity by record equality, so a change in session or name
            // blocks the kill as much as a changed start time does.
            if (ToIdentity(process) != expected)
            {
                IpcDiagLog.Write("Could not kill process " + expected.Id + ": it is no longer the recorded owner (pid reuse).");
                return false;
            }

            process.Kill();

            // Bounded wait: a process we have decided to take back is one that is stuck, so waiting on it forever
            // would be waiting on exactly the thing we are trying to escape.
            return process.WaitForExit(3000);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            IpcDiagLog.Write(exception, "Could not kill process " + expected.Id);
            return false;
        }
    }

    private static ProcessIdentity ToIdentity(Process process) =>
        new(process.Id, process.StartTime.ToUniversalTime(), process.SessionId, process.ProcessName);
}
