namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Отложенное предложение обновления: пока работает AutoCAD, показывать его
/// нельзя. Класс держит ровно одно такое предложение (если пришло новое —
/// старое заменяется) и отдаёт его только тогда, когда AutoCAD работал и его закрыли.
/// </summary>
public sealed class DeferredUpdateOffer
{
    /// <summary>
    /// Минимальный интервал опроса, пока предложение отложено.
    /// </summary>
    public static readonly TimeSpan MinimumPollInterval = TimeSpan.FromMinutes(1);

    private AppUpdateInfo? _pending;
    private bool _autoCadWasRunning;

    /// <summary>Есть ли отложенное предложение.</summary>
    public bool HasPending => _pending is not null;

    /// <summary>Запоминает обнаруженное обновление, заменяя прежнее при наличии.</summary>
    public void Remember(AppUpdateInfo updateInfo, bool autoCadRunning)
    {
        ArgumentNullException.ThrowIfNull(updateInfo);
        _pending = updateInfo;
        _autoCadWasRunning = autoCadRunning;
    }

    /// <summary>
    /// Предложение готово к показу, только когда AutoCAD раньше работал и теперь
    /// закрыт. Если работает и сейчас — запоминает этот факт и возвращает null.
    /// </summary>
    public AppUpdateInfo? TakeIfAutoCadClosed(bool autoCadRunning)
    {
        // With nothing pending, the AutoCAD state is still tracked, so it stays current when an
        // offer arrives later.
        if (_pending is null)
        {
            _autoCadWasRunning = autoCadRunning;
            return null;
        }

        // While AutoCAD runs, the offer is kept and the running state is latched for the next
        // poll.
        if (autoCadRunning)
        {
            _autoCadWasRunning = true;
            return null;
        }

        // AutoCAD is closed but was never seen running since the offer was remembered, so it is
        // not released.
        if (!_autoCadWasRunning)
            return null;

        // Taking the offer clears both fields, so each remembered offer is returned at most once.
        var ready = _pending;
        _pending = null;
        _autoCadWasRunning = false;
        return ready;
    }

    /// <summary>Предложение больше не интересно (например, запустились).</summary>
    public void Forget() => _pending = null;
}
