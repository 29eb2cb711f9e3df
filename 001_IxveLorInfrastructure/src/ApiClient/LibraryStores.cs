using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Conformance Case 7: source registry for /my library — single source of
/// the account-scoped store for the library lists.
/// </summary>
public static class LibraryStores
{
    /// <summary>Resolve the offline view store for the current account session.</summary>
    public static OfflineViewStore ForCurrentAccount(ILogger logger) =>
        OfflineViewStore.ForCurrentAccount(logger);
}
