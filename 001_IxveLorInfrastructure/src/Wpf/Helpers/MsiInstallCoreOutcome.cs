/*
 * An immutable value holding three outcome flags and an optional error code and message, all set
 * through init accessors.
 */
namespace IxveLor.Infrastructure.Wpf.Helpers;

public readonly struct MsiInstallCoreOutcome
{
    public bool IsSuccess { get; init; }

    public bool WasUserCancellation { get; init; }

    public bool FailedBeforeInstall { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }
}
