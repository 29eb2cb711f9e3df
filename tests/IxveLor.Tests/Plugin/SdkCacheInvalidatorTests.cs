using IxveLor.Infrastructure.Plugin;
using Xunit;

namespace IxveLor.Tests.Plugin;

/// <summary>
/// The relay the plug-in's heartbeat drives (PlatformPluginApp) and the SDK binds to by reflection, by the type
/// and property names the SDK looks up.
/// </summary>
public class SdkCacheInvalidatorTests
{
    [Fact]
    public void A_changed_cache_version_reaches_the_sdk_callback_once_and_waits_while_the_panel_cannot_refresh()
    {
        var seen = new List<long>();
        var type = Type.GetType("IxveLor.Infrastructure.Plugin.SdkCacheInvalidator, IxveLor.Infrastructure", throwOnError: true)!;
        type.GetProperty("CheckAndUpdateCacheVersion")!.SetValue(null, (Action<long>)seen.Add);
        try
        {
            Assert.False(SdkCacheInvalidator.TryInvalidateCache(7001, canRefreshLicenses: false));
            Assert.True(SdkCacheInvalidator.TryInvalidateCache(7001, canRefreshLicenses: true));
            Assert.False(SdkCacheInvalidator.TryInvalidateCache(7001, canRefreshLicenses: true));
            Assert.True(SdkCacheInvalidator.TryInvalidateCache(7002, canRefreshLicenses: true));
            Assert.Equal([7001L, 7002L], seen);
        }
        finally
        {
            SdkCacheInvalidator.CheckAndUpdateCacheVersion = null;
        }
    }
}
