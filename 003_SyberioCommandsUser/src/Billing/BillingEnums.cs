namespace Syberio.Commands.User.Billing;

/// <summary>What one press of the Receipt-or-Pay column button will do for a given order.</summary>
public enum ReceiptCell { None, Receipt, Pay }

/// <summary>
/// NotStarted is zero, so an unset step reads as not started.
/// </summary>
public enum PaymentStep { NotStarted, Tariff, Review, Paying, Done, Problem }

public enum PaymentHistoryFilter { All, AwaitingPayment, Refunds, Paid }

/// <summary>
/// Unknown is zero, so a result that was never set never reads as Completed.
/// </summary>
public enum PaymentResultKind { Unknown, Completed, NotPaid, Problem, Failed }

public enum OwnedLicenseKind { Unknown, Perpetual, Trial }
