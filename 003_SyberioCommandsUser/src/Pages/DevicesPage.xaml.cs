/*
 * Fills the devices page each time it loads or is refreshed. It resolves LicenseApiClient, fetches
 * the account devices, identifies this computer through MachineRegistrar, and lets DevicesPicture
 * mark, group and order the rows. Those rows become view records for the XAML lists. Licence
 * seats, offline licences, the last lease check and the installed hosts follow in the same pass,
 * with the offline and host lookups run through Task.Run. Unbinding a seat asks for confirmation,
 * calls the licence API and reloads the whole page on success. Any exception during loading is
 * recorded and shown as a connection error.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Раздел «Устройства»: картина <see cref="DevicesPicture"/> — компьютеры аккаунта с занятыми на
    /// них местами, места лицензий, офлайн-лицензии и AutoCAD этого компьютера. Единственное
    /// действие — отвязка места там, где картина её предлагает.
    /// </summary>
    public partial class DevicesPage : Page
    {
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// Set by each LoadAsync. Unbind_Click uses it and does nothing while it is null.
        /// </summary>
        private LicenseApiClient? _licenseClient;

        public DevicesPage()
        {
            InitializeComponent();
            // Loaded can fire again when the page is shown again, and each time the data is
            // reloaded from scratch.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Content stays hidden until every section has loaded. Any early return leaves only
            // the state control's error visible.
            StateControl.ShowLoading();
            ContentPanel.Visibility = Visibility.Collapsed;
            try
            {
                _licenseClient = AppBootstrapper.TryGetService<LicenseApiClient>();
                if (_licenseClient is null)
                {
                    StateControl.ShowError(Loc["Error_ServerConnectionFailed"]);
                    return;
                }

                var devices = await _licenseClient.GetAccountDevicesAsync();
                if (!devices.IsSuccess || devices.Data is null)
                {
                    StateControl.ShowError(devices.ErrorMessage ?? Loc["Error_ServerConnectionFailed"]);
                    return;
                }

                // Этот компьютер — по идентификатору регистрации; не определился — ни одна строка не «этот».
                Guid? thisMachineId = null;
                // Calls MachineRegistrar.RegisterAsync on every load to get this computer's id. A
                // missing installation client or a failed registration does not stop the load.
                if (AppBootstrapper.TryGetService<InstallationApiClient>() is { } installClient)
                {
                    var machine = await MachineRegistrar.RegisterAsync(installClient);
                    if (machine.IsRegistered)
                        thisMachineId = machine.MachineId;
                }

                // Order matters: rows are built with the this-computer mark, then grouped by same
                // computer, then placed. Placing gives each row its primary or indented position.
                var placed = DevicesPicture.Placed(DevicesPicture.SameComputerGroups(
                    DevicesPicture.DeviceRows(devices.Data, thisMachineId)));
                DeviceList.ItemsSource = placed.Select(ToView).ToList();
                // The empty-list text follows the placed rows, not the raw device list.
                DevicesEmptyText.Visibility = placed.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // Места лицензий — из списка лицензий; не загрузился — раздел пуст, остальное видно.
                var licenses = await _licenseClient.GetUserLicensesAsync();
                // A failed licence request and a null list both become an empty list, so the seats
                // section and the last-check line simply show nothing.
                var licenseList = licenses.IsSuccess ? licenses.Data ?? new List<UserLicenseDto>() : new List<UserLicenseDto>();
                SeatsList.ItemsSource = DevicesPicture.MachinesByLicense(licenseList).Select(ToView).ToList();

                // Taken once and passed to the offline lookup as its reference time.
                var now = DateTime.UtcNow;
                // Runs off the UI thread; the await resumes on the UI thread before ShowOffline
                // touches controls.
                var offline = await Task.Run(() => DevicesPicture.OfflineOnThisComputer(now));
                ShowOffline(offline);
                var lastCheck = DevicesPicture.LastLeaseCheckUtc(licenseList.Select(l => l.LicenseId).ToList());
                // The line is shown only when a last check time exists, and the time is formatted
                // through UntilDate.
                LastCheckText.Text = lastCheck is { } at ? Loc.GetString("Devices_LastCheckFmt", DevicesPicture.UntilDate(at)) : string.Empty;
                LastCheckText.Visibility = lastCheck is null ? Visibility.Collapsed : Visibility.Visible;

                // Installed hosts are read on a worker thread and turned into labels by
                // DevicesPicture before being assigned to the list.
                HostsList.ItemsSource = await Task.Run(() => DevicesPicture.HostLabels(EnvironmentSnapshotCollector.ReadInstalledHosts()));

                StateControl.Hide();
                ContentPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Any exception from any step, not only network failures, ends in the same
                // connection error message.
                FailureFunnel.Record(ex);
                StateControl.ShowError(Loc["Error_ServerConnectionFailed"]);
            }
        }

        private void ShowOffline(DevicesPicture.OfflinePicture offline)
        {
            // Each offline row shows the product name, the end date and the days left in the
            // localized format.
            OfflineList.ItemsSource = offline.Rows
                .Select(r => Loc.GetString("Devices_OfflineUntilFmt", r.ProductName, DevicesPicture.UntilDate(r), r.DaysLeft))
                .ToList();
            // «Ещё не определился» — не то же, что «офлайн-лицензий нет».
            var state = offline.MachineNotIdentifiedYet ? Loc["Devices_MachineNotIdentifiedYet"]
                : offline.Rows.Count == 0 ? Loc["Devices_OfflineNone"]
                : null;
            // State text appears only for the two special cases and is hidden whenever rows exist.
            OfflineStateText.Text = state ?? string.Empty;
            OfflineStateText.Visibility = state is null ? Visibility.Collapsed : Visibility.Visible;
        }

        private static DeviceView ToView(DevicesPicture.PlacedDeviceRow placed)
        {
            var row = placed.Row;
            var details = new List<string>();
            // Only non-blank parts are collected and later joined with " · ". For example, a known
            // OS and last-seen time with no owner give two parts.
            if (!string.IsNullOrWhiteSpace(row.OperatingSystem))
                details.Add(OsName.Display(row.OperatingSystem, Loc["Devices_OsWithBuildFmt"]));
            if (!string.IsNullOrWhiteSpace(row.OwnerDisplayName))
                details.Add(row.OwnerDisplayName!);
            if (row.LastSeenAt is { } seen)
                details.Add(Loc.GetString("Devices_LastSeenFmt", seen.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            // A blank name falls back to the machine id. The same name goes to the binding rows
            // and appears in the unbind confirmation.
            var name = string.IsNullOrWhiteSpace(row.Name) ? row.MachineId.ToString() : row.Name;
            // Secondary identities get a 24-unit left indent while primary rows get none; every
            // row keeps a 6-unit bottom gap.
            return new DeviceView(name, string.Join(" · ", details), row.IsThisComputer,
                new Thickness(placed.IsPrimary ? 0 : 24, 0, 0, 6),
                row.Bindings.Select(b => ToView(b, name)).ToList());
        }

        private static BindingView ToView(DevicesPicture.DeviceBindingRow binding, string machineName)
        {
            // The plan tier is appended only when present; for example, product A with tier B
            // gives "A · B".
            var title = string.IsNullOrWhiteSpace(binding.PlanTier) ? binding.ProductName : binding.ProductName + " · " + binding.PlanTier;
            // Only the Unbind action enables the button. WaitUntil shows the date from which
            // unbinding is allowed, OwnerOnly shows a notice, and any other action shows no text.
            var actionText = binding.Action switch
            {
                DeviceBindingAction.WaitUntil => Loc.GetString("Devices_UnbindFromFmt", DevicesPicture.UntilDate(binding.UnbindAllowedFrom)),
                DeviceBindingAction.OwnerOnly => Loc["Devices_OwnerOnly"],
                _ => string.Empty,
            };
            return new BindingView(binding, machineName, title, actionText, binding.Action == DeviceBindingAction.Unbind);
        }

        /// <summary>
        /// The title shows the product with used and maximum seats. Machine lines add the OS
        /// display when it is known. The truncation note comes from DevicesPicture, with localized
        /// texts looked up through the passed function.
        /// </summary>
        private static SeatsView ToView(DevicesPicture.LicenseMachines group) => new(
            Loc.GetString("Devices_SeatsFmt", group.ProductName, group.UsedMachines, group.MaxSeats),
            group.Machines.Select(m => string.IsNullOrWhiteSpace(m.OperatingSystem)
                ? m.Name
                : m.Name + " · " + OsName.Display(m.OperatingSystem, Loc["Devices_OsWithBuildFmt"])).ToList(),
            DevicesPicture.MachinesTruncatedNote(group, key => Loc[key]));

        /// <summary>
        /// Uses async void to fit the event signature; LoadAsync handles exceptions from its own
        /// steps.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        private async void Unbind_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag holds a BindingView are handled, and only after a load has
            // set the client.
            if (sender is not Button { Tag: BindingView view } button || _licenseClient is null)
                return;
            if (!ThemedMessageDialog.Confirm(
                    string.Format(Loc["License_ConfirmUnbindFmt"], view.MachineName),
                    Loc["License_UnbindMachine"],
                    Window.GetWindow(this)))
                return;

            // Disabled during the request, so the same seat cannot be unbound twice at once.
            button.IsEnabled = false;
            try
            {
                var result = await _licenseClient.UnbindLicenseFromMachineAsync(view.Binding.LicenseId, view.Binding.MachineId);
                if (result.IsSuccess)
                {
                    // Success reloads the whole page, which rebuilds every list, so this button is
                    // not re-enabled.
                    await LoadAsync();
                    return;
                }
                ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"], Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // Recorded under this handler's name before the error dialog is shown.
                FailureFunnel.Record(ex, nameof(Unbind_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            // Reached after a failed response or an exception, so the user can try again.
            button.IsEnabled = true;
        }

        /// <summary>Строка компьютера для шаблона; вторые идентичности компьютера — с отступом.</summary>
        internal sealed record DeviceView(string Name, string Details, bool IsThisComputer, Thickness Indent, IReadOnlyList<BindingView> Bindings);

        /// <summary>Место на компьютере и действие, которое картина для него предлагает.</summary>
        internal sealed record BindingView(DevicesPicture.DeviceBindingRow Binding, string MachineName, string Title, string ActionText, bool CanUnbind);

        /// <summary>Места одной лицензии: заголовок с занятым/всего, компьютеры, заметка об обрезке.</summary>
        internal sealed record SeatsView(string Title, IReadOnlyList<string> Machines, string? Note);
    }
}
