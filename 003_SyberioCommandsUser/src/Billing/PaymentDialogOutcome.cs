using System;

namespace Syberio.Commands.User.Billing;

/// <summary>
///     One payment dialog's outcome on two independent axes. <see cref="Result" /> is the
///     payment result, and <see cref="HandedOver" /> is what the close handed to the page:
///     the order and the plan it bought. <see cref="RefusalCode" /> carries the
///     code behind a refusal, when there is one.
/// </summary>
public sealed record PaymentDialogOutcome(
    PaymentResultKind Result,
    (Guid OrderId, Guid? PlanId)? HandedOver,
    string? RefusalCode = null);
