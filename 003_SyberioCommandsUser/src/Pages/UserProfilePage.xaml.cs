/*
 * Shows and edits the signed-in user's profile in a WPF page. On construction it fills the fields
 * from the local user context, then asks the auth client for the server profile. A fresh profile
 * is saved to a per-account offline store under "profile"; when ShouldServeStored allows it after
 * a failed fetch, the stored copy is shown with a dated banner instead. Saving names, uploading an
 * avatar and becoming a developer also go through the auth client, which may be null, so each
 * action checks for it first. ApplyProfile and a successful save both set _currentProfile and
 * refresh the header through UpdateUI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Pages
{
    public partial class UserProfilePage : Page
    {
        /// <summary>
        /// Null when the service could not be resolved. Loading and saving give up in that case,
        /// while BecomeDeveloper_Click resolves it again through the ref.
        /// </summary>
        private AuthApiClient? _authClient;
        /// <summary>
        /// Holds the last profile applied, whether it came from the server, the offline store or a
        /// save response.
        /// </summary>
        private UserProfileInfo? _currentProfile;

        private static LocalizationService Loc => LocalizationService.Instance;

        public UserProfilePage()
        {
            InitializeComponent();
            _authClient = AppBootstrapper.TryGetService<AuthApiClient>();
            // Runs as async void without being awaited, so the constructor returns at once and
            // LoadProfileAsync catches its own exceptions.
            LoadProfileAsync();
        }

        private async void LoadProfileAsync()
        {
            // Hidden first so a banner from an earlier load does not stay up after a fresh server
            // fetch succeeds.
            StoredDataBanner.Visibility = Visibility.Collapsed;
            try
            {
                // Fills the page from local data before the network call so something is shown
                // right away; ApplyProfile later overwrites these values.
                LoadFromLocalContext();
                if (_authClient == null)
                    return;
                var viewStore = OfflineViewStore.ForCurrentAccount(LoggerFactory.Default.CreateLogger("UserProfilePage"));
                var result = await _authClient.GetProfileAsync();
                if (result.IsSuccess && result.Profile != null)
                {
                    viewStore.Save("profile", result.Profile);
                    ApplyProfile(result.Profile);
                }
                else if (OfflineViewStore.ShouldServeStored(result.IsSuccess, result.ErrorCode))
                {
                    var stored = viewStore.Load<UserProfileInfo>("profile");
                    // Null here means nothing was saved for this account, and the page keeps the
                    // local-context values.
                    if (stored?.Value != null)
                    {
                        ApplyProfile(stored.Value);
                        ShowStoredDataBanner(stored.SavedAt);
                    }
                }

                UpdateBecomeDeveloperVisibility();
            }
            catch (Exception ex)
            {
                // Failures are recorded and logged only, so the user sees no notification and the
                // page keeps whatever it had already filled.
                FailureFunnel.Record(ex, "LoadProfileAsync");
                LoggerFactory.Default.CreateLogger("UserProfilePage").Warning($"Error loading profile: {ex.Message}");
            }
        }

        private void ApplyProfile(UserProfileInfo profile)
        {
            _currentProfile = profile;
            UpdateUI(profile);
            ProfileSecuritySection.ApplyTwoFactorState(profile.TwoFactorEnabled);
        }

        private void ShowStoredDataBanner(DateTime savedAtUtc)
        {
            // SavedAt is converted to local time before formatting, e.g. 5 March 2024 14:07 local
            // time appears as "05.03.2024 14:07".
            StoredDataText.Text = string.Format(Loc["Panel_StoredDataFromFmt"], savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            StoredDataBanner.Visibility = Visibility.Visible;
        }

        private void LoadFromLocalContext()
        {
            var context = CurrentUserContext.Current;
            if (context.IsAuthenticated)
            {
                // Splits on the first space into at most two parts: "Anna Maria Lee" gives first
                // name "Anna" and last name "Maria Lee". A null name becomes "", which splits into
                // one empty part.
                var parts = (context.DisplayName ?? "").Split(new[] { ' ' }, 2);
                FirstNameBox.Text = parts.Length > 0 ? parts[0] : "";
                LastNameBox.Text = parts.Length > 1 ? parts[1] : "";
                EmailBox.Text = context.Email ?? "";

                UserNameText.Text = context.DisplayName ?? context.Email ?? Loc["Role_User"];
                UserEmailText.Text = context.Email ?? "";
                UserInitials.Text = GetInitials(context.DisplayName, context.Email);
                MemberSinceText.Text = Loc["Subscription_IxveLorMember"];
            }
        }

        private void UpdateUI(UserProfileInfo profile)
        {
            // Invoke runs the update on the UI thread even if the awaiting caller resumed on
            // another thread.
            Dispatcher.Invoke(() =>
            {
                FirstNameBox.Text = profile.FirstName ?? "";
                LastNameBox.Text = profile.LastName ?? "";
                EmailBox.Text = profile.Email;

                // A null DisplayName is rebuilt from first and last names. If both are null, "
                // ".Trim() is "", and the email is used; a whitespace DisplayName also falls back
                // to the email.
                var displayName = profile.DisplayName ?? (profile.FirstName + " " + profile.LastName).Trim();
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = profile.Email;
                UserNameText.Text = displayName;
                UserEmailText.Text = profile.Email;
                UserInitials.Text = GetInitials(displayName, profile.Email);
                MemberSinceText.Text = string.Format(Loc["Profile_UchastnikSFmt"], PageHelpers.FormatDate(profile.CreatedAt.ToLocalTime(), false));
            });
        }

        private static string GetInitials(string? displayName, string? email)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                var parts = displayName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return $"{parts[0][0]}{parts[1][0]}".ToUpper();
                if (parts.Length == 1 && parts[0].Length >= 2)
                    return parts[0].Substring(0, 2).ToUpper();
                if (parts.Length == 1)
                    return parts[0][0].ToString().ToUpper();
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                var local = email.Split('@')[0];
                return local.Length < 2 ? local.ToUpper() : local.Substring(0, 2).ToUpper();
            }
            return "U";
        }

        private void EditProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the edit card. While it is open the button reads Cancel, and closing it does
            // not restore the text boxes.
            var isEditing = EditProfileCard.Visibility != Visibility.Visible;
            EditProfileCard.Visibility = isEditing ? Visibility.Visible : Visibility.Collapsed;
            EditProfileButton.Content = Loc[isEditing ? "Common_Cancel" : "Profile_EditAction"];
        }

        private async void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_authClient == null)
            {
                NotificationService.Instance.ShowError(Loc["Error_ServiceUnavailable"]);
                return;
            }

            try
            {
                var firstName = FirstNameBox.Text.Trim();
                var lastName = LastNameBox.Text.Trim();
                var displayName = (firstName + " " + lastName).Trim();

                // A fully blank name is allowed and sent as is. Otherwise the joined name must be
                // 3 to 50 characters: "Al" alone has length 2 and is rejected, while "Al B" has
                // length 4 and passes.
                if (!string.IsNullOrEmpty(displayName) && (displayName.Length < 3 || displayName.Length > 50))
                {
                    NotificationService.Instance.ShowWarning(Loc["Validation_NameLength"]);
                    return;
                }

                var result = await _authClient.UpdateProfileAsync(firstName, lastName, displayName);
                if (result.IsSuccess && result.Profile != null)
                {
                    _currentProfile = result.Profile;
                    UpdateUI(result.Profile);

                    // The local context gets the name typed here, not the DisplayName in the
                    // server response.
                    CurrentUserContext.Current.SetDisplayName(displayName);

                    // Closes the editor and resets the label so the toggle in
                    // EditProfileButton_Click stays in step.
                    EditProfileCard.Visibility = Visibility.Collapsed;
                    EditProfileButton.Content = Loc["Profile_EditAction"];
                    NotificationService.Instance.ShowSuccess(Loc["Notify_ProfileSaved"]);
                }
                else
                {
                    NotificationService.Instance.ShowError(result.ErrorMessage ?? Loc["Error_SaveProfileFailed"]);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "SaveProfile_Click");
                NotificationService.Instance.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
            }
        }

        private void Avatar_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc["Profile_SelectAvatarImage"],
                Filter = Loc["Common_ImageFileFilter"]
            };

            // ShowDialog returns bool?, so a closed or cancelled dialog (false or null) uploads
            // nothing.
            if (dialog.ShowDialog() == true)
            {
                UploadAvatarAsync(dialog.FileName);
            }
        }

        private async void UploadAvatarAsync(string filePath)
        {
            try
            {
                // Resolves the service anew here instead of using _authClient.
                var authClient = AppBootstrapper.TryGetService<AuthApiClient>();
                if (authClient == null)
                {
                    NotificationService.Instance.ShowWarning(Loc["Error_AuthServiceUnavailable"]);
                    return;
                }

                NotificationService.Instance.ShowInfo(Loc["Profile_UploadingAvatar"]);
                var result = await authClient.UploadAvatarAsync(filePath);

                // A successful upload only shows a notification; the initials and the profile on
                // the page are not refreshed.
                if (result.IsSuccess)
                {
                    NotificationService.Instance.ShowSuccess(Loc["Notify_AvatarUpdated"]);
                }
                else
                {
                    NotificationService.Instance.ShowError(result.ErrorMessage ?? Loc["Error_AvatarUploadFailed"]);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "UploadAvatarAsync");
                NotificationService.Instance.ShowError(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
            }
        }

        private void UpdateBecomeDeveloperVisibility()
        {
            // The user counts as a developer when the current user has a StudioId. A null client
            // or null user leaves the card visible.
            var isDeveloper = _authClient?.CurrentUser?.StudioId != null;
            BecomeDeveloperCard.Visibility = isDeveloper ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void BecomeDeveloper_Click(object sender, RoutedEventArgs e)
        {
            // ReResolveIfNull may assign _authClient through the ref, and it returns null only
            // when the service is still unavailable.
            if (AppBootstrapper.ReResolveIfNull(ref _authClient) == null)
            {
                NotificationService.Instance.ShowError(Loc["Error_ServiceUnavailable"]);
                return;
            }

            var studioName = PromptForStudioName();
            // A cancelled dialog or a blank name ends the action without a message.
            if (string.IsNullOrWhiteSpace(studioName))
                return;

            try
            {
                // Not null at this point because of the re-resolve check above.
                var result = await _authClient!.BecomeDeveloperAsync(studioName);
                if (result.IsSuccess)
                {
                    NotificationService.Instance.ShowSuccess(Loc["Auth_BecomeDeveloperSuccess"]);
                    BecomeDeveloperCard.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // The ALREADY_DEVELOPER code gets its own localized text instead of the server
                    // message.
                    var msg = result.ErrorCode == "ALREADY_DEVELOPER"
                        ? Loc["Auth_AlreadyDeveloper"]
                        : (result.ErrorMessage ?? Loc["Auth_BecomeDeveloperFailed"]);
                    NotificationService.Instance.ShowError(msg);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "BecomeDeveloper_Click");
                NotificationService.Instance.ShowError(string.Format(Loc["Common_ErrorFormat"], ex.Message));
            }
        }

        private string? PromptForStudioName()
        {
            var dialog = new InputDialog(Loc["Auth_EnterStudioNamePrompt"], Loc["Auth_BecomeDeveloper"], "");
            // Returns null when the dialog is cancelled, which the caller treats like a blank
            // name.
            return dialog.ShowDialog() == true ? dialog.ResponseText : null;
        }
    }
}
