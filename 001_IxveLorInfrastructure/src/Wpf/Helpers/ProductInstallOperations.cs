/*
 * Runs one MSI install of a product release in three steps: get a download address from the
 * server, run the MSI installer under the given owner window, and, on success, report the install
 * and the download to the server. A failure to get the address is logged as a refused attempt and
 * returned before any installer runs. A failed install is returned with its error code. Callers
 * read the outcome's flags to tell download-stage failures, user cancellations and other install
 * errors apart.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Attempts;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Wpf.Views;

namespace IxveLor.Infrastructure.Wpf.Helpers;
/// <summary>
///     Ürünün MSI kurulum işi: indirme adresini al, kurulumu yürüt, sunucuya bildir.
/// </summary>
public static class ProductInstallOperations
{
    /// <summary>
    ///     İndir → kur → bildir. Kurulum başarılıysa kurulum ve indirme teyidi sunucuya gönderilir;
    ///     gönderilemezse bekleyen işlemler kuyruğuna yazılır.
    /// </summary>
    public static async Task<MsiInstallCoreOutcome> InstallMsiCoreAsync(
        MsiInstallationService msiService,
        InstallationApiClient installClient,
        PendingOperationQueue pendingQueue,
        Window owner,
        Guid productId, string productSlug, string productName,
        Guid releaseId, Guid machineId,
        Guid? upgradeCodeHint, Guid? productCodeHint,
        string? latestVersionFallback = null)
    {
        // Both services are checked before the first network call, so a null service fails at
        // once.
        ArgumentNullException.ThrowIfNull(msiService);
        ArgumentNullException.ThrowIfNull(installClient);

        // The response for this release and machine supplies every file detail used below, plus
        // the DownloadId that is confirmed after a successful install.
        var download = await installClient.GetDownloadUrlAsync(releaseId, machineId);
        // A success flag without Data is treated as a failure too, so the code below can read
        // download.Data without further checks.
        if (!download.IsSuccess || download.Data == null)
        {
            // Kurulumdan önce: sorun MSI ile değil, akışın başındaki indirme adresinde.
            InstallAttempts.Begin(
                    "CrashReporter.BugReporter", productSlug, releaseId, "InstallPath.primary")
                .Refused(download.ErrorCode);
            // FailedBeforeInstall marks a failure at the download-address stage;
            // WasUserCancellation keeps its default because no installer ran.
            return new MsiInstallCoreOutcome
            {
                IsSuccess = false,
                FailedBeforeInstall = true,
                ErrorCode = download.ErrorCode,
                ErrorMessage = download.ErrorMessage
            };
        }

        // MSI adı/boyutu/checksum'ı indirme adresiyle gelir.
        var install = new MsiInstallRequest
        {
            ProductId = productId,
            ProductSlug = productSlug,
            ProductName = productName,
            // Sürüm önce indirme adresinden, yoksa arayanın verdiği yedek değerden alınır.
            Version = download.Data.Version ?? latestVersionFallback ?? string.Empty,
            DownloadUrl = download.Data.DownloadUrl,
            FileName = download.Data.FileName,
            FileSize = download.Data.FileSize,
            Checksum = download.Data.Checksum,
            ReleaseId = releaseId,
            MachineId = machineId,
            UpgradeCode = upgradeCodeHint ?? download.Data.UpgradeCode,
            ProductCode = productCodeHint ?? download.Data.ProductCode
        };

        // The request built above prefers the caller's code hints; for example, a null
        // upgradeCodeHint falls back to the server's UpgradeCode.
        var msiResult = await InstallerOperations.InstallAsync(msiService, owner, productName, install);

        if (msiResult.IsSuccess)
        {
            // Başarılı kurulum: sunucuya kurulum ve indirme teyidi bildirilir; sunucuya
            // ulaşılamazsa SendOrDeferAsync bildirimi kuyruğa yazar.
            await ServerNotification.SendOrDeferAsync(
                async () => await installClient.InstallProductAsync(new()
                {
                    ReleaseId = releaseId,
                    MachineId = machineId,
                    Version = install.Version
                }),
                new() { Type = PendingOperationType.Install, CreatedAtUtc = DateTime.UtcNow,
                    ReleaseId = releaseId, MachineId = machineId, Version = install.Version },
                pendingQueue);

            // The download is confirmed only after the install report has been awaited, and it
            // uses the DownloadId from the same response.
            await ServerNotification.SendOrDeferAsync(
                () => installClient.ConfirmDownloadAsync(download.Data.DownloadId),
                new() { Type = PendingOperationType.ConfirmDownload, CreatedAtUtc = DateTime.UtcNow,
                    DownloadId = download.Data.DownloadId },
                pendingQueue);

            // Success depends only on the MSI result; the results of both notification calls are
            // not inspected here.
            return new MsiInstallCoreOutcome { IsSuccess = true };
        }

        // FailedBeforeInstall stays false, so callers can tell an installer failure from a
        // download-address failure.
        return new MsiInstallCoreOutcome
        {
            IsSuccess = false,
            WasUserCancellation = InstallFailure.IsUserCancellation(msiResult.ErrorCode),
            ErrorCode = msiResult.ErrorCode,
            ErrorMessage = msiResult.ErrorMessage
        };
    }
}
