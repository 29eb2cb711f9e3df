namespace IxveLor.Infrastructure.Updates;

/// <summary>Чем закрыт диалог предложения обновления.</summary>
public enum UpdateDialogChoice
{
    /// <summary>«Установить».</summary>
    Install,

    /// <summary>«Позже»: предложение вернётся.</summary>
    Later,

    /// <summary>«Отложить» обязательное обновление на <see cref="UpdatePostponePolicy.Duration"/>.</summary>
    Postpone,

    /// <summary>Пропустить эту версию.</summary>
    SkipVersion,

    /// <summary>Панель закрывается.</summary>
    ClosePanel,
}
