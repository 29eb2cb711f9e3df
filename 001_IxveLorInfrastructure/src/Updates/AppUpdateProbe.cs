namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Есть ли новая версия панели (<see cref="AppUpdateLauncher.ProbeAsync"/>), не запуская установку.
/// </summary>
public enum AppUpdateProbe
{
    /// <summary>Проверка не состоялась (нет чекера, нет сети, сервер отказал).</summary>
    Unknown,

    /// <summary>Сервер ответил: новее нет.</summary>
    NoneAvailable,

    /// <summary>Есть версия новее текущей.</summary>
    Available,
}
