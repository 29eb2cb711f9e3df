namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The installed and the updates results together — what the library panel
/// and bar read at once.
/// </summary>
/// <remarks>
/// Constructed ONLY by
/// <see cref="LibraryOfflineData.LoadAsync"/>.
/// </remarks>
/// <param name="Installed">The installed-products result.</param>
/// <param name="Updates">The available-updates result.</param>
public sealed record LibraryOfflineResult(
    LibrarySourceResult<List<InstalledProductDto>> Installed,
    LibrarySourceResult<List<ProductUpdateDto>> Updates);
