/*
 * Downloads the MSI package of the installed panel version so a repair has a source, through the
 * same path an update uses. The public overload resolves the update API client from the global
 * container and builds a handler that adds the session key; the internal overload runs the checks
 * in order: downgrade override off, installed version readable, channel's latest version equal to
 * it, checker download and preparation, then the package code compared with the installed one.
 * Each failed step returns a refused result with a reason; success returns the prepared installer
 * path.
 */
using System.Net.Http.Headers;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.DependencyInjection;
using IxveLor.Infrastructure.Network;
using IxveLor.Infrastructure.SharedSettings;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Validation;

namespace IxveLor.Infrastructure.Installation.Integrity;

public sealed partial class InstallationRepair
{
    /// <summary>Продукт панели в проверке обновлений.</summary>
    private const string PanelProductKey = "user-panel";

    /// <summary>
    /// Своего пакета у установки нет: скачивает пакет установленной версии по цепочке обновления
    /// (проверка на канале из настроек, докачка, сверка SHA-256 и подписи) и сверяет его с
    /// установкой по версии и коду пакета. Релиз другой версии на канале не берётся.
    /// </summary>
    public static async Task<RepairPackageDownload> FetchPackageAsync(IMsiInstallerQuery msi, Guid productCode, UpdatePackageOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Without a registered update client there is nothing to download through, so the repair
        // is refused rather than thrown.
        var api = ServiceContainer.Global.TryResolve<AppUpdateApiClient>();
        if (api is null)
            return RepairPackageDownload.Refused("no update API client");
        // The handler lives until the awaited fetch ends and is then disposed; every checker built
        // by the factory downloads through it.
        using var handler = new ServerKeyHandler(options.ApiKey, SharedSettingsManager.GetSettings().ApiBaseUrl);
        // The factory receives the installed version, so each checker treats that version as
        // current.
        return await FetchPackageAsync(msi, productCode, options, api,
            version => new AppUpdateChecker(PanelProductKey, version, api,
                () => ServiceContainer.Global.TryResolve<ManifestSigningPublicKeyCache>(), downloadHandler: handler),
            CancellationToken.None).ConfigureAwait(false);
    }

    internal static async Task<RepairPackageDownload> FetchPackageAsync(IMsiInstallerQuery msi, Guid productCode,
        UpdatePackageOptions options, AppUpdateApiClient api, Func<string, AppUpdateChecker> checkerFor, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(msi);
        ArgumentNullException.ThrowIfNull(options);
        // Для цепочки обновления пакет той же версии — «не новее»; починка берёт его, только если отказ снят.
        if (options.RejectDowngradeOverride)
            return RepairPackageDownload.Refused("a package not newer than the installation is rejected");

        // The version comes from Windows Installer for this product code; ParseVersion rejects a
        // missing or unreadable value, which also makes the later null-forgiving uses sound.
        var installed = msi.ProductProperty(productCode, "VersionString");
        if (RepairSource.ParseVersion(installed) is null)
            return RepairPackageDownload.Refused("the installed version is unknown");

        // The channel is read once and used for both the update check and the preparation, so both
        // ask about the same channel.
        var channel = AppUpdateChecker.CurrentChannel();
        var answer = await api.CheckUpdateAsync(PanelProductKey, installed!, channel, ct).ConfigureAwait(false);
        if (!answer.IsSuccess || answer.Data is not { } release)
            return RepairPackageDownload.Refused($"update check failed ({answer.StatusCode} {answer.ErrorCode})");
        // Example: the channel serves 2.4.0 while 2.3.1 is installed, so the call is refused; no
        // other release is taken instead.
        if (!RepairSource.SameVersion(release.LatestVersion, installed))
            return RepairPackageDownload.Refused($"the channel serves {release.LatestVersion}, the installation is {installed}");

        // The checker is disposed when the method returns, on every path after this point.
        using var checker = checkerFor(installed!);
        var prepared = await checker.PrepareInstallerAsync(release, channel, null, ct).ConfigureAwait(false);
        if (prepared.InstallerPath is not { } path)
            return RepairPackageDownload.Refused($"{prepared.FailedStage}: {prepared.Error}");

        // Package codes differ between builds even of one version, so this proves the download is
        // the installed package itself.
        if (!RepairSource.SamePackageCode(msi.PackageCodeOf(path), msi.ProductProperty(productCode, "PackageCode")))
        {
            // The mismatched download is discarded before refusing, so no unusable package is left
            // for a later step.
            checker.DiscardInstaller(path);
            return RepairPackageDownload.Refused("the downloaded package is not the one installed (package code differs)");
        }

        return new RepairPackageDownload(path, null);
    }

    /// <summary>Ключ сессии уходит только своему серверу, не хранилищу пакета; редиректы проверяет сама скачка.</summary>
    private sealed class ServerKeyHandler : DelegatingHandler
    {
        private readonly string? _apiKey;
        private readonly string? _serverHost;

        /// <summary>
        /// The inner handler follows no redirects, so a redirect comes back as a response instead
        /// of being chased with the Authorization header attached.
        /// </summary>
        public ServerKeyHandler(string? apiKey, string? apiBaseUrl) : base(NoRedirects())
        {
            _apiKey = apiKey;
            // An unparsable or relative base URL leaves the host null, so no request with a URI
            // gets the key.
            _serverHost = Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) ? uri.Host : null;
        }

        private static HttpClientHandler NoRedirects()
        {
            var handler = ClientProxy.CreateHandler();
            handler.AllowAutoRedirect = false;
            return handler;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the host is compared, ignoring case; scheme and port are not, and an empty key
            // adds no header.
            if (!string.IsNullOrEmpty(_apiKey) && string.Equals(request.RequestUri?.Host, _serverHost, StringComparison.OrdinalIgnoreCase))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            return base.SendAsync(request, ct);
        }
    }
}
