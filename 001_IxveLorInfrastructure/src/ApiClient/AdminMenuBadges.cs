using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The attention badges for the Admin menu: counts of work waiting on the admin — only items that mean work to do.
/// </summary>
public sealed record AdminMenuBadges(
    bool HasData,
    MenuBadge Queues,
    MenuBadge Finance,
    MenuBadge Studios,
    MenuBadge Products,
    MenuBadge Monitoring);
