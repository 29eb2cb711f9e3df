/*
 * Creates WPF pages by reflection. It picks the public constructor with the most parameters and
 * resolves each parameter's type from the ServiceContainer. The chosen constructor is cached per
 * page type, so the reflection lookup happens once per type, while arguments are resolved afresh
 * on every Create call.
 */
using IxveLor.Infrastructure.DependencyInjection;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf.PageFactory;

public sealed class ServiceContainerPageFactory(ServiceContainer container) : IPageFactory
{
    private readonly ServiceContainer _container = container
        ?? throw new ArgumentNullException(nameof(container));

    private readonly ConcurrentDictionary<Type, ConstructorInfo> _ctorCache = new();

    public TPage Create<TPage>() where TPage : Page
    {
        Type pageType = typeof(TPage);

        // An exception from the factory is not cached, so a page without a public constructor
        // throws on every call. Among constructors with equal parameter counts, the stable sort
        // keeps the first one returned by GetConstructors.
        ConstructorInfo ctor = _ctorCache.GetOrAdd(pageType, static t =>
        {
            ConstructorInfo[] ctors = t.GetConstructors();
            if (ctors.Length == 0)
            {
                throw new InvalidOperationException($"Page '{t.Name}' has no public constructors.");
            }

            return ctors.OrderByDescending(c => c.GetParameters().Length).First();
        });

        ParameterInfo[] ctorParameters = ctor.GetParameters();
        if (ctorParameters.Length == 0)
        {
            // A parameterless constructor skips the container entirely.
            return (TPage)ctor.Invoke(Array.Empty<object>());
        }

        object[] args = new object[ctorParameters.Length];
        for (int i = 0; i < ctorParameters.Length; i++)
        {
            // Arguments are resolved only by their declared type; default values and optional
            // markers on parameters are not consulted.
            args[i] = _container.Resolve(ctorParameters[i].ParameterType);
        }

        return (TPage)ctor.Invoke(args);
    }
}
