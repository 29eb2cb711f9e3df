using Syberio.Commands.User.Pages;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Logging;

namespace Syberio.Commands.User.Library;

/// <summary>
/// Test-only hook points for <see cref="LibraryModel"/>. A test assigns narrow fakes
/// (delegates or a logger) to drive the model deterministically: machine registration,
/// the disk sync, the offline / licences fetch outcomes, the offline picture, the
/// compatibility and disk-detail helpers, the logger, and the unavailable-card reason.
/// </summary>
public sealed class LibraryModelSeams
{
    /// <summary>Machine registration; throws unless a test stubs it.</summary>
    public Func<CancellationToken, Task<MachineRegistrationResult>> RegisterAsync { get; set; } =
        _ => throw new InvalidOperationException(Resources.UserStrings.LibraryModelTestsRegisterNotStubbedException);

    /// <summary>Local-data sync with disk; a no-op by default.</summary>
    public Func<MachineRegistrationResult, Task> SyncWithDiskAsync { get; set; } = _ => Task.CompletedTask;

    /// <summary>The machine-rows log line; a no-op by default.</summary>
    public Func<Guid, Task> LogMachineRowsAsync { get; set; } = _ => Task.CompletedTask;

    /// <summary>The offline lists fetch; throws unless a test stubs it.</summary>
    public Func<MachineRegistrationResult, CancellationToken, Task<LibraryOfflineResult>> LoadListsAsync { get; set; } =
        (_, _) => throw new InvalidOperationException(
            Resources.UserStrings.LibraryModelTestsLoadListsNotStubbedException);

    /// <summary>The licences fetch; throws unless a test stubs it.</summary>
    public Func<CancellationToken, Task<LibraryLicensesResult>> LoadLicensesAsync { get; set; } =
        _ => throw new InvalidOperationException(
            Resources.UserStrings.LibraryModelTestsLoadLicensesNotStubbedException);

    /// <summary>The per-product offline status line; empty by default.</summary>
    public Func<Guid, string> OfflineLineFor { get; set; } = _ => string.Empty;

    /// <summary>The offline picture; empty by default.</summary>
    public Func<DevicesPicture.OfflinePicture> ReadOffline { get; set; } =
        () => new DevicesPicture.OfflinePicture(Array.Empty<DevicesPicture.OfflineRow>(), MachineNotIdentifiedYet: false);

    /// <summary>The compatibility warning line; none by default.</summary>
    public Func<InstalledProductViewModel, string?> CompatibilityWarningFor { get; set; } = _ => null;

    /// <summary>The disk details read; none by default.</summary>
    public Func<InstalledProductViewModel, InstalledOnDisk?> DiskDetailsFor { get; set; } = _ => null;

    /// <summary>The unavailable-card code reason; none by default.</summary>
    public Func<Guid, string?> UnavailableCardCodeFor { get; set; } = _ => null;

    /// <summary>The logger, created from the default factory.</summary>
    public ILogger Logger { get; set; } = LoggerFactory.Default.CreateLogger(Resources.UserStrings.LibraryModelLibraryPageLogContext);
}
