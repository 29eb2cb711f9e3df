using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// The one place the panel tells the licence caches that what they hold is no longer so (a purchase, a trial
/// started, an account switch): the gateway's cache and its resolver's held answers are dropped, so the next
/// check asks the server. Before <see cref="Initialize"/> every call does nothing.
/// </summary>
public static class LicenseCacheInvalidator
{
    private static readonly object Sync = new();
    private static ProductKeyResolver? _resolver;
    private static ILicenseCache? _cache;
    private static ILogger _logger = NullLogger.Instance;

    public static void Initialize(ProductKeyResolver resolver, ILicenseCache cache, ILogger logger)
    {
        lock (Sync)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger ?? NullLogger.Instance;
        }
    }

    public static void ClearAll()
    {
        var (resolver, cache, logger) = Current();
        resolver?.Forget();
        cache?.ClearCache();
        logger.Info("[LicenseCacheInvalidator] All licence caches cleared");
    }

    public static void InvalidateByProductId(Guid productId)
    {
        var (resolver, cache, logger) = Current();
        // The resolver holds answers by product key, which the product id does not give; all are dropped.
        resolver?.Forget();
        cache?.InvalidateByProductId(productId);
        logger.Info("[LicenseCacheInvalidator] Licence cache dropped for product " + productId);
    }

    /// <summary>Scopes the cache to the account and, when the account changed, clears every held verdict.</summary>
    public static void SwitchAccount(Guid? accountId)
    {
        var (_, cache, _) = Current();
        if (cache is AccountScopedLicenseCache scoped)
        {
            if (scoped.SwitchAccount(accountId))
            {
                ClearAll();
            }
        }
        else
        {
            ClearAll();
        }
    }

    private static (ProductKeyResolver? Resolver, ILicenseCache? Cache, ILogger Logger) Current()
    {
        lock (Sync) return (_resolver, _cache, _logger);
    }
}
