/*
 * Decides whether the server end of a named pipe runs as the same Windows user as this process by
 * comparing the user SID bytes from both processes' access tokens. This process's SID is read once
 * when the class initializes. For the pipe, the server process id comes from
 * GetNamedPipeServerProcessId, the process is opened with limited query access, and its token's
 * user SID is copied into a managed array. Any failure along the way gives false, and
 * ProcessTrustOverride, when set, replaces the SID comparison for pipe checks.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Licensing;

/// <summary>
/// Checks that the process on the other end of a named pipe runs under the same user as this process.
/// </summary>
internal static class ServerProcessVerifier
{
    /// <summary>
    /// When non-null, its result is used instead of IsProcessTrusted for pipe checks; the process
    /// id lookup still runs first.
    /// </summary>
    internal static Func<int, bool>? ProcessTrustOverride;

    /// <summary>
    /// Win32 values for PROCESS_QUERY_LIMITED_INFORMATION, TOKEN_QUERY and the TokenUser
    /// information class.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 4096u;
    private const uint TokenQuery = 8u;
    private const int TokenUserClass = 1;

    /// <summary>
    /// Read once at class initialization; null if the token cannot be opened, which makes every
    /// comparison return false.
    /// </summary>
    private static readonly byte[]? CurrentUserSid = GetCurrentUserSid();

    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", SetLastError = true)]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenInformation(nint tokenHandle, int informationClass, byte[]? information, int informationLength, out int returnLength);

    [DllImport("advapi32.dll", EntryPoint = "GetLengthSid", SetLastError = true)]
    private static extern int GetLengthSid(nint sid);

    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    private static extern void CopyMemory(byte[] destination, nint source, uint length);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    internal static bool IsNamedPipeServerTrusted(NamedPipeClientStream pipe)
    {
        uint? serverProcessId = GetServerProcessId(pipe);
        if (!serverProcessId.HasValue)
        {
            return false;
        }

        // Ids above int.MaxValue become negative after the cast, and IsProcessTrusted rejects
        // them.
        int processId = (int)serverProcessId.Value;
        return ProcessTrustOverride?.Invoke(processId) ?? IsProcessTrusted(processId);
    }

    internal static bool IsProcessTrusted(int processId)
    {
        // Exceptions from the native calls become false.
        try
        {
            if (processId <= 0)
            {
                return false;
            }

            byte[]? processSid = GetProcessUserSid(processId);
            return processSid != null && BytesEqual(processSid, CurrentUserSid);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool BytesEqual(byte[] left, byte[]? right)
    {
        // A null right side or a length mismatch compares unequal; otherwise the arrays are
        // compared byte by byte.
        if (right == null || left.Length != right.Length)
        {
            return false;
        }

        for (int index = 0; index < left.Length; index++)
        {
            if (left[index] != right[index])
            {
                return false;
            }
        }

        return true;
    }

    private static byte[]? GetCurrentUserSid()
    {
        // The pseudo-handle from GetCurrentProcess needs no closing; only the token handle is
        // closed.
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out nint token))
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

    private static uint? GetServerProcessId(NamedPipeClientStream pipe)
    {
        try
        {
            // DangerousGetHandle adds no reference to the handle, so the pipe must stay open for
            // the duration of the call.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint processId))
            {
                return null;
            }

            return processId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static byte[]? GetProcessUserSid(int processId)
    {
        // Both handles are closed in finally blocks in reverse order of opening, on success and
        // failure alike.
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out nint token))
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
            CloseHandle(process);
        }
    }

    private static byte[]? ReadTokenUserSid(nint token)
    {
        // This first call with a null buffer only learns the required size; its false return is
        // expected and ignored.
        GetTokenInformation(token, TokenUserClass, null, 0, out int length);
        if (length <= 0)
        {
            return null;
        }

        byte[] buffer = new byte[length];
        // Pinned because TOKEN_USER stores a pointer to the SID inside this same buffer.
        GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            if (!GetTokenInformation(token, TokenUserClass, buffer, length, out _))
            {
                return null;
            }

            // The first pointer-sized field of TOKEN_USER is the SID pointer, read as 4 or 8 bytes
            // depending on process bitness.
            nint sidPointer = IntPtr.Size == 4
                ? BitConverter.ToInt32(buffer, 0)
                : (nint)BitConverter.ToInt64(buffer, 0);
            if (sidPointer == IntPtr.Zero)
            {
                return null;
            }

            int sidLength = GetLengthSid(sidPointer);
            if (sidLength <= 0)
            {
                return null;
            }

            byte[] sid = new byte[sidLength];
            // The SID is copied into its own array before the buffer is unpinned, since the
            // pointer is valid only while the buffer is pinned.
            CopyMemory(sid, sidPointer, (uint)sidLength);
            return sid;
        }
        finally
        {
            handle.Free();
        }
    }
}
