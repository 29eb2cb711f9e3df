namespace Syberio.Commands.User;

/// <summary>
/// Pure mapping from a <see cref="IxveLor.Contracts.Notifications.UserNotificationTarget"/>
/// to the <see cref="UserRoute"/> the bell should navigate to. Targets without a mapping
/// have no route.
/// </summary>
public static class BellTargets
{
    /// <summary>
    /// The discard arm makes the switch total: any target value not listed, including undefined
    /// numeric enum values, yields null rather than throwing. Support maps to SupportTickets, not a
    /// same-named route, so renaming either enum member breaks this pairing silently.
    /// </summary>
    public static UserRoute? RouteFor(IxveLor.Contracts.Notifications.UserNotificationTarget target) => target switch
    {
        IxveLor.Contracts.Notifications.UserNotificationTarget.Dashboard => UserRoute.Dashboard,
        IxveLor.Contracts.Notifications.UserNotificationTarget.Installed => UserRoute.Installed,
        IxveLor.Contracts.Notifications.UserNotificationTarget.Catalog => UserRoute.Catalog,
        IxveLor.Contracts.Notifications.UserNotificationTarget.Subscription => UserRoute.Subscription,
        IxveLor.Contracts.Notifications.UserNotificationTarget.Devices => UserRoute.Devices,
        IxveLor.Contracts.Notifications.UserNotificationTarget.Team => UserRoute.Team,
        IxveLor.Contracts.Notifications.UserNotificationTarget.Support => UserRoute.SupportTickets,
        _ => null,
    };
}
