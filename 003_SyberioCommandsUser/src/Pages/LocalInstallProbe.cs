/*
 * Checks for file evidence that a product is actually installed on this machine, apart from
 * manifest or VPL records. It tries MSI detection first, then the plugin installer's local-install
 * check, and returns true on the first hit. A null service skips its check, so with both services
 * null the result is false. Detection errors never escape: MSI exceptions are ignored and
 * installer exceptions are recorded through FailureFunnel.
 */
using System;
using System.Threading;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// “会话已下线”提示的真相校验：manifest/VPL 在长时间挂机场景会过期，
    /// 仅凭文件记录推断会把“记录过期但文件还在”误判成下线。
    /// 这里用独立的文件证据二次校验——实际装在磁盘上，也视为仍可离线运行。
    /// </summary>
    public static class LocalInstallProbe
    {
        /// <summary>
        /// 产品是否实际装在本机磁盘上（独立于 manifest/VPL 记录的文件证据）。
        /// <para>
        /// 依次尝试：1. MSI 探测；2. ZIP 本地安装探测。任一通过即返回 true。
        /// </para>
        /// </summary>
        public static bool IsOnDisk(
            PluginInstaller? installer,
            MsiInstallationService? msiService,
            LocalInstallEvidence evidence)
        {
            if (evidence == null) throw new ArgumentNullException(nameof(evidence));

            // The MSI check runs only when the evidence is flagged as MSI and a service was
            // supplied; otherwise control goes straight to the installer check.
            if (evidence.IsMsi && msiService != null)
            {
                try
                {
                    // Blocks on the async detection without cancellation, and any non-null result
                    // counts as installed.
                    var existingMsi = msiService
                        .DetectAsync(evidence.ProductSlug, evidence.UpgradeCode, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                    if (existingMsi != null)
                        return true;
                }
                catch { }
            }

            // --- ZIP 探测（非 MSI 插件） ---
            if (installer != null)
            {
                try
                {
                    if (installer.IsInstalledLocally(evidence.ProductSlug, evidence.ProductId, evidence.UpgradeCode))
                        return true;
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                }
            }

            return false;
        }
    }
}
