namespace IxveLor.Infrastructure.Installation.Msi;

/// <summary>Outcome of one Windows Installer operation.</summary>
public sealed class MsiOperationResult
{
    public bool IsSuccess { get; private init; }
    public string? ErrorCode { get; private init; }
    public string? ErrorMessage { get; private init; }

    /// <summary>msiexec's exit code; null when msiexec never ran.</summary>
    public int? MsiExitCode { get; private init; }

    /// <summary>Exit code 3010: done, Windows must restart to finish.</summary>
    public bool RequiresRestart { get; private init; }

    public Guid? ProductCode { get; private init; }

    public static MsiOperationResult Success(int exitCode, Guid? productCode = null) => new()
    {
        IsSuccess = true,
        MsiExitCode = exitCode,
        RequiresRestart = exitCode == MsiExitCodes.RestartRequired,
        ProductCode = productCode,
    };

    public static MsiOperationResult Failure(string? code, string? message, int? exitCode = null) =>
        new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message, MsiExitCode = exitCode };
}

/// <summary>Result of checking an installed product's files against its file list.</summary>
public sealed class MsiIntegrityResult
{
    public bool IsOk => CorruptedFiles.Count == 0;
    public int TotalFiles { get; init; }

    /// <summary>Files missing or whose SHA-256 differs from the list.</summary>
    public IReadOnlyList<string> CorruptedFiles { get; init; } = Array.Empty<string>();
}

/// <summary>msiexec exit codes the service acts on.</summary>
public static class MsiExitCodes
{
    public const int Success = 0;
    public const int UserCancelled = 1602;
    public const int UnknownProduct = 1605;
    public const int AnotherInstallRunning = 1618;
    public const int RestartRequired = 3010;
    public const int RebootInitiated = 1641;
}
