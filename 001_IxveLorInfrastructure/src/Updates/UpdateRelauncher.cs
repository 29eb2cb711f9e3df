using System.Diagnostics;
using System.Globalization;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Спавнит отцепленный <c>powershell.exe</c>-ожидальщик, который запускает панель (<c>IxveLor.exe</c>) только
/// после выхода silent-<c>msiexec</c> — ЧИСТЫЙ helper. Панель к этому моменту уже завершается, поэтому
/// перезапуск на обновлённых файлах выполняет отдельный процесс.
/// </summary>
public static class UpdateRelauncher
{
    /// <summary>Таймаут ожидания выхода панели по умолчанию: 30 с.</summary>
    internal const int DefaultPanelExitTimeoutSeconds = 30;

    /// <summary>
    /// Полный абсолютный путь к powershell.exe — без зависимости от PATH (чужой powershell.exe в PATH
    /// не должен запускаться вместо системного). Резолв через <see cref="Environment.SpecialFolder.System"/>.
    /// </summary>
    private static readonly string PowerShellPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                     "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Полный путь к доверенному powershell.exe — тот же путь, что использует <see cref="SpawnWaiter"/>.
    /// </summary>
    internal static string PowerShellExePath { get; } = PowerShellPath;

    /// <summary>
    /// Литерал для PowerShell-single-quoted строки: <c>'</c> внутри удваивается (<c>''</c>), чтобы путь с апострофом
    /// не рвал цитату и не давал code-injection.
    /// </summary>
    internal static string PowerShellLiteral(string value) => value.Replace("'", "''");

    /// <summary>
    /// Чек ожидания выхода панели: если <paramref name="panelPid"/> > 0 — пока процесс панели жив и не истекло время,
    /// цикл ждёт с шагом 500 мс; после таймаута — продолжает штатный запуск. Параметризован таймаутом.
    /// </summary>
    internal static string WaitForPanelExit(int panelPid, int panelExitTimeoutSeconds)
    {
        // A zero or negative PID means no panel to wait for, so the panel-exit step is omitted
        // entirely and the waiter goes straight on after the installer.
        if (panelPid <= 0) return string.Empty;
        // Numbers are formatted with the invariant culture so the script text never picks up
        // locale digit grouping or separators; e.g. 30 seconds with PID 4242 polls every 500 ms,
        // about 60 checks at most.
        return "$__deadline = (Get-Date).AddSeconds(" + panelExitTimeoutSeconds.ToString(CultureInfo.InvariantCulture) +
               "); " +
               "while ((Get-Date) -lt $__deadline) { " +
               "if (-not (Get-Process -Id " + panelPid.ToString(CultureInfo.InvariantCulture) +
               " -ErrorAction SilentlyContinue)) { break }; Start-Sleep -Milliseconds 500 }; ";
    }

    /// <summary>
    /// Строит <c>-Command</c>-строку для спавна ожидальщика (чистая функция — тест без Process.Start).
    /// Ожидает завершения silent-installer-а по <paramref name="installerPid"/>, затем — при заданном
    /// <paramref name="panelPid"/> — выхода панели, пишет exit code MSI в env
    /// (<c>IXVELOR_UPDATE_FAILED_CODE</c> или <c>IXVELOR_UPDATE_REBOOT_REQUIRED</c>) и стартует панель по ПОЛНОМУ
    /// АБСОЛЮТНОМУ пути <paramref name="exePath"/>.
    /// </summary>
    public static string BuildWaiterCommand(
        int installerPid,
        string exePath,
        int panelPid = 0,
        int panelExitTimeoutSeconds = DefaultPanelExitTimeoutSeconds)
    {
        ArgumentNullException.ThrowIfNull(exePath);
        if (string.IsNullOrWhiteSpace(exePath))
            throw new ArgumentException("Executable path must not be empty.", nameof(exePath));
        if (installerPid <= 0)
            throw new ArgumentOutOfRangeException(nameof(installerPid), installerPid, "Installer PID must be positive.");

        // Путь панели встраивается в литерал с одиночными кавычками — это защищает от пробелов в пути;
        // апострофы экранируются PowerShellLiteral, чтобы не открыть injection через разрыв кавычки.
        string panelExeLiteral = PowerShellLiteral(exePath);

        // If the installer PID is already gone, Get-Process fails and the exit code falls back to
        // 0, so the relaunch is treated as success rather than failure.
        string waitForInstaller =
            "try { $__msi = Get-Process -Id " + installerPid.ToString(CultureInfo.InvariantCulture) +
            " -ErrorAction Stop; $null = $__msi.Handle; $__msi.WaitForExit(); $__ec = $__msi.ExitCode } catch { $__ec = 0 }; ";
        string waitForPanelExit = WaitForPanelExit(panelPid, panelExitTimeoutSeconds);

        // Exit code 3010 is reported only as reboot-required and never as a failure; any other
        // non-zero code goes into the failed-code variable as its decimal text.
        string writeResult =
            "if ($__ec -eq 3010) { $env:" + UpdateRelaunchOutcome.RebootRequiredEnvVar + " = '1' } " +
            "elseif ($__ec -ne 0) { $env:" + UpdateRelaunchOutcome.FailedCodeEnvVar + " = $__ec.ToString() }; ";

        // Order matters: installer exit first, then panel exit, then a 2 s pause, then the result
        // variables, so the new panel inherits them through its environment when Start-Process
        // launches it.
        string inner = waitForInstaller + waitForPanelExit + "Start-Sleep -Seconds 2; " + writeResult +
                       "Start-Process -FilePath '" + panelExeLiteral + "'";

        // The whole script sits inside double quotes on the command line, while the panel path is
        // only escaped for single quotes.
        return "-NoProfile -WindowStyle Hidden -Command \"" + inner + "\"";
    }

    /// <summary>
    /// Спавнит отцепленный <c>powershell.exe</c>-ожидальщик (по доверенному пути) и возвращает его
    /// <see cref="Process"/>. <paramref name="panelExitTimeoutSeconds"/> — параметр, а не константа.
    /// </summary>
    public static Process SpawnWaiter(
        int installerPid,
        string exePath,
        int panelPid = 0,
        int panelExitTimeoutSeconds = DefaultPanelExitTimeoutSeconds)
    {
        // Validation happens here before any process starts, so a bad PID or empty path throws
        // without spawning PowerShell.
        string args = BuildWaiterCommand(installerPid, exePath, panelPid, panelExitTimeoutSeconds);

        var psi = new ProcessStartInfo
        {
            FileName = PowerShellPath,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        // Process.Start can return null without throwing; that case is turned into an exception so
        // callers always get a live Process.
        return Process.Start(psi)
               ?? throw new InvalidOperationException("Failed to start the update relaunch waiter (powershell.exe).");
    }
}
