using System.Net.Http;
using System.Text.Json;
using IxveLor.Infrastructure.Configuration;

namespace IxveLor.Infrastructure.Auth;

/// <summary>Цель переключения панели администратора между контурами.</summary>
public enum AdminServerTarget
{
    /// <summary>Рабочий контур.</summary>
    Production = 0,

    /// <summary>Тестовый контур.</summary>
    Staging = 1,
}

/// <summary>
/// Итог переключения контура для вызывающего.
/// </summary>
public enum AdminServerSwitchOutcome
{
    /// <summary>Переключать было нечего — цель уже выбрана.</summary>
    None = 0,

    /// <summary>
    /// Действующая сессия переключена на новый контур.
    /// </summary>
    SwitchedLiveSession = 1,

    /// <summary>
    /// Нужен новый вход.
    /// </summary>
    LoginRequired = 2,

    /// <summary>
    /// Контур не удалось достичь, выполнен возврат на прежний контур.
    /// </summary>
    RevertedUnreachable = 3,
}

/// <summary>
/// Исход отмены незавершённого перехода.
/// </summary>
public enum AdminServerCancelOutcome
{
    /// <summary>Отменять нечего.</summary>
    NothingPending = 0,

    /// <summary>Прежний контур восстановлен.</summary>
    Restored = 1,

    /// <summary>Прежний контур восстановлен без проверки.</summary>
    RestoredUnverified = 2,

    /// <summary>Прежний контур отказал сессии — нужен новый вход.</summary>
    SessionRejected = 3,
}

/// <summary>
/// Источник сведений о смене состояния входа.
/// </summary>
public interface IAuthStateSource
{
    /// <summary>
    /// Subscribers get every change of sign-in state, including those caused by switching servers.
    /// </summary>
    event EventHandler<IxveLor.Infrastructure.ApiClient.AuthStateChangedEventArgs>? AuthStateChanged;
}
