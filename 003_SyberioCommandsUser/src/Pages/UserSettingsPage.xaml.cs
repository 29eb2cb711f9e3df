using System;
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Syberio.Commands.User.Dialogs;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Installation.Integrity;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Serialization;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.SharedSettings;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.ViewModels;
using InfraConfigStorage = IxveLor.Infrastructure.Configuration.ConfigurationManager;
using InfraSettingsStorage = IxveLor.Infrastructure.Configuration.UserSettingsStorage;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Страница настроек приложения
    /// </summary>
    public partial class UserSettingsPage : Page
    {
        /// <summary>Логгер, с которого литер (LGC-XXXX) сопоставится с каталогом ошибок.</summary>
        private static ILogger Log() => LoggerFactory.Default.CreateLogger("UserSettingsPage");

        /// <summary>Сервис локализации</summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        private AuthApiClient? _authClient;
        private UserSettings _settings;
        //Управление оферт в настройках.
        private readonly AgreementsViewModel? _agreements;
        private bool _acadScanBusy;
        private Guid _repairProductCode = Guid.Empty;
        private bool _isLoading = true;

        public UserSettingsPage()
        {
            InitializeComponent();

            //AuthApiClient — клиент HTTP-сервисов, а не сервис, и в
            //ServiceRegistration его нет; раньше здесь падал NRE ниже, по первому
            //обращению. Разрешается по типу, как в коде вне Infrastructure.
            _authClient = AppBootstrapper.TryGetService<AuthApiClient>();
            _settings = InfraSettingsStorage.Instance.GetSettings();

            // LoadSettings runs with _isLoading still true, so every Checked/SelectionChanged
            // raised while controls are filled returns early and writes nothing.
            LoadSettings();

            //Офертная навигация профиля считает, пока здесь нечего отметить.
            _isLoading = false;

            //Раздел «Грифы и настройки» — общий ViewModel на две оболочки
            //(исходник продукта Telemetry/Sections.cs). SyncServices
            //(v0.33.11) обязаны синкать грифы сразу по старту — до LoadAsync ниже,
            //чтобы первый показ не висел пустым при сохранённой сессии
            //(обещание первого показа).
            _agreements = new AgreementsViewModel(
                AppBootstrapper.TryGetService<AgreementsApiClient>(),
                AppBootstrapper.TryGetService<AgreementSyncService>());
            AgreementsStudioList.ItemsSource = _agreements.Studios;
            // Fire-and-forget: the constructor cannot await. LoadAgreementsAsync refreshes the
            // section in finally, so the visibility flags update even if loading throws.
            _ = LoadAgreementsAsync();
            Loaded += (_, _) => FollowAgreementsCulture(true);
            Unloaded += (_, _) => FollowAgreementsCulture(false);
        }

        //v0.33.14: подпись грифа пишет LegalCatalog в текущей культуре,
        //страница — первая из открываемых, её слой к этому моменту ещё не
        //применён; переключение языка пересобирает разделы, но не матчи.
        private void FollowAgreementsCulture(bool follow)
        {
            // Always unsubscribes first so repeated Loaded events never add the handler twice;
            // Unloaded only unsubscribes, so a hidden page does not keep reacting to language
            // changes.
            Loc.CultureChanged -= OnAgreementsCultureChanged;
            if (follow)
                Loc.CultureChanged += OnAgreementsCultureChanged;
        }

        private void OnAgreementsCultureChanged(object? sender, EventArgs e)
            => _agreements?.RefreshLocalizedTexts();

        private async Task LoadAgreementsAsync()
        {
            if (_agreements is null)
                return;
            // No catch here: an exception from LoadAsync escapes the discarded task after the
            // section is refreshed.
            try { await _agreements.LoadAsync(); }
            finally { RefreshAgreementsSection(); }
        }

        //v0.33.15: показ «Не входили» — из ModelView/Sections.cs.
        private void RefreshAgreementsSection()
        {
            if (_agreements is null)
                return;
            // "Not signed in" is shown only when there is no error, so an error message is never
            // paired with a sign-in prompt.
            SetVisibility(AgreementsNotSignedInText, !_agreements.IsSignedIn && _agreements.ErrorMessage is null);
            SetVisibility(AgreementsEmptyText, _agreements.ShowEmpty);
            SetVisibility(AgreementsStudioList, _agreements.HasData);
            AgreementsErrorText.Text = _agreements.ErrorMessage;
            SetVisibility(AgreementsErrorText, _agreements.ErrorMessage is not null);
        }

        private static void SetVisibility(UIElement element, bool visible)
            => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        //v0.33.16: дубликат ProfileTelemetryToggle_Changed без
        //боковых эффектов; дубликаты оферт и телеметрии в настройках не
        //подписывают (решение v0.32.17).
        private async void AgreementsTelemetryToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Also ignores Checked/Unchecked raised while the template binding first sets
            // IsChecked, and while _isLoading is held during construction.
            if (_agreements is null || _isLoading)
                return;
            if (sender is not CheckBox box || box.DataContext is not AgreementStudioRow row)
                return;
            // The binding is OneWay, so the row still holds the pre-click value. If the box
            // already matches it, the event came from the binding (for example after a refresh),
            // not from the user, and no request is sent.
            var target = row.IsTelemetryGranted;
            if (box.IsChecked == target)
                return;
            try
            {
                // Asks for the opposite of the row's current value, not the box's value, so a
                // rejected request leaves the row unchanged and the refresh below shows the real
                // state.
                await _agreements.ToggleTelemetryAsync(row, !target);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
            }
            finally
            {
                // Runs even after a failure so error and empty texts follow whatever the view
                // model ended up with.
                RefreshAgreementsSection();
            }
        }

        private void LoadSettings()
        {
            var config = InfraConfigStorage.Instance.Configuration;

            // Загрузка настроек
            ApiServerBox.Text = config.ApiBaseUrl;

            // Загрузка темы
            var currentTheme = _settings.Theme switch
            {
                AppTheme.System => AppTheme.System,
                AppTheme.Light => AppTheme.Light,
                _ => AppTheme.Dark
            };

            ThemeLightButton.IsChecked = currentTheme == AppTheme.Light;
            ThemeDarkButton.IsChecked = currentTheme == AppTheme.Dark;
            ThemeSystemButton.IsChecked = currentTheme == AppTheme.System;

            // Загрузка языка
            var currentLanguage = _settings.Language == AppLanguage.English
                ? AppLanguage.English
                : AppLanguage.Russian;

            LanguageRussianButton.IsChecked = currentLanguage == AppLanguage.Russian;
            LanguageEnglishButton.IsChecked = currentLanguage == AppLanguage.English;

            // Загрузка уведомлений
            NotificationsCheckBox.IsChecked = _settings.NotificationsEnabled;

            // Загрузка тихой установки MSI
            SilentMsiCheckBox.IsChecked = _settings.SilentMsiInstall;

            // Проверка обновлений
            AutoCheckUpdatesCheckBox.IsChecked = _settings.AutoCheckUpdates;
            // Канал обновлений панели
            UpdateChannelComboBox.SelectedIndex = UpdateChannelSelection.ToSelection(
                UpdateSettingsStorage.Load().Channel);
            // Called again after the API dialog closes, so the scan section is also re-read then,
            // not only the config fields.
            RefreshAcadScanSection();
        }

        private void RefreshAcadScanSection()
        {
            var presentation = AcadScanPresentation.From(
                AcadProgramDataScan.Read(),
                AcadScanUserChoiceReader.Read(),
                code => Loc.GetString("Settings_AcadScan_UnknownVersion", code),
                DescribeBlockedProduct);

            // A null ToggleChecked means the state cannot be called on or off; three-state mode
            // lets the box show that as indeterminate instead of unchecked.
            AcadScanCheckBox.IsThreeState = !presentation.ToggleChecked.HasValue;
            AcadScanCheckBox.IsChecked = presentation.ToggleChecked;
            AcadScanStatusText.Text = presentation.VersionsArgument == null
                ? Loc.GetString(presentation.StatusLocKey)
                : Loc.GetString(presentation.StatusLocKey, presentation.VersionsArgument);
            // The toggle works only when the presentation says a change means something and the
            // writer script can be found; otherwise it stays visible but disabled.
            AcadScanCheckBox.IsEnabled = presentation.ToggleMeaningful && AcadScanWriter.FindScript() != null;
        }

        private static string DescribeBlockedProduct(AcadProgramDataScan.BlockedProduct product)
            => product.Reason switch
            {
                VerticalBlockReason.TemplatesDiffer => string.Format(Loc["Settings_AcadScan_BlockedTemplatesDifferFmt"], product.DisplayName),
                VerticalBlockReason.NoTemplate => string.Format(Loc["Settings_AcadScan_BlockedNoTemplateFmt"], product.DisplayName),
                VerticalBlockReason.WriteFailed => string.Format(Loc["Settings_AcadScan_BlockedWriteFailedFmt"], product.DisplayName),
                _ => product.DisplayName
            };

        private void SaveSettings()
        {
            // Guard on top of the callers' own checks, so no path saves during construction or a
            // rollback.
            if (_isLoading) return;

            try
            {
                InfraSettingsStorage.Instance.SaveSettings(_settings);
                NotificationService.Instance.ShowSuccess(Loc["Settings_Saved"], 3000);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                NotificationService.Instance.ShowError(Loc.GetString("Settings_SaveError", ex.Message), 5000);
            }
        }

        private void ThemeSegment_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            // Unknown or missing tags fall back to Dark. The theme is applied right away and saved
            // like every other setting, so the start applies it again.
            _settings.Theme = (sender as RadioButton)?.Tag?.ToString() switch
            {
                "Light" => AppTheme.Light,
                "System" => AppTheme.System,
                _ => AppTheme.Dark
            };

            IxveLor.Infrastructure.Wpf.ThemeService.Instance.SwitchTheme(_settings.Theme);
            SaveSettings();
        }

        private void LanguageSegment_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            _settings.Language = (sender as RadioButton)?.Tag?.ToString() switch
            {
                "English" => AppLanguage.English,
                _ => AppLanguage.Russian
            };

            // Saves before switching culture, so the "saved" notice uses the old language and the
            // "language changed" notice below uses the new one.
            SaveSettings();

            var newCulture = _settings.Language == AppLanguage.English ? "en-US" : "ru-RU";
            AppBootstrapper.TryGetService<LocalizationService>()?.SetCulture(newCulture);
            //Зеркало культуры C#-словарей — участник в db2 синк
            //(best-effort, без входа noop); профиль в обеих оболочках сам сверит
            //db2 культуру при открытии — @Common.SessionActor в SPA.
            _ = AppBootstrapper.TryGetService<AuthService>()?.SyncParticipantLanguageAsync(new System.Globalization.CultureInfo(newCulture));

            NotificationService.Instance.ShowInfo(LocalizationService.Instance["Settings_LanguageChanged"], 3000);
        }

        private void NotificationsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            // IsChecked is null only for a three-state box; null counts as enabled here and in the
            // two handlers below.
            _settings.NotificationsEnabled = NotificationsCheckBox.IsChecked ?? true;
            SaveSettings();
        }

        private void SilentMsiCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            var silentMode = SilentMsiCheckBox.IsChecked ?? true;
            _settings.SilentMsiInstall = silentMode;
            SaveSettings();

            // Обновляем режим в сервисе
            var msiService = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.Msi.MsiInstallationService>();
            if (msiService != null)
            {
                // The running installer service is updated in place, so the new mode applies
                // without a restart; if the service is not registered only the stored setting
                // changes.
                msiService.SilentMode = silentMode;
            }
        }

        private void AutoCheckUpdatesCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            _settings.AutoCheckUpdates = AutoCheckUpdatesCheckBox.IsChecked ?? true;
            SaveSettings();
        }

        /// <summary>Канал обновлений панели выбран в настройках.</summary>
        private void UpdateChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;

            var channel = UpdateChannelSelection.FromSelection(UpdateChannelComboBox.SelectedIndex);
            // A null channel means the index maps to no known channel (for example -1 after a
            // reset); nothing is written.
            if (channel == null) return;

            if (UpdateChannelSelection.Apply(UpdateChannelComboBox.SelectedIndex))
            {
                NotificationService.Instance.ShowInfo(Loc["Settings_UpdateChannelChanged"], 3000);
            }
            else
            {
                // Файл не записался — показываем канал, который реально в силе. _isLoading
                // гасит повторный обработчик от этой же возни с выбором.
                _isLoading = true;
                try
                {
                    // RemovedItems holds the item that was selected before this change; its index
                    // restores the display. With nothing removed (no prior selection) the box is
                    // cleared to -1.
                    UpdateChannelComboBox.SelectedIndex = e.RemovedItems.Count > 0
                        ? UpdateChannelComboBox.Items.IndexOf(e.RemovedItems[0])
                        : -1;
                }
                finally
                {
                    _isLoading = false;
                }
                NotificationService.Instance.ShowWarning(Loc["Settings_UpdateChannelSaveFailed"], 4000);
            }
        }

        /// <summary>
        /// Переключатель сисвара ACADPLUGIN.
        /// На время записи выключатель блокируется.
        /// </summary>
        private async void AcadScanCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: RefreshAcadScanSection sets IsChecked (and may switch to
            // three-state), which raises Checked/Unchecked again; _acadScanBusy stops that from
            // starting a second write while one is in flight.
            if (_isLoading || _acadScanBusy) return;

            _acadScanBusy = true;
            AcadScanCheckBox.IsEnabled = false;
            try
            {
                var outcome = await AcadScanWriter.RunAsync(AcadScanCheckBox.IsChecked ?? false);
                if (outcome is not (AcadScanWriteOutcome.Applied
                    or AcadScanWriteOutcome.Disabled
                    or AcadScanWriteOutcome.ElevationRefused))
                {
                    ReportAcadScanFailure(outcome);
                }
            }
            finally
            {
                //RefreshAcadScanSection жмёт IsEnabled по той же обязательной проверке
                _acadScanBusy = false;
                // The busy flag is cleared before the refresh so the toggle state it restores does
                // not count as a user action; the refresh also recomputes IsEnabled, undoing the
                // lock set above.
                RefreshAcadScanSection();
            }
        }

        /// <summary>Уведомление об отказе записи — отдельным хэндлером.</summary>
        private static void ReportAcadScanFailure(AcadScanWriteOutcome outcome)
        {
            var key = outcome == AcadScanWriteOutcome.NothingToWrite
                ? "Settings_AcadScan_NoTargetAtWrite"
                : "Settings_AcadScan_WriteFailed";
            NotificationService.Instance.ShowError(Loc.GetString(key), 5000);
        }

        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            var checker = IxveLor.Infrastructure.DependencyInjection.ServiceContainer.Global.TryResolve<AppUpdateChecker>();
            //False-success: раньше нет AppUpdateChecker кнопка молча
            //ничего не делала; пишем warning в Logger, чтобы диагностика видела факт.
            if (checker == null)
            {
                Log().Warning("CheckUpdatesButton_Click: AppUpdateChecker не разрешился — нажатие молча ничего не сделало.");
                return;
            }

            CheckUpdatesButton.IsEnabled = false;
            // The original content is kept and restored in finally so the button always gets back
            // its label and enabled state, even if the check throws.
            var originalContent = CheckUpdatesButton.Content;
            CheckUpdatesButton.Content = LocalizationService.Instance.GetString("Settings_CheckingForUpdates");

            try
            {
                await checker.CheckNowAsync();
            }
            finally
            {
                CheckUpdatesButton.Content = originalContent;
                CheckUpdatesButton.IsEnabled = true;
            }
        }

        private void ConfigureApi_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ApiSettingsDialog();
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                //адрес мог вернуться сервером/программой — окно переразмещается то же
                var owner = Window.GetWindow(this);
                if (owner is not null)
                    ShellWindow.ApplyClientEnvironment(owner);
                LoadSettings();
                NotificationService.Instance.ShowSuccess(Loc["Settings_ApiSaved"], 3000);
            }
        }

        private void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageDialog.Show(
                Loc["Settings_ClearCacheConfirm"],
                Loc["Settings_ClearCacheTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                null,
                dangerous: false) == MessageBoxResult.Yes)
            {
                try
                {
                    var cachePath = SharedPaths.CacheDirectoryPath;
                    if (Directory.Exists(cachePath))
                    {
                        // Recursive delete removes the whole cache folder; a missing folder still
                        // counts as cleared.
                        Directory.Delete(cachePath, true);
                    }

                    NotificationService.Instance.ShowSuccess(Loc["Settings_CacheCleared"], 3000);
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                    NotificationService.Instance.ShowError(Loc.GetString("Settings_CacheClearError", ex.Message), 5000);
                }
            }
        }

        private async void ExportData_Click(object sender, RoutedEventArgs e)
        {
            if (_authClient is null)
            {
                //Не NRE, а досягаемое предупреждение, если AuthApiClient
                //не разрешился (раньше падало по _authClient!).
                NotificationService.Instance.ShowError(Loc["Common_ServiceUnavailable"], 5000);
                return;
            }
            try
            {
                NotificationService.Instance.ShowInfo(Loc["Common_ExportingData"], 3000);
                var result = await _authClient.ExportDataAsync();
                // Success without ExportInfo is treated like a failure case but shows no message
                // here, since only the else branch notifies.
                if (result.IsSuccess && result.ExportInfo != null)
                {
                    var saveFileDialog = new SaveFileDialog
                    {
                        Filter = Loc["Common_JsonFilter"],
                        FileName = $"ixvelor_export_{DateTime.Now:yyyyMMdd}.json",
                        Title = Loc["Common_SaveExportTitle"]
                    };
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        // Only the Data part is written; closing the save dialog discards the
                        // export without a notice.
                        var json = JsonSerializer.Serialize(result.ExportInfo.Data, InfrastructureJsonOptions.Indented);
                        File.WriteAllText(saveFileDialog.FileName, json);
                        NotificationService.Instance.ShowSuccess(Loc["Common_DataExported"], 3000);
                    }
                }
                else
                {
                    NotificationService.Instance.ShowError(result.ErrorMessage ?? Loc["Common_ExportError"], 5000);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                NotificationService.Instance.ShowError(Loc.GetString("Common_GenericError", ex.Message), 5000);
            }
        }

        private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            //РФ ст. 14 152-ФЗ: удаление учётной записи участником.
            var dialog = new DeleteAccountDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true && dialog.IsDeleted)
            {
                //Сервер уже сохранил, ИД клиента разорвать до выхода
                await SessionExit.LogoutAfterAccountDeletedAsync();
                NotificationService.Instance.ShowInfo(Loc["Settings_AccountDeleted"], 3000);
                Window.GetWindow(this)?.Close();
            }
        }

        //SPA Settings.tsx: целостность установки — только явная
        //проверка, без сетевих запросов и без выходов; восстановление требует
        //файлы, иначе предлагается обновление полным установщиком.
        private async void CheckInstallationButton_Click(object sender, RoutedEventArgs e)
        {
            CheckInstallationButton.IsEnabled = false;
            //Предложения прогона — на интервале свежей проверки; до
            //сравнения ничего нет, кнопка появляется с вердиктом.
            HideRepairOffer();
            ShowIntegrityText("Integrity_Checking");
            try
            {
                var log = Log();
                // Inspect runs on a worker thread so the page stays responsive; the logger is
                // captured first and passed in.
                var inspection = await Task.Run(() => InstallationInspector.Inspect(log));
                _repairProductCode = inspection.RepairProductCode;
                var offer = InstallationIntegrityMessageFactory.ForExplicitCheck(inspection.Report);
                ShowIntegrityText(offer.TitleKey);
                //Своего пакета нет (серверной скачки ещё нет) — только
                //совет полного установщика, без кнопки.
                if (offer.OfferRepair)
                {
                    RepairInstallationButton.Visibility = Visibility.Visible;
                    IntegrityRepairHintText.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log().Error("LGC-1135: проверка целостности установки не выполнена.", ex);
                // A failed check clears the product code, so a repair button still showing from
                // before refuses to run.
                _repairProductCode = Guid.Empty;
                ShowIntegrityText("Integrity_Incomplete");
            }
            finally
            {
                CheckInstallationButton.IsEnabled = true;
            }
        }

        //Прогон обслуживания — источник по порядку проверки RepairSource
        //(свой, исходное расположение, серверная скачка v0.34.37).
        private async void RepairInstallationButton_Click(object sender, RoutedEventArgs e)
        {
            // The code is copied before the first await; a check finishing meanwhile cannot change
            // which product is repaired.
            var productCode = _repairProductCode;
            if (productCode == Guid.Empty)
            {
                ShowIntegrityText("Integrity_RepairUnavailable");
                HideRepairOffer();
                return;
            }
            RepairInstallationButton.IsEnabled = false;
            CheckInstallationButton.IsEnabled = false;
            try
            {
                var repair = new InstallationRepair(new MsiexecRepairRunner(), AutoCadPresence.IsRunning);
                string? package = null;
                var msi = new MsiInstallerQuery();
                // Looks for the installer's stored source first; download is tried only if that is
                // missing. Passing package = null means the stored source is used.
                var storedAvailable = await Task.Run(() => RepairSource.IsAvailable(msi, productCode, File.Exists));
                if (!storedAvailable)
                {
                    ShowIntegrityText("Integrity_RepairFetchingSource");
                    var download = await FetchRepairPackageAsync(msi, productCode);
                    if (download.Path == null)
                    {
                        Log().Warning($"LGC-1501: исходный пакет пропал, свой скачать не удалось — {download.Refusal}");
                        ShowIntegrityText(InstallationRepairText.KeyFor(InstallationRepairOutcome.SourceMissing));
                        // Returning here still runs finally, which re-enables both buttons.
                        return;
                    }
                    package = download.Path;
                }
                var outcome = await Task.Run(() => repair.Start(productCode, package));
                Log().Info($"LGC-1135: починка установки — {outcome}.");
                ShowIntegrityText(InstallationRepairText.KeyFor(outcome));
                //Запуск — последний шаг старого экземпляра; собака держит
                //окно видимым через всю трёхминутку прогона (троекратный барабан,
                //диалоги «не удалось обновить»); после запуска даём прочитать итог
                //и закрываемся — иначе собака переподнимает панель.
                if (outcome == InstallationRepairOutcome.Started)
                {
                    HideRepairOffer();
                    // Gives the user time to read the "started" result before the whole
                    // application shuts down.
                    await Task.Delay(RepairNoticeDelay);
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Log().Error("LGC-1135: починка установки не запустилась.", ex);
                ShowIntegrityText("Integrity_RepairFailed");
            }
            finally
            {
                RepairInstallationButton.IsEnabled = true;
                CheckInstallationButton.IsEnabled = true;
            }
        }

        //v0.34.41: своего пакета нет — скачать версию, стоящую на
        //компьютере, по серверу и хэшу PackageHash; та же цепочка, что проверка
        //обновления (сервер, зеркало, канал, сверка, пополнение), маркера «это
        //установщик» не требует — нужный файл тот же. Раскладка новее установки —
        //цепочка игнорирует, она вне текущей версии.
        private static Task<RepairPackageDownload> FetchRepairPackageAsync(MsiInstallerQuery msi, Guid productCode)
        {
            //текущая раскладка переплавляется из зеркала другой — намеренно.
            var options = new UpdatePackageOptions { RejectDowngradeOverride = false };
            // The license key is added only when a client is resolved from SdkHost; otherwise the
            // download runs without ApiKey.
            if (SdkHost.Services?.GetService(typeof(AuthApiClient)) is AuthApiClient client)
                options.ApiKey = client.GetLicenseKeyForOperations();
            return InstallationRepair.FetchPackageAsync(msi, productCode, options);
        }

        //Короткий прогон с едва заметной задержкой — обычная проверка
        //мелькает, короткая для читателя; короткий — не короче, чем мелькнёт.
        private static readonly TimeSpan RepairNoticeDelay = TimeSpan.FromSeconds(2);

        private void ShowIntegrityText(string key)
        {
            IntegrityResultText.Text = Loc.GetString(key);
            IntegrityResultText.Visibility = Visibility.Visible;
        }

        //Кнопка восстановления появляется только когда предложение к
        //действию истинно, короткая подсказка — только пока она так.
        private void HideRepairOffer()
        {
            RepairInstallationButton.Visibility = Visibility.Collapsed;
            IntegrityRepairHintText.Visibility = Visibility.Collapsed;
        }

    }
}
