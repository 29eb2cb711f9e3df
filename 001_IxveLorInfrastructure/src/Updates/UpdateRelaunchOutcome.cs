namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Контракт исхода сессии обновления (MSI), переданного через ожидальщик <see cref="UpdateRelauncher"/>:
/// ожидальщик пишет exit-code MSI в env перед перезапуском; при старте его читают один раз и очищают.
/// Код 3010 (успех + reboot required) отображается отдельной семантикой.</summary>
public static class UpdateRelaunchOutcome
{
    /// <summary>Код MSI-исхода (ненулевой кроме 3010).</summary>
    public const string FailedCodeEnvVar = "IXVELOR_UPDATE_FAILED_CODE";

    /// <summary>3010 = успех + reboot required — отдельная семантика, не ошибка.</summary>
    public const string RebootRequiredEnvVar = "IXVELOR_UPDATE_REBOOT_REQUIRED";

    /// <summary>Код MSI-исхода при ненулевом завершении (сбой).</summary>
    public static string? ReadFailedCode() => Environment.GetEnvironmentVariable(FailedCodeEnvVar);

    /// <summary>3010 — установлено, но требуется перезагрузка (успех).</summary>
    public static bool IsRebootRequired() => Environment.GetEnvironmentVariable(RebootRequiredEnvVar) == "1";

    /// <summary>Очищает env после чтения (panel/CLI читают один раз, дальше не наследуют).</summary>
    public static void Clear()
    {
        // Both variables are cleared together so that child processes started later never see a
        // stale outcome.
        Environment.SetEnvironmentVariable(FailedCodeEnvVar, null);
        Environment.SetEnvironmentVariable(RebootRequiredEnvVar, null);
    }

    /// <summary>Ключ guidance по MSI-exit-коду: 1618, 1603, 1714, иначе — общий.</summary>
    public static string GuidanceKeyFor(string exitCode) => exitCode switch
    {
        "1618" => "Update_RelaunchGuidance_1618",
        "1603" => "Update_RelaunchGuidance_1603",
        "1714" => "Update_RelaunchGuidance_1714",
        _ => "Update_RelaunchGuidance_Default",
    };
}
