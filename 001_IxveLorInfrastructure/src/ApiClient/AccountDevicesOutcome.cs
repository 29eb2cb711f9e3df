namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Итог загрузки устройств аккаунта.</summary>
public enum AccountDevicesOutcome
{
    /// <summary>
    /// Unknown is the default value, so an unset outcome is never read as Loaded.
    /// </summary>
    Unknown,
    Loaded,
    RouteMissing,
    Failed,
}
