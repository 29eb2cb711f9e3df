/*
 * Tracks in-flight install operations so a write runs only when none are active. Enter counts an
 * anonymous operation; TryEnter also reserves a product key, case-insensitively, and returns null
 * if that key is already held. Disposing the returned scope undoes both. RunIfIdle calls its
 * delegate inside the same lock, so no operation can start while it writes, and it returns null
 * instead when anything is in flight.
 */
namespace IxveLor.Infrastructure.Installation;

public sealed class InstallOperationGate
{
    private readonly object _lock = new();
    private readonly HashSet<string> _products = new(StringComparer.OrdinalIgnoreCase);
    private int _inFlight;

    public IDisposable Enter()
    {
        lock (_lock) _inFlight++;
        return new Scope(this);
    }

    public IDisposable? TryEnter(string productKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        lock (_lock)
        {
            if (!_products.Add(productKey)) return null;
            _inFlight++;
        }
        return new Scope(this, productKey);
    }

    public T? RunIfIdle<T>(Func<T> write) where T : class
    {
        ArgumentNullException.ThrowIfNull(write);
        lock (_lock)
        {
            return _inFlight > 0 ? null : write();
        }
    }

    private void Leave(string? productKey)
    {
        lock (_lock)
        {
            _inFlight--;
            if (productKey is not null) _products.Remove(productKey);
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly string? _productKey;
        private InstallOperationGate? _gate;

        public Scope(InstallOperationGate gate, string? productKey = null)
        {
            _gate = gate;
            _productKey = productKey;
        }

        /// <summary>
        /// Exchange makes Dispose idempotent: a second call finds null and cannot decrement the
        /// count twice.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Exchange(ref _gate, null)?.Leave(_productKey);
    }
}
