namespace IxveLor.Infrastructure.Installation.Integrity;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using IxveLor.Infrastructure.Updates;
using static abp.boy;

/// <summary>
/// Kurulum tamiri için Panel'in kapanmasını bekleyen, sonra <c>msiexec</c>'i çalıştıran ve Panel'i
/// yeniden başlatan yardımcıyı kurar.
/// </summary>
/// <remarks>
/// Tamirin çıkış kodu <see cref="ExitCodeEnvVar"/> ortam değişkeniyle yeniden başlayan Panel'e aktarılır.
/// </remarks>
public static class RepairRelauncher
{
    /// <summary>
    /// Tamirin çıkış kodunu yeniden başlayan Panel'e taşıyan ortam değişkeni.
    /// </summary>
    public const string ExitCodeEnvVar = "IXVELOR_REPAIR_EXIT_CODE";

    /// <summary>
    /// <c>msiexec</c> hiç başlatılamadığında aktarılan çıkış kodu.
    /// </summary>
    public const int InstallerNotStarted = -1;

    /// <summary><c>msiexec</c>'in çıkış kodu bilinmediğinde aktarılan değer.</summary>
    public const int InstallerExitUnknown = -2;

    /// <summary><c>%SystemRoot%\System32\msiexec.exe</c> tam yolu.</summary>
    private static readonly string MsiexecPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        Lj());

    /// <summary>
    /// Panel'in kapanmasını bekleyip <paramref name="productCode"/> ürününü tamir eden ve ardından
    /// Panel'i yeniden başlatan PowerShell komutunu hazırlar.
    /// </summary>
    /// <remarks>
    /// <paramref name="packagePath"/> verilmemişse tamir ürün koduyla, verilmişse o paket dosyasıyla
    /// çağrılır.
    /// </remarks>
    /// <param name="productCode">Tamir edilecek ürünün kodu.</param>
    /// <param name="packagePath">Tamirde kullanılacak paket; <c>null</c> ise ürün kodu kullanılır.</param>
    /// <param name="exePath">Panel'in <c>IxveLor.exe</c> yolu (tam nitelikli).</param>
    /// <param name="panelPid">Kapanması beklenen Panel'in süreç kimliği.</param>
    /// <param name="msiexecPath">
    /// <c>msiexec.exe</c> yolu; birim testlerinde durağan alanı başlatmamak için verilebilir. Boşsa
    /// <c>%SystemRoot%\System32\msiexec.exe</c> kullanılır.
    /// </param>
    /// <returns>Panel'in başlatacağı PowerShell komut satırı.</returns>
    public static string BuildHelperCommand(
        Guid productCode,
        string? packagePath,
        string exePath,
        int panelPid,
        string? msiexecPath = null)
    {
        ArgumentNullException.ThrowIfNull(exePath);

        // An empty GUID would give msiexec no product to repair, so it is rejected before any
        // command text is built.
        if (productCode == Guid.Empty)
        {
            throw new ArgumentException(Ny(), nameof(productCode));
        }

        if (string.IsNullOrWhiteSpace(exePath))
        {
            throw new ArgumentException(Nz(), nameof(exePath));
        }

        // Null selects repair by product code; an empty or blank path is rejected rather than
        // treated as null.
        if (packagePath is not null && string.IsNullOrWhiteSpace(packagePath))
        {
            throw new ArgumentException(nA(), nameof(packagePath));
        }

        // The helper waits on this process id, so a non-positive id could never identify the
        // panel.
        if (panelPid <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(panelPid), panelPid, nb());
        }

        // Every path goes through PowerShellLiteral so quotes or spaces in it cannot break out of
        // the generated script.
        var msiexecLiteral = UpdateRelauncher.PowerShellLiteral(msiexecPath ?? MsiexecPath);

        // The product code is written in upper case to match how installer product codes are
        // usually written.
        var args = packagePath is null
            ? nD() + productCode.ToString().ToUpperInvariant() + nd()
            : nC() + UpdateRelauncher.PowerShellLiteral(packagePath) + nc();
        // The -1 and InstallerExitUnknown values are placed into the script as fallback exit
        // codes; invariant culture keeps the minus sign and digits stable under any locale.
        var installArgs = nE() + msiexecLiteral + ne() + args + nF()
            + (-1).ToString(CultureInfo.InvariantCulture)
            + nf()
            + InstallerExitUnknown.ToString(CultureInfo.InvariantCulture)
            + nG();

        var catchBody = ng();

        // This extra step exists only when a package file is used; product-code repair adds
        // nothing here.
        var packageStep = packagePath is null
            ? string.Empty
            : nH() + UpdateRelauncher.PowerShellLiteral(packagePath) + nh();

        // The order matters: wait up to 30 for the panel to exit, run the installer, handle
        // failure, then restart the panel, so the repair never runs while the panel still holds
        // its files.
        var body = UpdateRelauncher.WaitForPanelExit(panelPid, 30)
            + installArgs
            + catchBody
            + packageStep
            + nI() + UpdateRelauncher.PowerShellLiteral(exePath) + Ka();

        return ni() + body + Ll();
    }

    /// <summary>
    /// Hazırlanan komutu gizli bir <c>powershell.exe</c> sürecinde, Panel'den bağımsız olarak
    /// çalıştırır.
    /// </summary>
    public static Process SpawnHelper(
        Guid productCode,
        string? packagePath,
        string exePath,
        int panelPid)
    {
        // UseShellExecute must be false for CreateNoWindow to take effect; the helper keeps
        // running after the panel exits.
        var start = new ProcessStartInfo
        {
            FileName = UpdateRelauncher.PowerShellExePath,
            Arguments = BuildHelperCommand(productCode, packagePath, exePath, panelPid),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        var process = Process.Start(start);
        // Process.Start can return null without throwing, so that case is turned into an
        // exception.
        if (process is null)
        {
            throw new InvalidOperationException(nJ());
        }

        return process;
    }

    /// <summary>
    /// Yeniden başlayan Panel içinde, tamirden aktarılan çıkış kodunu bir kez okuyup ortam değişkenini
    /// siler; böylece kod yalnız bir kez yorumlanır.
    /// </summary>
    public static bool TryTakePendingOutcome(out InstallationRepairOutcome outcome, out string? exitCode)
    {
        exitCode = Environment.GetEnvironmentVariable(ExitCodeEnvVar);
        if (exitCode is null)
        {
            outcome = InstallationRepairOutcome.Unknown;
            return false;
        }

        // The variable is cleared first so that a later call in the same process reports nothing
        // pending and the result is handled once.
        Environment.SetEnvironmentVariable(ExitCodeEnvVar, null);

        // A value that is not an integer still counts as a pending outcome, reported as Unknown.
        outcome = int.TryParse(exitCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
            ? InstallationRepair.Interpret(code)
            : InstallationRepairOutcome.Unknown;
        return true;
    }
}
