/*
 * A dialog for picking a new team role. Only the roles returned by TeamRoleChoices.Offered are
 * kept. Each ComboBoxItem declared in XAML holds its role name in Tag, and items that are not
 * offered are removed before the first remaining one is selected. Save_Click asks for confirmation
 * when the chosen role ranks below the current one. The caller reads SelectedRole after the dialog
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Диалог смены роли члена команды. Список ролей фильтруется по доступным для назначения;
/// при понижении роли запрашивается подтверждение.
/// </summary>
public partial class ChangeRoleDialog : Window
{
    /// <summary>
    /// This is the role held before the change. Save_Click compares it with the chosen role through
    /// RoleRank.
    /// </summary>
    private readonly string _currentRole;

    /// <summary>
    /// Иерархия ролей для определения понижения: выше число = больше прав.
    /// </summary>
    private static readonly Dictionary<string, int> RoleRank = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Owner"] = 2,
        ["Admin"] = 1,
        ["Member"] = 0
    };
    private static IxveLor.Infrastructure.Localization.LocalizationService Loc => IxveLor.Infrastructure.Localization.LocalizationService.Instance;
    public string SelectedRole { get; private set; } = "Member";

    public ChangeRoleDialog(string currentRole, IReadOnlyList<string> assignableRoles)
    {
        ArgumentNullException.ThrowIfNull(assignableRoles);

        InitializeComponent();
        _currentRole = currentRole;

        // The items are copied to a list first, because removing items from RoleComboBox.Items
        // while looping over it would modify the collection being enumerated.
        var items = RoleComboBox.Items.Cast<ComboBoxItem>().ToList();
        var offered = TeamRoleChoices.Offered(items.Select(i => i.Tag?.ToString() ?? string.Empty), assignableRoles);

        foreach (var item in items)
        {
            var role = item.Tag?.ToString() ?? string.Empty;
            // This match is case-sensitive, whereas RoleRank ignores case.
            if (!offered.Contains(role, StringComparer.Ordinal))
                RoleComboBox.Items.Remove(item);
        }

        // If no role remains, nothing is selected and Save does nothing.
        RoleComboBox.SelectedIndex = RoleComboBox.Items.Count > 0 ? 0 : -1;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (RoleComboBox.SelectedItem is not ComboBoxItem item || item.Tag is null)
            return;

        SelectedRole = item.Tag.ToString() ?? "Member";

        // Example: changing from Owner (2) to Admin (1) asks for confirmation. If the user
        // declines, the dialog stays open, but SelectedRole already holds the new value.
        if (IsDemotion(_currentRole, SelectedRole)
            && !ThemedMessageDialog.ConfirmWarning(Loc["Team_ConfirmDemoteRole"], Loc["Common_Warning"], this))
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// If either role is missing from RoleRank, the result is false and no confirmation is shown.
    /// </summary>
    private static bool IsDemotion(string from, string to) =>
        RoleRank.TryGetValue(from, out var fromRank)
        && RoleRank.TryGetValue(to, out var toRank)
        && toRank < fromRank;
}
