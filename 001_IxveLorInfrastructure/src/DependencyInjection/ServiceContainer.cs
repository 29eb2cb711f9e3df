using System.Collections.Concurrent;

namespace IxveLor.Infrastructure.DependencyInjection;

/// <summary>
/// Простой контейнер служб: готовые экземпляры и фабрики-одиночки по типу.
/// </summary>
public sealed class ServiceContainer : IServiceProvider
{
    /// <summary>Контейнер процесса; его наполняет <see cref="AppBootstrapper"/>.</summary>
    public static ServiceContainer Global { get; } = new();

    private readonly ConcurrentDictionary<Type, object> _instances = new();
    private readonly ConcurrentDictionary<Type, Func<object>> _factories = new();
    private readonly object _createLock = new();
    private readonly ConcurrentBag<object> _created = new();

    public void RegisterInstance<T>(T instance) where T : class
    {
        ArgumentNullException.ThrowIfNull(instance);
        _instances[typeof(T)] = instance;
        _factories.TryRemove(typeof(T), out _);
    }

    /// <summary>Регистрирует фабрику; экземпляр создаётся при первом запросе и затем переиспользуется.</summary>
    public void RegisterSingleton<T>(Func<T> factory) where T : class
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factories[typeof(T)] = factory;
        _instances.TryRemove(typeof(T), out _);
    }

    public T? TryResolve<T>() where T : class => TryResolve(typeof(T)) as T;

    public object? TryResolve(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (_instances.TryGetValue(type, out var existing))
        {
            return existing;
        }

        if (!_factories.TryGetValue(type, out var factory))
        {
            return null;
        }

        lock (_createLock)
        {
            if (_instances.TryGetValue(type, out existing))
            {
                return existing;
            }

            var created = factory();
            if (created != null)
            {
                _instances[type] = created;
                _factories.TryRemove(type, out _);
                _created.Add(created);
            }

            return created;
        }
    }

    /// <summary>Служба по типу или null — то же, что <see cref="TryResolve(Type)"/>.</summary>
    public object? GetService(Type serviceType) => TryResolve(serviceType);

    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    /// <summary>Служба указанного типа; отсутствующая служба — ошибка.</summary>
    public object Resolve(Type type) =>
        TryResolve(type) ?? throw new InvalidOperationException($"Service '{type.FullName}' is not registered.");

    /// <summary>
    /// Очищает контейнер и освобождает экземпляры, созданные его фабриками; готовые экземпляры
    /// освобождает тот, кто их зарегистрировал.
    /// </summary>
    public void Clear()
    {
        _instances.Clear();
        _factories.Clear();
        while (_created.TryTake(out var instance))
        {
            if (instance is not IDisposable disposable)
            {
                continue;
            }

            try
            {
                disposable.Dispose();
            }
            catch
            {
            }
        }
    }
}
