/*
 * Shows a modal list of team members who can still be attached to the license and returns the
 * chosen one to the caller. The constructor stores the excluded user ids, and loading starts once
 * the window is loaded. LoadMembersAsync fetches the team, drops excluded members and shows either
 * the list or a status line, never both. Assign_Click copies the choice into SelectedUserId and
 * SelectedDisplayName before setting DialogResult, so the caller should read them only after
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Прикрепление существующего члена команды к лицензии: пользователь выбирает участника
/// из реестра команды, ещё не назначенного на лицензию.
/// </summary>
public partial class AssignUserDialog : Window
{
    private readonly ITeamApiClient _teamApi;
    /// <summary>
    /// The ids are copied into a set once, so later changes to the caller's sequence do not affect
    /// filtering, and each Contains check is a hash lookup.
    /// </summary>
    private readonly HashSet<Guid> _alreadyAssignedUserIds;

    private static IxveLor.Infrastructure.Localization.LocalizationService Loc => IxveLor.Infrastructure.Localization.LocalizationService.Instance;

    public Guid SelectedUserId { get; private set; }
    public string SelectedDisplayName { get; private set; } = string.Empty;

    public AssignUserDialog(ITeamApiClient teamApi, IEnumerable<Guid> alreadyAssignedUserIds)
    {
        ArgumentNullException.ThrowIfNull(teamApi);
        ArgumentNullException.ThrowIfNull(alreadyAssignedUserIds);

        _teamApi = teamApi;
        _alreadyAssignedUserIds = new HashSet<Guid>(alreadyAssignedUserIds);

        InitializeComponent();
        // Loading waits for Loaded because LoadMembersAsync writes to StatusText and MembersList,
        // which exist only after InitializeComponent.
        Loaded += async (_, _) => await LoadMembersAsync();
    }

    private async Task LoadMembersAsync()
    {
        try
        {
            StatusText.Text = Loc["Dialog_AssignUser_Loading"];
            StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMuted");
            StatusText.Visibility = System.Windows.Visibility.Visible;
            MembersList.Visibility = System.Windows.Visibility.Collapsed;

            var response = await _teamApi.GetTeamAsync();
            // A failed call and a successful call with no data are both treated as a load failure.
            // The server's message is preferred over the generic text.
            if (!response.IsSuccess || response.Data is null)
            {
                ShowLoadFailed(response.ErrorMessage ?? Loc["Error_LoadFailed"]);
                return;
            }

            // Example: if the members are A, B and C and B is already assigned, the list shows A
            // and C.
            var candidates = response.Data.Members
                .Where(m => !_alreadyAssignedUserIds.Contains(m.UserId))
                .Select(m => new MemberItem
                {
                    UserId = m.UserId,
                    DisplayName = m.DisplayName,
                    Email = m.Email
                })
                .ToList();

            // With an empty team or every member already assigned, the muted status text stays
            // visible and the list stays collapsed.
            if (candidates.Count == 0)
            {
                StatusText.Text = Loc["Dialog_AssignUser_NoMembers"];
                return;
            }

            MembersList.ItemsSource = candidates;
            MembersList.Visibility = System.Windows.Visibility.Visible;
            StatusText.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The exception is recorded first, then its message is shown in red in place of the
            // list.
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            ShowLoadFailed(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
    }

    private void ShowLoadFailed(string message)
    {
        StatusText.Text = message;
        StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorRed");
        StatusText.Visibility = System.Windows.Visibility.Visible;
        MembersList.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void MembersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AssignButton.IsEnabled = MembersList.SelectedItem is MemberItem;
    }

    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        // A click with no selected member leaves the dialog open and the Selected properties at
        // their defaults, Guid.Empty and an empty string.
        if (MembersList.SelectedItem is not MemberItem item)
            return;

        SelectedUserId = item.UserId;
        SelectedDisplayName = item.DisplayName;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private sealed class MemberItem
    {
        public Guid UserId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }
}
