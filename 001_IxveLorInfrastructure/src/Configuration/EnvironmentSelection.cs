using System;

namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Helpers behind the environment dialog. They decide whether the ConfigurationMigration pass
/// leaves the stand alone.
/// </summary>
public static class EnvironmentSelection
{
    /// <summary>
    /// Отличается ли выбор от того, что было до диалога.
    /// </summary>
    public static bool IsHandPick(AppEnvironment environmentAtDialogOpen, AppEnvironment newSelection)
        => newSelection != environmentAtDialogOpen;

    /// <summary>
    /// Устанавливает стенд и при необходимости отмечает его как выбранный вручную.
    /// </summary>
    /// <param name="markAsHandPicked">
    /// Отметить ли стенд как выбранный пользователем.
    /// </param>
    public static void Apply(AppConfiguration configuration, AppEnvironment environment, bool markAsHandPicked)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        configuration.Environment = environment;
        // False never clears an existing flag. Only ApplyReset clears it.
        if (markAsHandPicked)
        {
            configuration.EnvironmentChosenByUser = true;
        }
    }

    /// <summary>
    /// Возвращает стенд и адреса стендов к значениям сборки и снимает отметку
    /// ручного выбора.
    /// </summary>
    public static void ApplyReset(AppConfiguration configuration, AppConfiguration shipped)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(shipped);

        configuration.Environment = shipped.Environment;
        // Clearing the flag lets the next migration move the environment along with the build
        // again.
        configuration.EnvironmentChosenByUser = false;
        configuration.ApiBaseUrlStaging = shipped.ApiBaseUrlStaging;
        configuration.ApiBaseUrlProd = shipped.ApiBaseUrlProd;
        // Local and Custom are reset here too, although the migration never touches them.
        configuration.ApiBaseUrlLocal = shipped.ApiBaseUrlLocal;
        configuration.ApiBaseUrlCustom = shipped.ApiBaseUrlCustom;
    }
}
