/*
 * Turns an admin search result into the shell's search groups in a fixed order: accounts, orders,
 * licenses merged with machines, then tickets. Groups under any other key are dropped. The
 * caller's open callback runs once per hit while the groups are built, and the Action it returns
 * becomes that item's command.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf;

public static class AdminShellSearch
{
    public const string LicensesAndMachinesKey = "licenses";

    public static IReadOnlyList<ShellSearchGroup> ToGroups(AdminSearchResult result, Func<AdminSearchHit, Action> open)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(open);

        var localization = LocalizationService.Instance;
        // Null groups are skipped, and when several groups share a key, only the first is used.
        var byKey = result.Groups.Where(g => g != null).GroupBy(g => g.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        AdminSearchGroup? Source(string key) => byKey.TryGetValue(key, out var found) ? found : null;

        var groups = new List<ShellSearchGroup>();
        // Combines the items and totals of every source that was found under one shell key.
        void Add(string key, string title, params AdminSearchGroup?[] sources)
        {
            var located = sources.Where(s => s != null).Select(s => s!).ToList();
            if (located.Count == 0)
                return;
            var items = located.SelectMany(s => s.Items)
                .Select(h => new ShellSearchItem(h.Title, h.Subtitle, open(h))).ToList();
            var total = located.Sum(s => s.Total);
            var restricted = items.Count == 0 && located.Any(s => s.Restricted);
            // A group is kept when it has items, or when it has none but some source is
            // restricted. Its total never falls below its item count.
            if (items.Count > 0 || restricted)
                groups.Add(new ShellSearchGroup(key, title, items, Math.Max(total, items.Count), restricted));
        }

        Add("accounts", localization["Shell_Search_Accounts"], Source("accounts"));
        Add("orders", localization["Shell_Search_Orders"], Source("orders"));
        Add(LicensesAndMachinesKey, localization["Shell_Search_LicensesAndMachines"],
            Source(LicensesAndMachinesKey), Source("machines"));
        Add("tickets", localization["Shell_Search_Tickets"], Source("tickets"));
        return groups;
    }
}
