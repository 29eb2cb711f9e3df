namespace Syberio.Commands.User.Services;

/// <summary>
/// Replaceable hooks for the product update flow.
///
/// Every hook has a default that touches no UI: refusals and notices do
/// nothing, the AutoCAD check passes, and the install runners report failure.
/// </summary>
public sealed class ProductUpdateSeams
{
    /// <summary>
    /// Refusal offering the user a choice. Defaults to false.
    /// </summary>
    public Func<string, string, string, Guid, string, Func<Task>, Task<bool>> ShowRefusalWithChoices { get; set; }
        = (_, _, _, _, _, _) => Task.FromResult(false);

    /// <summary>
    /// Plain refusal notice.
    /// </summary>
    public Action<string, string> ShowRefusal { get; set; } = (_, _) => { };

    /// <summary>
    /// Information notice.
    /// </summary>
    public Action<string, string> ShowInformation { get; set; } = (_, _) => { };

    /// <summary>
    /// Cancellation notice.
    /// </summary>
    public Action ShowCancelled { get; set; } = () => { };

    /// <summary>
    /// Returns true when AutoCAD is closed and the install can proceed.
    /// </summary>
    public Func<string, Task<bool>> EnsureAutoCadClosed { get; set; }
        = _ => Task.FromResult(true);

    /// <summary>
    /// Runs the bundle update and returns its install result.
    /// </summary>
    public Func<ProductUpdateTarget,
                string,
                Task<IxveLor.Infrastructure.Installation.LocalInstallResult>> RunBundleWithWindow { get; set; }
        = (_, _) => Task.FromResult(IxveLor.Infrastructure.Installation.LocalInstallResult.Failure(
            "RUN_FAILED",
            IxveLor.Infrastructure.Localization.LocalizationService.Instance["unknown_error"]));

    /// <summary>
    /// Runs the Windows Installer update and returns its operation result.
    /// </summary>
    public Func<IxveLor.Infrastructure.Installation.Msi.MsiUpdateRequest,
                string,
                Task<IxveLor.Infrastructure.Installation.Msi.MsiOperationResult>> RunMsiWithWindow { get; set; }
        = (_, _) => Task.FromResult(IxveLor.Infrastructure.Installation.Msi.MsiOperationResult.Failure(
            "RUN_FAILED",
            IxveLor.Infrastructure.Localization.LocalizationService.Instance["unknown_error"],
            exitCode: null));
}
