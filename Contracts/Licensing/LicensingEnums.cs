namespace IxveLor.Contracts.Licensing;

// The SDK keeps (T)255 as "not set" for PlanTier, BillingModel and LicenseMode, so no member of
// these three enums takes the value 255.

/// <summary>Plan tier; the values give the rank order Free &lt; Standard &lt; Premium &lt; Forever.</summary>
public enum PlanTier
{
    Unknown = -1,
    Free = 0,
    Standard = 1,
    Premium = 2,
    Forever = 3,
}

public enum BillingModel
{
    Unknown = 0,
    Free = 1,
    Subscription = 2,
    Perpetual = 3,
    Maintenance = 4,
}

public enum LicenseMode
{
    Unknown = 0,
    Cloud = 1,
    Concurrent = 2,
}

/// <summary>Licence verdict status; sent on the wire as its int value (or a name the SDK maps to it).</summary>
public enum LicenseCheckStatus
{
    Unknown = 0,
    Valid = 1,
    Active = 2,
    GracePeriod = 3,
    Blocked = 4,
    NotFound = 5,
    Expired = 6,
    NetworkError = 7,
    NoAvailableSeats = 8,
    NoAssignment = 9,
}

/// <summary>
/// Whether a feature key can be had. <see cref="Found"/> and <see cref="Available"/> name one value:
/// the SDK's resolver reports a hit as Available and its lookup result tests for Found.
/// </summary>
public enum FeatureKeyAvailability
{
    Unknown = 0,
    Available = 1,
    Found = Available,
    Unavailable = 2,
    Expired = 3,
    Pending = 4,
    Blocked = 5,
    NotFound = 6,
}

/// <summary>
/// How complete an update check was. <see cref="Checked"/> (the panel's name, written on the wire)
/// and <see cref="CompleteAllComponents"/> (the SDK's name) are the same value, 0, which is also
/// what a panel that sends no completeness reports.
/// </summary>
public enum UpdateCheckCompleteness
{
    Checked = 0,
    CompleteAllComponents = Checked,
    Partial = 1,
    AllFailed = 2,
    NothingInstalled = 3,
    Unknown = 4,
}
