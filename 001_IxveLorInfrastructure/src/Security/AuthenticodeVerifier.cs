using System.Runtime.InteropServices;

namespace IxveLor.Infrastructure.Security;

/// <summary>
/// Authenticode check of a signed file through WinVerifyTrust (Windows only). On other systems the
/// check does not run and says so.
/// </summary>
public static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint TrustEProviderUnknown = 0x800B0001;
    private const uint CertEUntrustedRoot = 0x800B0109;

    /// <summary>Verifies the Authenticode signature of a platform binary (the panel, the plug-in).</summary>
    public static AuthenticodeVerificationResult? VerifyPlatformBinary(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!OperatingSystem.IsWindows())
            return AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.CheckDidNotRun, "Authenticode is checked on Windows only.");
        if (!File.Exists(path))
            return AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.CheckDidNotRun, "File not found: " + path);

        uint status = WinVerifyTrustFile(path);
        return status switch
        {
            0 => AuthenticodeVerificationResult.Valid,
            TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown
                => AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.NotSigned, $"No Authenticode signature (0x{status:X8})."),
            CertEUntrustedRoot
                => AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.SelfSignedRoot, "The signature chains to a root this machine does not trust."),
            _ => AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.Untrusted, $"The signature is not trusted (0x{status:X8})."),
        };
    }

    private static uint WinVerifyTrustFile(string path)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = filePtr,
                dwStateAction = WtdStateActionVerify,
            };
            var action = GenericVerifyV2;
            uint status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The verify call keeps state that must be released with a close call.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return status;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
