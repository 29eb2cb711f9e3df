namespace IxveLor.Contracts.Notifications;

/// <summary>What a bell notification announces.</summary>
public enum UserNotificationKind
{
    Unknown = 0,
    SaleRecorded,
    StornoRecorded,
    RefundRecorded,
    PaymentReverted,
    SettlementClosed,
    ExternalPayment,
    SpecialItemBooked,
    SpecialStornoBooked,
    RoundingOffBooked,
    CashCorrectionRecorded,
    LimitReached,
    CashMovementRecorded,
    SettlementReopened,
    FailureOccurred,
    TillParked,
}

public enum UserNotificationSeverity
{
    Info = 0,
    Warning,
    Error,
}

/// <summary>Where clicking a notification leads; <see cref="None"/> leads nowhere.</summary>
public enum UserNotificationTarget
{
    None = 0,
    Dashboard,
    Installed,
    Catalog,
    Subscription,
    Devices,
    Team,
    Support,
}
