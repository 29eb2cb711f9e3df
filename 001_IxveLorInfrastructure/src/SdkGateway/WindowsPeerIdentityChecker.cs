using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using IxveLor.Infrastructure.Logging;

#nullable enable

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Windows production implementation of <see cref="IPeerIdentityChecker"/>.
///
/// Resolves a client process's TOKEN user SID (via OpenProcess +
/// OpenProcessToken/GetTokenInformation) and compares it, ordinally, to this process's
/// own user SID. A trusted client is a process running as the SAME Windows user. No
/// executable path is trusted: the kernel's token names the caller.
///
/// A process running as another user, or one whose identity cannot be resolved at
/// all, stays denied.
/// </summary>
public sealed class WindowsPeerIdentityChecker : IPeerIdentityChecker
{
    /// <summary>
    /// Limited-information access is the narrowest right that still allows opening the process
    /// token.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x0008;
    /// <summary>
    /// TOKEN_INFORMATION_CLASS value selecting the token's user SID.
    /// </summary>
    private const int TokenUser = 1;

    /// <summary>
    /// The current process's own user SID, or null when it cannot be resolved (which
    /// makes every peer check fail CLOSED rather than open).
    /// </summary>
    private static readonly string? SelfUserSid = ResolveSelfUserSid();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int GetLengthSid(IntPtr sid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public bool IsTrustedClient(int processId)
    {
        try
        {
            // Zero and negative ids are denied before any native call.
            if (processId <= 0)
            {
                return false;
            }

            var sid = TryResolveSid(processId);
            // Both SIDs must resolve; if either is null the client is denied, never matched by two
            // nulls.
            return sid != null && SelfUserSid != null && string.Equals(sid, SelfUserSid, StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            // Any failure while resolving identity is logged by exception type only and denies the
            // client.
            IpcDiagLog.Write($"WindowsPeerIdentityChecker: pid={processId} -> identity unresolved: {ex.GetType().Name}");
            return false;
        }
    }

    private static string? ResolveSelfUserSid()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch (Exception)
        {
            // A null here makes every later peer check deny.
            return null;
        }
    }

    private static string? TryResolveSid(int processId)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // Token handle is closed in its own finally, so it is released even if reading the SID
            // throws.
            if (!OpenProcessToken(process, TOKEN_QUERY, out var token))
            {
                return null;
            }

            try
            {
                return ReadTokenUserSid(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            // Runs after the token handle is closed, on every path including an early null return.
            CloseHandle(process);
        }
    }

    private static string? ReadTokenUserSid(IntPtr token)
    {
        // First call only sizes the buffer; its failure is expected and ignored, and a zero length
        // means the token could not be queried.
        GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out var length);
        if (length <= 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!GetTokenInformation(token, TokenUser, buffer, length, out _))
            {
                return null;
            }

            // TOKEN_USER begins with a pointer to the SID that lives inside this same buffer, so
            // it must be read before the buffer is freed.
            var sidPointer = Marshal.ReadIntPtr(buffer, 0);
            if (sidPointer == IntPtr.Zero)
            {
                return null;
            }

            var sidLength = GetLengthSid(sidPointer);
            if (sidLength <= 0)
            {
                return null;
            }

            // The SID is copied into managed memory because its pointer becomes invalid once the
            // buffer is freed.
            var sidBytes = new byte[sidLength];
            Marshal.Copy(sidPointer, sidBytes, 0, sidLength);
            return new SecurityIdentifier(sidBytes, 0).Value;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
