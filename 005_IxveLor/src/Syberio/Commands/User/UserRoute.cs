/*
 * Defines the detailed routes a user can navigate to and a shorter list of top-level sections.
 */
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Syberio.Commands.User;

public enum UserRoute
{
    Login,
    Register,
    ForgotPassword,
    Dashboard,
    Catalog,
    Installed,
    Updates,
    Purchases,
    ProductDetail,
    Team,
    Profile,
    Licenses,
    LicenseDetail,
    Subscription,
    Settings,
    SupportTickets,
    MyRequests,
    AssignmentRequests,
    MyReviews,
    Devices
}

/// <summary>
/// Several names also appear in UserRoute, but their numeric values differ, so casting between the
/// enums does not map like to like; for example, UserRoute.Team is 9 while UserSection.Team is 4.
/// </summary>
public enum UserSection
{
    Home,
    Library,
    Catalog,
    Billing,
    Team,
    Support,
    Devices
}
