namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>Можно ли включить автоплатёж: сервер разрешил, запретил или ещё не ответил.</summary>
public enum AutopayState
{
    Unknown,
    Allowed,
    NotAllowed
}

/// <summary>Состояние API-токена студии.</summary>
public enum ApiTokenState
{
    Active,
    Expired,
    Revoked
}

/// <summary>Этап проверки KYC владельца студии.</summary>
public enum KycStage
{
    Unknown,
    NotSubmitted,
    Pending,
    Approved,
    Rejected
}

/// <summary>Чем закончилась смена тарифа продукта.</summary>
public enum ProductPlanChangeOutcome
{
    Applied,
    Cancelled,
    PaymentRequested,
    /// <summary>Имя страницы продукта для <see cref="PaymentRequested"/>: смена ждёт оплаты.</summary>
    Offer = PaymentRequested,
    Refused,
    Unavailable
}

/// <summary>Статус подписки на пул в списке администратора.</summary>
public enum PoolSubscriptionRowStatus
{
    Unknown,
    Active,
    Trialing,
    PastDue,
    InGracePeriod,
    Canceled,
    Expired
}

/// <summary>Ответ сервера на отмену подписки на пул.</summary>
public enum PoolSubscriptionCancelOutcome
{
    Unknown,
    ScheduledAtPeriodEnd,
    AlreadyScheduled
}

/// <summary>Состояние проверки пакета релиза.</summary>
public enum PackageCheckState
{
    NotChecked,
    Checking,
    Passed,
    Warnings,
    Refused,
    NoData
}

/// <summary>Состояние этапа в полосе прохождения релиза.</summary>
public enum PipelineStageState
{
    Pending,
    Current,
    Done,
    Failed
}

/// <summary>Фильтр-сегмент списка релизов.</summary>
public enum ReleaseSegment
{
    InWork,
    Published,
    Other
}

/// <summary>Фильтр-сегмент списка продуктов студии.</summary>
public enum ProductSegment
{
    Unknown,
    Catalog,
    Drafts,
    Other
}

/// <summary>Вид продажи в журнале продаж студии.</summary>
public enum SaleKind
{
    Unknown,
    Purchase,
    Subscription,
    Renewal,
    Upgrade
}

/// <summary>Что делать при закрытии формы релиза.</summary>
public enum ReleaseCloseAction
{
    Close,
    AskDiscard
}

/// <summary>Действие модерации над отзывом.</summary>
public enum ReviewModerationActionKind
{
    Unknown,
    Approved,
    Hidden,
    Restored,
    Deleted,
    ReportDismissed,
    ReportResolved,
    ReportResolvedAndHidden
}

/// <summary>Почему выплата студии сейчас недоступна.</summary>
public enum PayoutBlockReason
{
    None,
    Unknown,
    NoFunds,
    BelowMinimum,
    KycMissing,
    PendingPayout
}
