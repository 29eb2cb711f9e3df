using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// The server side of bundle operations: the download link comes from the installation API, and
/// each change is reported back (or queued in <see cref="PendingOperationQueue"/> when the server
/// cannot be reached) and recorded in the installed-products state.
/// </summary>
public partial class PluginInstaller
{
    private readonly InstallationApiClient? _installClient;
    private readonly PendingOperationQueue? _pendingQueue;
    private readonly InstalledProductsStateService? _state;

    public PluginInstaller(
        InstallationApiClient installClient,
        PendingOperationQueue? pendingQueue,
        InstalledProductsStateService? state,
        ILogger logger,
        string? pluginsRoot = null,
        HttpClient? http = null,
        string? pendingDeletionsPath = null)
        : this(logger, pluginsRoot, http, pendingDeletionsPath)
    {
        _installClient = installClient ?? throw new ArgumentNullException(nameof(installClient));
        _pendingQueue = pendingQueue;
        _state = state;
    }

    public async Task<LocalInstallResult> InstallAsync(Guid productId, Guid releaseId, Guid machineId, string productSlug,
        IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        var download = await DownloadInfoAsync(releaseId, machineId, ct).ConfigureAwait(false);
        if (!download.IsSuccess || download.Data is null)
        {
            return LocalInstallResult.Failure(download.ErrorCode ?? LocalInstallErrorCodes.DownloadFailed, download.ErrorMessage);
        }

        var result = await InstallBundleAsync(productSlug, download.Data, progress, ct).ConfigureAwait(false);
        if (!result.IsSuccess) return result;

        await RecordAsync(productId, productSlug, result.Data!, ct).ConfigureAwait(false);
        var version = download.Data.Version;
        await SendOrQueueAsync(() => _installClient!.InstallProductAsync(
                new InstallProductRequest { ReleaseId = releaseId, MachineId = machineId, Version = version }, ct),
            new PendingOperation
            {
                Type = PendingOperationType.Install, CreatedAtUtc = DateTime.UtcNow,
                ReleaseId = releaseId, MachineId = machineId, Version = version,
            }).ConfigureAwait(false);
        await ConfirmDownloadAsync(download.Data.DownloadId, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>Swaps in <paramref name="newReleaseId"/>; a bundle already at that version is left as it is.</summary>
    public async Task<LocalInstallResult> UpdateAsync(Guid productId, Guid installationId, Guid newReleaseId, Guid machineId,
        string productSlug, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        var download = await DownloadInfoAsync(newReleaseId, machineId, ct).ConfigureAwait(false);
        if (!download.IsSuccess || download.Data is null)
        {
            return LocalInstallResult.Failure(download.ErrorCode ?? LocalInstallErrorCodes.DownloadFailed, download.ErrorMessage);
        }

        var current = ResolveInstallationBundle(productSlug, productId, download.Data.UpgradeCode, false).Path;
        if (current is not null && string.Equals(ReadNameVersion(current).Version, download.Data.Version, StringComparison.OrdinalIgnoreCase))
        {
            return LocalInstallResult.Success(new LocalInstallData { Version = download.Data.Version, InstallPath = current, AlreadyCurrent = true });
        }

        var result = await InstallBundleAsync(productSlug, download.Data, progress, ct).ConfigureAwait(false);
        if (!result.IsSuccess) return result;

        await RecordAsync(productId, productSlug, result.Data!, ct).ConfigureAwait(false);
        var version = download.Data.Version;
        await SendOrQueueAsync(() => _installClient!.UpdateInstallationAsync(
                new UpdateInstallationRequest { InstallationId = installationId, NewReleaseId = newReleaseId, NewVersion = version }, ct),
            new PendingOperation
            {
                Type = PendingOperationType.Update, CreatedAtUtc = DateTime.UtcNow,
                InstallationId = installationId, NewReleaseId = newReleaseId, NewVersion = version,
            }).ConfigureAwait(false);
        await ConfirmDownloadAsync(download.Data.DownloadId, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>Removes the bundle and reports the uninstall of <paramref name="installationId"/>.</summary>
    public async Task<LocalInstallResult> UninstallAsync(Guid installationId, Guid productId, string productSlug, Guid? upgradeCode,
        CancellationToken ct = default)
    {
        var result = await UninstallLocalOnlyAsync(productId, productSlug, upgradeCode, ct).ConfigureAwait(false);
        if (!result.IsSuccess || _installClient is null) return result;

        await SendOrQueueAsync(() => _installClient.UninstallProductAsync(installationId, ct),
            new PendingOperation { Type = PendingOperationType.Uninstall, CreatedAtUtc = DateTime.UtcNow, InstallationId = installationId })
            .ConfigureAwait(false);
        return result;
    }

    private Task<InstallationResult<DownloadInfoDto>> DownloadInfoAsync(Guid releaseId, Guid machineId, CancellationToken ct) =>
        _installClient is null
            ? Task.FromResult(InstallationResult<DownloadInfoDto>.Failure(LocalInstallErrorCodes.DownloadFailed, "No installation client"))
            : _installClient.GetDownloadUrlAsync(releaseId, machineId, ct);

    private Task ConfirmDownloadAsync(Guid downloadId, CancellationToken ct) =>
        downloadId == Guid.Empty
            ? Task.CompletedTask
            : SendOrQueueAsync(() => _installClient!.ConfirmDownloadAsync(downloadId, ct),
                new PendingOperation { Type = PendingOperationType.ConfirmDownload, CreatedAtUtc = DateTime.UtcNow, DownloadId = downloadId });

    /// <summary>A lost connection or a retryable refusal queues the report; a final refusal is only logged.</summary>
    private async Task SendOrQueueAsync(Func<Task<InstallationResult>> send, PendingOperation deferred)
    {
        InstallationResult result;
        try
        {
            result = await send().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.Warning($"Report {deferred.Type} not sent ({ex.Message}); queued");
            _pendingQueue?.Enqueue(deferred);
            return;
        }

        if (result.IsSuccess) return;
        if (result.IsRetryableFailure)
        {
            _pendingQueue?.Enqueue(deferred);
            return;
        }

        _logger.Warning($"Report {deferred.Type} refused by the server: {result.StatusCode} {result.ErrorCode}");
    }

    private async Task RecordAsync(Guid productId, string productSlug, LocalInstallData data, CancellationToken ct)
    {
        if (_state is null) return;
        await _state.UpsertAsync(new InstalledProductRecord
        {
            ProductId = productId,
            Slug = productSlug,
            Version = data.Version ?? string.Empty,
            InstalledAt = DateTime.UtcNow,
            InstallPath = data.InstallPath,
        }, ct).ConfigureAwait(false);
    }
}
