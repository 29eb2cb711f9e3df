/*
 * Lists payment steps in declared order, plus result and owned-license kinds; each enum's first
 * member is its zero default.
 */
using Syberio.Commands.User.Profile;

namespace Syberio.Commands.User.Billing;

public enum PaymentStep
{
    NotStarted,
    Tariff,
    Review,
    Paying,
    Done
}

public enum PaymentResultKind
{
    Unknown,
    Completed,
    NotPaid,
    Problem
}

public enum OwnedLicenseKind
{
    Unknown,
    Perpetual,
    Trial
}
