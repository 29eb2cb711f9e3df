using IxveLor.Infrastructure.Wpf.Views;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Не даёт поднять два предложения обновления разом: то, что уже висит,
/// показывается снова, а не создаётся заново; между процессами сессии — через
/// именованный мьютекс.
/// </summary>
public sealed class UpdateOfferCoordinator
{
    /// <summary>
    /// Имя мьютекса сессии (пространство <c>Local\</c>).
    /// </summary>
    public const string SessionLatchName = "Local\\IxveLor.UpdateOffer";

    private readonly Func<IDisposable?> _tryAcquireSessionLatch;
    private IDisposable? _latch;

    public bool OfferOpen { get; private set; }

    public UpdateOfferCoordinator(Func<IDisposable?> tryAcquireSessionLatch)
    {
        ArgumentNullException.ThrowIfNull(tryAcquireSessionLatch);
        _tryAcquireSessionLatch = tryAcquireSessionLatch;
    }

    /// <summary>Можно ли показывать диалог — и только тогда вызывать <see cref="End"/> после него.</summary>
    public UpdateOfferAdmission TryBegin(bool installInProgress)
    {
        // An install in progress takes precedence over an open offer or the session latch.
        if (installInProgress)
            return UpdateOfferAdmission.InstallInProgress;
        if (OfferOpen)
            return UpdateOfferAdmission.RaiseExisting;

        // The latch is requested only when this instance has no offer open, so one instance never
        // holds two latches.
        var latch = _tryAcquireSessionLatch();
        if (latch is null)
            return UpdateOfferAdmission.HeldByOtherProcess;

        _latch = latch;
        OfferOpen = true;
        return UpdateOfferAdmission.Show;
    }

    public void End()
    {
        // End is safe to call repeatedly; the latch is disposed at most once.
        OfferOpen = false;
        var latch = _latch;
        _latch = null;
        latch?.Dispose();
    }

    /// <summary>
    /// Остаётся ли отложенное предложение после закрытия диалога: пропуск версии,
    /// «Отложить» и закрытие панели его снимают; «Позже» оставляет только при
    /// работающем AutoCAD; прочие исходы — оставляют.
    /// </summary>
    public static bool KeepDeferredAfterClose(UpdateDialogChoice choice, bool autoCadRunningNow) => choice switch
    {
        UpdateDialogChoice.SkipVersion => false,
        UpdateDialogChoice.Postpone => false,
        UpdateDialogChoice.ClosePanel => false,
        UpdateDialogChoice.Later => autoCadRunningNow,
        _ => true,
    };

    /// <summary>Захватить именованный мьютекс сессии или вернуть null, если им владеет другой процесс.</summary>
    public static IDisposable? TryAcquireNamedMutex(string name)
    {
        // A named mutex in the Local\ namespace spans the processes of one user session.
        var mutex = new Mutex(initiallyOwned: false, name);
        bool owned;
        try
        {
            // A zero timeout makes this a non-blocking try.
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // Прежний владелец погиб, не освободив мьютекс; захват всё равно наш.
            owned = true;
        }

        if (!owned)
        {
            // Disposing the unowned handle prevents it from keeping the mutex object alive.
            mutex.Dispose();
            return null;
        }

        return new MutexRelease(mutex);
    }

    /// <summary>
    /// Освобождение мьютекса через IDisposable; повторный вызов ничего не делает.
    /// </summary>
    private sealed class MutexRelease : IDisposable
    {
        private Mutex? _mutex;

        public MutexRelease(Mutex mutex) => _mutex = mutex;

        public void Dispose()
        {
            // The exchange makes a double or concurrent Dispose release the mutex only once.
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null)
                return;

            try
            {
                // A Mutex is thread-affine: releasing from another thread throws
                // ApplicationException, caught below.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Освобождение не на потоке захвата — мьютекс всё равно закрываем
            }

            mutex.Dispose();
        }
    }
}
