using System;

namespace Syberio.Commands.User.Billing;

/// <summary>
///     One payment dialog's outcome on two independent axes. <see cref="Result" /> is the
///     payment result, and <see cref="HandedOver" /> is what the close handed to the page:
///     the claimed asset and its optional target. <see cref="RefusalCode" /> carries the
///     code behind a refusal, when there is one.
/// </summary>
public sealed record PaymentDialogOutcome(
    PaymentResultKind Result,
    (Guid ClaimedAssetId, Guid? TargetId)? HandedOver,
    string? RefusalCode = null);
