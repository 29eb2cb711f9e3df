using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Что было установлено и что сервер считает доступным к обновлению.
/// </summary>
public interface IInstalledAndUpdatesSource
{
    /// <summary>
    /// Какие продукты числятся установленными на машине.
    /// </summary>
    Task<InstallationResult<List<InstalledProductDto>>> GetInstalledProductsAsync(
        Guid? machineId, CancellationToken ct);

    /// <summary>Что обновилось на установленных продуктах.</summary>
    Task<InstallationResult<List<ProductUpdateDto>>> GetAvailableUpdatesAsync(
        Guid machineId, CancellationToken ct);
}
