using IxveLor.Infrastructure.DependencyInjection;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Хост шлюза SDK — процесс панели: его службы, которые <see cref="AppBootstrapper"/> кладёт в
/// <see cref="ServiceContainer.Global"/>.
/// </summary>
public static class SdkHost
{
    public static IServiceProvider? Services => ServiceContainer.Global;
}
