/*
 * Declares route and section enums plus enums for device ownership, unbinding, binding actions and
 * home status.
 */
namespace Syberio.Commands.User;

/// <summary>
/// Login is the zero member, so an unset route reads as Login.
/// </summary>
public enum UserRoute
{
    Login, Register, ForgotPassword,
    Dashboard,
    Catalog, Installed, Updates, Purchases, ProductDetail,
    Team,
    Profile, Licenses, LicenseDetail, Subscription,
    Settings,
    SupportTickets, MyRequests, AssignmentRequests, MyReviews,
    Devices,
}

public enum UserSection { Home, Library, Catalog, Billing, Team, Support, Devices }

public enum DeviceOwnership { Unknown, Own, Member }

public enum DeviceUnbind { Unknown, Allowed, CooldownActive, NotAllowed }

/// <summary>
/// None is zero here, unlike the neighbouring enums that start at Unknown.
/// </summary>
public enum DeviceBindingAction { None, Unbind, WaitUntil, OwnerOnly }

public enum HomeIssueKind { Updates, TrialEnding, OfflineEnding }

public enum HomeState { Unknown, AllGood, NeedsAttention, Offline, Checking }

public enum OwnChipState { Unknown, UpToDate, UpdateAvailable }
