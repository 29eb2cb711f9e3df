/*
 * Gathers every outside dependency of the Library actions into settable delegates: owner window,
 * dialogs, list reload, process lookup, clock and delay, installer and MSI calls, directory
 * operations, and licence and registration API calls. The actions then run against whatever
 * implementations are assigned. Every property starts as null! and holds nothing until it is set,
 * so all hooks an action uses must be assigned before it runs.
 */
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Wpf.Views;
using Syberio.Commands.User.Services;

namespace Syberio.Commands.User.Library;

/// <summary>
/// The prompts, native dialogs and system calls <see cref="LibraryActions"/> goes through.
/// <see cref="LibraryActions.ForWindow"/> fills every hook with the window-backed default.
/// </summary>
public sealed class LibraryActionSeams
{
    /// <summary>
    /// The owner window is supplied through a function, so it is evaluated at each call and not
    /// fixed when the hooks are filled.
    /// </summary>
    public Func<Window> Owner { get; set; } = null!;
    public LibraryDialog ShowDialog { get; set; } = null!;
    public Func<Task> ReloadListAsync { get; set; } = null!;
    public Func<string, string, string, Guid, string?, Func<Task>?, Task<bool>> ShowRefusalWithChoices { get; set; } = null!;
    public Action<string> ShowOperationCancelled { get; set; } = null!;
    public Action<MsiOperationType> ShowRestart { get; set; } = null!;
    public Func<ProductUpdateRunner> CreateUpdateRunner { get; set; } = null!;
    public Func<Task> CheckAppUpdateAsync { get; set; } = null!;
    public Func<string, string, MessageBoxImage, bool, Task<bool>> ShowBatchSummaryAsync { get; set; } = null!;
    /// <summary>
    /// Process hooks return the current process id and lists of AutoCAD processes, so process
    /// lookups go through replaceable functions instead of the system directly.
    /// </summary>
    public Func<int> CurrentProcessId { get; set; } = null!;
    public Func<string, IReadOnlyList<IAutoCadProcess>> FindProcesses { get; set; } = null!;
    public Func<IReadOnlyList<IAutoCadProcess>> FindAutoCadHostProcesses { get; set; } = null!;
    /// <summary>
    /// The clock and the delay are replaceable, so time-dependent steps and waits follow the
    /// assigned implementations.
    /// </summary>
    public Func<DateTime> Now { get; set; } = null!;
    public Func<int, Task> Delay { get; set; } = null!;
    /// <summary>
    /// The install, uninstall and repair hooks take the installer or MSI service and a Window?
    /// owner, which may be null.
    /// </summary>
    public Func<PluginInstaller, Window?, string, Guid, Guid, Guid, string, Task<LocalInstallResult>> InstallWithWindow { get; set; } = null!;
    public Func<MsiInstallationService, Window?, string, MsiUninstallRequest, Task<MsiOperationResult>> MsiUninstallWithWindow { get; set; } = null!;
    public Func<PluginInstaller, Window?, string, Guid, Guid, string, Guid?, Task<LocalInstallResult>> BundleUninstallWithWindow { get; set; } = null!;
    public Func<MsiInstallationService, Window?, string, MsiRepairRequest, Task<MsiOperationResult>> MsiRepairWithWindow { get; set; } = null!;
    public Func<MsiInstallationService, string, Task<MsiIntegrityResult?>> VerifyIntegrityAsync { get; set; } = null!;
    public Func<Func<Task<InstallationResult>>, PendingOperation, PendingOperationQueue?, Task<bool>> NotifyServerAsync { get; set; } = null!;
    public Func<PluginInstaller, string, string> PluginPath { get; set; } = null!;
    /// <summary>
    /// The directory existence check and deletion by path are separate hooks, so removing a plugin
    /// folder can be replaced as a whole.
    /// </summary>
    public Func<string, bool> DirectoryExists { get; set; } = null!;
    public Action<string> DeleteDirectory { get; set; } = null!;
    /// <summary>
    /// RegisterThroughRegistrarAsync yields a MachineRegistrationResult that EnsureRegistered turns
    /// into a bool, so the second consumes the first's result.
    /// </summary>
    public Func<InstallationApiClient, Task<MachineRegistrationResult>> RegisterThroughRegistrarAsync { get; set; } = null!;
    public Func<MachineRegistrationResult, bool> EnsureRegistered { get; set; } = null!;
    public Func<LicenseApiClient, Guid, string, Guid?, Task<LicenseApiResult<LicenseMessageDto>>> CreateAssignmentRequestAsync { get; set; } = null!;
    public Action<Guid, Guid> RememberTransferredSeat { get; set; } = null!;
    /// <summary>
    /// Reports its outcome as a tuple of success flag, reason and error code for the Guid and
    /// string passed in.
    /// </summary>
    public Func<Guid, string, Task<(bool Success, string Reason, string ErrorCode)>> InstallByIdSilentlyAsync { get; set; } = null!;
}
