namespace IxveLor.Infrastructure.Updates;

/// <summary>Ответ <see cref="UpdateOfferCoordinator.TryBegin"/>: можно ли показать предложение обновления.</summary>
public enum UpdateOfferAdmission
{
    /// <summary>Показать; после закрытия вызвать <see cref="UpdateOfferCoordinator.End"/>.</summary>
    Show,

    /// <summary>Предложение уже открыто в этом процессе — поднять его.</summary>
    RaiseExisting,

    /// <summary>Предложение показывает другой процесс сессии.</summary>
    HeldByOtherProcess,

    /// <summary>Идёт установка — предлагать нечего.</summary>
    InstallInProgress,
}
