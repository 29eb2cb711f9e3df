/*
 * Runs the main window of the user client: it picks a route, builds the matching page into
 * ContentFrame, and keeps the header, left navigation, section tabs, search, notification bell,
 * account panel, updates badge, email-confirmation banner and offline indicator in line with that
 * route and with the sign-in state. Almost every navigation path goes through ApplyRoute, which
 * gates routes behind sign-in, sets the title and shell chrome, loads the page and then syncs the
 * nav selection. Product deep links that arrive while signed out are parked in the Pending*
 * properties and replayed by OnLoginSuccessful. Singleton events for culture, connectivity,
 * session expiry and permissions are subscribed in the constructor, and each one is detached again
 * on Closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxveLor.Infrastructure.Security;
namespace Syberio.Commands.User {
    public partial class UserWindow : Window {
        /// <summary>
        /// A logger is requested from the default factory on every call rather than held in a
        /// field, so every log line goes through the category "UserWindow".
        /// </summary>
        private static IxveLor.Infrastructure.Logging.ILogger Log() => IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserWindow");
        private IxveLor.Infrastructure.Wpf.ShellSearchIndex _shellSearch;
        public IxveLor.Infrastructure.Wpf.ShellSearchIndex ShellSearch => _shellSearch;
        private IxveLor.Infrastructure.Wpf.Bell.NotificationFeed _bellFeed;
        private IxveLor.Infrastructure.Wpf.Bell.BellPoller _bellPoller;
        /// <summary>
        /// Account id that the bell feed was last reset for; it lets OnBellAccountMaybeChanged skip
        /// resets when PermissionsChanged fires but the account stayed the same.
        /// </summary>
        private Guid? _bellAccountId;
        /// <summary>
        /// Set by SelectNavItem while it changes IsChecked on the nav buttons, so the Checked
        /// events raised by those changes are not taken as user navigation.
        /// </summary>
        private bool _isNavigating;
        /// <summary>
        /// Accounts returned by the last successful GetMyAccountsAsync; null or empty means the
        /// list has not been loaded, and ApplyConnectivityToShell retries the load in that case.
        /// </summary>
        private IxveLor.Infrastructure.ApiClient.UserAccountInfo[] _userAccounts;
        private IxveLor.Infrastructure.ApiClient.UserAccountInfo _currentAccount;
        private readonly IxveLor.Infrastructure.ApiClient.AuthApiClient _authClient;
        /// <summary>
        /// Created lazily by UpdateEmailConfirmBanner, and only when an auth client exists; every
        /// email-confirmation handler returns early while it is null.
        /// </summary>
        private IxveLor.Infrastructure.Wpf.ViewModels.EmailConfirmationViewModel _emailConfirmation;
        private System.Windows.Threading.DispatcherTimer _emailResendTimer;
        /// <summary>
        /// Holds the XAML binding of the resend button caption. It is captured before the countdown
        /// text overwrites Content, because setting a local value replaces the binding.
        /// </summary>
        private System.Windows.Data.BindingBase _emailResendCaptionBinding;
        private IxveLor.Infrastructure.ApiClient.IxveLorApiClient _sessionApiClient;
        /// <summary>
        /// Set when the server rejected a token refresh; CreateLoginPage reads it once to show the
        /// expired-session notice and then clears it.
        /// </summary>
        private bool _pendingSessionExpiredNotice;
        /// <summary>
        /// Product to open when the ProductDetail route loads. The id stays set after use, so a
        /// refresh reopens the same product, but the section is consumed once.
        /// </summary>
        private Guid? _productDetailId;
        private string _productDetailSection;
        private Guid? _licenseDetailId;
        /// <summary>
        /// Last computed updates-badge result, kept so that a culture change can redraw the badge
        /// text without asking the server again.
        /// </summary>
        private IxveLor.Infrastructure.Wpf.NotificationBadgeOutcome? _lastBadgeOutcome;
        /// <summary>
        /// True when the normal constructor path threw; culture changes then only re-translate the
        /// error placeholders instead of reloading user data.
        /// </summary>
        private bool _startedInDegradedMode;
        private static IxveLor.Infrastructure.Localization.LocalizationService Loc
            => IxveLor.Infrastructure.Localization.LocalizationService.Instance;
        public Guid? PendingPaymentOrderId { get; set; }
        public Guid? PendingDeepLinkProductId { get; set; }
        public string PendingDeepLinkSection { get; set; }
        public string PendingDeepLinkProductKey { get; set; }
        public string PendingDeepLinkProductKeySection { get; set; }
        public Guid? PurchasedPlanId { get; set; }
        private UserRoute _currentRoute = UserRoute.Dashboard;
        /// <summary>
        /// Wires the window in a fixed order: the localization hook, the XAML, icon and screen
        /// fitting, environment styling, overlays and shortcuts, the bell, then the API clients and
        /// event subscriptions, and finally the starting route. Any exception switches the window
        /// into degraded mode, which shows error placeholders.
        /// </summary>
        public UserWindow() {
            try{
                // The culture hook is attached before InitializeComponent, and the Closed handler
                // detaches it so the process-wide localization service holds no reference to a
                // closed window.
                IxveLor.Infrastructure.Localization.LocalizationService.Instance.CultureChanged += OnCultureChanged;
                Closed += (_, __) => IxveLor.Infrastructure.Localization.LocalizationService.Instance.CultureChanged -= OnCultureChanged; InitializeComponent();
                IxveLor.Infrastructure.Wpf.Helpers.WindowHelper.SetWindowIconFromExe(this);
                // Screen fitting waits for SourceInitialized because the window needs its native
                // handle and measured size before it can be moved onto a visible monitor.
                SourceInitialized += (_, __) => IxveLor.Infrastructure.Wpf.Helpers.WindowHelper.EnsureWindowFitsScreen(this);
                IxveLor.Infrastructure.Wpf.ShellWindow.ApplyClientEnvironment(this);
                // The client environment is applied again once the window has loaded, and the
                // server's environment is then requested without awaiting, so the window is never
                // held back by the health call.
                Loaded += (_, __) => { IxveLor.Infrastructure.Wpf.ShellWindow.ApplyClientEnvironment(this); AskServerEnvironmentAsync(); };

                // The notification host has to exist before the rest of the setup, because later
                // steps and page loads can show toasts through NotificationService.
                InitializeNotifications();
                InitializeKeyboardShortcuts();
                InitializeShellSearch();
                InitializeBell();
                WireBellBinding();

                _authClient = IxveLor.Infrastructure.AppBootstrapper.GetService<IxveLor.Infrastructure.ApiClient.AuthApiClient>();
                _sessionApiClient = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.IxveLorApiClient>();
                // The session client is optional; when it is registered, expired sessions trigger
                // a logout through OnSessionExpired, and UserWindow_Closed unhooks that handler.
                if(_sessionApiClient!=null){_sessionApiClient.SessionExpired+=OnSessionExpired;}
                Closed += UserWindow_Closed;
                IsVisibleChanged += UserWindow_IsVisibleChanged;
                IxveLor.Infrastructure.ApiClient.ConnectivityMonitor.Instance.StateChanged+=OnConnectivityChanged;
                Closed+=(_, __)=>IxveLor.Infrastructure.ApiClient.ConnectivityMonitor.Instance.StateChanged-=OnConnectivityChanged;

                // A session that is already signed in starts on the Dashboard; otherwise the
                // window opens on Login with the navigation hidden by SetLoginMode.
                if(IxveLor.Infrastructure.Security.CurrentUserContext.Current.IsAuthenticated){
                    LoadUserInfo();
                    ApplyRoute(UserRoute.Dashboard);
                    // After load, the accounts, the updates badge and the pending install
                    // operations run one after another because each is awaited, while the language
                    // sync runs without being awaited.
                    Loaded += async (s,e)=>{UpdateThemeToggleIcon();await LoadAccountsAsync();await LoadUpdatesBadgeAsync();await ProcessPendingOperationsAsync();SyncParticipantLanguageAsync();};
                }else{
                    ApplyRoute(UserRoute.Login);
                    Loaded += (s,e)=>{UpdateThemeToggleIcon();};
                }
            }catch(Exception ex){
                // The failure is recorded, then the window retries with only the XAML and the bell
                // binding, so it can still open and show error text instead of failing to be
                // created.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, ".ctor");
                try{
                    // The flag is set before the retry so that OnCultureChanged, which may already
                    // be subscribed, takes the degraded branch.
                    _startedInDegradedMode = true;
                    InitializeComponent(); WireBellBinding();
                    // Each named element is null-checked because the failed first pass may have
                    // stopped before the XAML was loaded.
                    if(UserNameText!=null) UserNameText.Text=Loc["Common_LoadError"];
                    if(UserEmailText!=null) UserEmailText.Text=string.Empty;
                    if(UserInitials!=null) UserInitials.Text="!";
                    if(PageTitleText!=null) PageTitleText.Text=Loc["Common_Error"];
                }catch{
                    throw;
                }
            }
        }
        /// <summary>
        /// Adds a bottom-right StackPanel for toasts on top of the main grid and hands it to the
        /// notification service. If the window content is not a Grid, the panel is still handed
        /// over but is never placed in the visual tree.
        /// </summary>
        private void InitializeNotifications() {
            var stackPanel = new System.Windows.Controls.StackPanel{VerticalAlignment=VerticalAlignment.Bottom,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,0,24,24)};
            // The panel spans all columns and gets ZIndex 1000, so toasts appear above the page
            // frame and the navigation.
            if(Content is Grid mainGrid){Grid.SetRow(stackPanel,0);Grid.SetColumnSpan(stackPanel,10);Panel.SetZIndex(stackPanel,1000);mainGrid.Children.Add(stackPanel);}
            IxveLor.Infrastructure.Notifications.NotificationService.Instance.Initialize(stackPanel);
        }
        private void InitializeKeyboardShortcuts() {
            // Ctrl+F goes first to the catalog page's own filter box and only falls back to the
            // shell search when no catalog page is showing.
            InputBindings.Add(new KeyBinding(new IxveLor.Infrastructure.Mvvm.RelayCommand(_=>FocusCatalogFilterOrShellSearch()),Key.F,ModifierKeys.Control));
            // Escape works only on the two detail routes: from a product it returns to the
            // catalog, and from a license it returns to the license list. The key is marked
            // handled only in those cases.
            PreviewKeyDown+=(s,e)=>{if(e.Key==Key.Escape){if(_currentRoute==UserRoute.ProductDetail){NavigateTo(UserRoute.Catalog);e.Handled=true;}else if(_currentRoute==UserRoute.LicenseDetail){NavigateTo(UserRoute.Licenses);e.Handled=true;}}};
            // F5 reloads the current route through RefreshCurrentPage, which rebuilds the page and
            // shows a short confirmation toast.
            InputBindings.Add(new KeyBinding(new IxveLor.Infrastructure.Mvvm.RelayCommand(_=>RefreshCurrentPage()),Key.F5,ModifierKeys.None));
        }
        /// <summary>
        /// Binds the header bell control's Feed to the ShellWindow.Bell attached property of the
        /// enclosing Window, so SetBell calls in SetLoginMode show or hide the feed in the header.
        /// </summary>
        private void WireBellBinding() {
            if(HeaderBell==null)return;
            HeaderBell.SetBinding(IxveLor.Infrastructure.Wpf.Controls.ShellBell.FeedProperty, new System.Windows.Data.Binding{Path=new PropertyPath(IxveLor.Infrastructure.Wpf.ShellWindow.BellProperty),RelativeSource=new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor,typeof(Window),1)});
        }
        /// <summary>
        /// Creates the notification feed and its poller once; the early return makes repeated calls
        /// from SetLoginMode harmless. Without a registered notifications client, no feed is
        /// created and the bell stays empty.
        /// </summary>
        private void InitializeBell() {
            if(_bellFeed!=null)return;
            var client=IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.UserNotificationsApiClient>();
            if(client==null){IxveLor.Infrastructure.Logging.IpcDiagLog.Write("UserWindow.InitializeBell: UserNotificationsApiClient не зарегистрирован — лента не создана");return;}
            // The predicate passed to the feed treats the feed as online unless the connectivity
            // monitor has confirmed that the client is offline.
            _bellFeed=new IxveLor.Infrastructure.Wpf.Bell.NotificationFeed(client,()=>!IxveLor.Infrastructure.ApiClient.ConnectivityMonitor.Instance.IsOfflineConfirmed);
            // Clicking a notification goes to the route that BellTargets maps its target to, and
            // targets with no mapped route are ignored.
            _bellFeed.TargetRequested+=(sender,target)=>{var route=BellTargets.RouteFor(target);if(route.HasValue)NavigateTo(route.Value);};
            // Both poller callbacks go through the Dispatcher because they read WPF state and
            // refresh a UI-bound feed; Unwrap turns the Task<Task> from InvokeAsync into the
            // refresh task itself.
            _bellPoller=new IxveLor.Infrastructure.Wpf.Bell.BellPoller(()=>Dispatcher.Invoke(ShouldPollBell),()=>Dispatcher.InvokeAsync(_bellFeed.RefreshCountAsync).Task.Unwrap());
            _bellPoller.Start(IxveLor.Infrastructure.Wpf.Bell.BellPoller.Period);
            IxveLor.Infrastructure.Security.CurrentUserContext.Current.PermissionsChanged+=OnBellAccountMaybeChanged;
            // On close, the poller is disposed and the permissions hook is detached, so polling
            // stops together with the window.
            Closed+=(sender,args)=>{_bellPoller?.Dispose();IxveLor.Infrastructure.Security.CurrentUserContext.Current.PermissionsChanged-=OnBellAccountMaybeChanged;};
        }
        /// <summary>
        /// Polling runs only while the window is visible and not minimized, the bell is attached
        /// (which means signed in), and the feed reports that it is online.
        /// </summary>
        private bool ShouldPollBell()=>IsVisible&&WindowState!=WindowState.Minimized&&IxveLor.Infrastructure.Wpf.ShellWindow.GetBell(this)!=null&&_bellFeed is{IsOnline:true};
        /// <summary>
        /// Called on permission changes; on the UI thread it resets the feed only when the current
        /// account id differs from the one the feed was last reset for.
        /// </summary>
        private void OnBellAccountMaybeChanged(object sender, EventArgs e) {
            Dispatcher.BeginInvoke(()=>{
                if(_bellFeed==null||IxveLor.Infrastructure.Wpf.ShellWindow.GetBell(this)==null)return;
                var accountId=CurrentUserContext.Current.AccountId;
                if(accountId==_bellAccountId)return;
                _bellAccountId=accountId;
                _bellFeed.ResetAsync();
            });
        }
        /// <summary>
        /// Turns on shell search for this window, points the page-strip search box at it, and
        /// indexes the left navigation sections. Any query also offers one server action that opens
        /// the catalog filtered by that query.
        /// </summary>
        private void InitializeShellSearch() {
            _shellSearch=IxveLor.Infrastructure.Wpf.ShellWindow.EnableSearch(this,false);
            PageStripSearchBox.Index=_shellSearch;
            // The focus-search command can run only while the search index is available, and
            // SetLoginMode switches that off on the login pages.
            CommandBindings.Add(new System.Windows.Input.CommandBinding(IxveLor.Infrastructure.Wpf.ShellWindow.FocusSearchCommand, (_,_)=>PageStripSearchBox.FocusInput(), (_, args)=>args.CanExecute=_shellSearch.IsAvailable));
            IxveLor.Infrastructure.Wpf.ShellSearchSections.Publish(_shellSearch,LeftNavPanel);
            _shellSearch.ActionsTitle=Loc["Shell_Search_ServerTitle"];
            _shellSearch.Actions=query=>new[]{new IxveLor.Infrastructure.Wpf.ShellSearchItem(Loc.GetString("Shell_Search_InCatalogFmt",query),null,()=>NavigateToCatalogWithSearch(query))};
            IxveLor.Infrastructure.Wpf.ShellWindow.EnableCompactNav(this);
        }
        /// <summary>
        /// A custom page factory is passed so the catalog opens already filtered, which bypasses
        /// the plain catalog page created by LoadPage.
        /// </summary>
        public void NavigateToCatalogWithSearch(string query) { ApplyRoute(UserRoute.Catalog,()=>new Pages.UserCatalogPage(query)); }
        private void FocusCatalogFilterOrShellSearch() {
            if(ContentFrame?.Content is Pages.UserCatalogPage catalog){ var box=catalog.SearchBox; if(box!=null){box.Focus();box.SelectAll();return;} }
            if(IxveLor.Infrastructure.Wpf.ShellWindow.FocusSearchCommand.CanExecute(null,this))IxveLor.Infrastructure.Wpf.ShellWindow.FocusSearchCommand.Execute(null,this);
        }
        /// <summary>
        /// Re-applies the current route without NavigateTo's same-route check, so the page is
        /// rebuilt, then shows an info toast for 3000 ms.
        /// </summary>
        private void RefreshCurrentPage() { ApplyRoute(_currentRoute); IxveLor.Infrastructure.Notifications.NotificationService.Instance.ShowInfo(IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_PageRefreshed"],3000); }
        /// <summary>
        /// Asks the server health endpoint for its environment and styles the window with it. Any
        /// failure is swallowed, so the window keeps the client-side environment.
        /// </summary>
        private async System.Threading.Tasks.Task AskServerEnvironmentAsync() {
            try{
                var api=_sessionApiClient??IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.IxveLorApiClient>(); if(api==null)return;
                var health=await api.GetHealthAsync(); if(health.IsSuccess && health.Data?.Environment!=null)IxveLor.Infrastructure.Wpf.ShellWindow.ApplyServerEnvironment(this,health.Data.Environment);
            }catch(Exception){}
        }
        /// <summary>
        /// Loads the user's accounts. The current one is the account flagged IsCurrent, or the
        /// first account when none is flagged. The user context is filled only if it has no account
        /// name yet, and then the account panel is refreshed.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAccountsAsync() {
            if(_authClient==null)return;
            try{
                var result=await _authClient.GetMyAccountsAsync();
                if(result.IsSuccess&&result.Accounts!=null){
                    _userAccounts=result.Accounts; var current=_userAccounts.FirstOrDefault(a=>a.IsCurrent)??_userAccounts.FirstOrDefault();
                    if(current!=null){_currentAccount=current;if(string.IsNullOrEmpty(CurrentUserContext.Current.AccountName))CurrentUserContext.Current.SetCurrentAccount(current.AccountId,current.AccountName,current.Role);}
                    // The panel is shown as soon as any accounts load, but the offline gate is
                    // applied only when there is more than one account, because only then does the
                    // panel act as a switcher.
                    AccountSwitchPanel.Visibility=Visibility.Visible;if(_userAccounts.Length>1)IxveLor.Infrastructure.Wpf.OfflineGate.Apply(AccountSwitchPanel);
                    UpdateAccountPanelTexts();
                }
            }catch(Exception ex){IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadAccountsAsync");}
        }
        /// <summary>
        /// Fills the account panel. A blank account name falls back to a default label, and the
        /// subtitle combines the personal or business type with the localized role.
        /// </summary>
        private void UpdateAccountPanelTexts() {
            if(_currentAccount==null)return;
            var loc=IxveLor.Infrastructure.Localization.LocalizationService.Instance;
            AccountNameText.Text=string.IsNullOrWhiteSpace(_currentAccount.AccountName)?loc["Team_AccountDefault"]:_currentAccount.AccountName;
            var typeLabel=_currentAccount.IsPersonal?loc["Shell_AccountTypePersonal"]:loc["Shell_AccountTypeBusiness"];
            AccountSubtitleText.Text=loc.GetString("Shell_AccountSubtitleFmt",typeLabel,GetAccountRoleText(_currentAccount.Role));
            AccountInitials.Text=GetInitials(_currentAccount.AccountName,null);
            // With two or more accounts the panel gets a switch icon, a hand cursor and a tooltip;
            // with one account it looks like a plain label.
            bool hasMulti=_userAccounts!=null&&_userAccounts.Length>1;AccountSwitchIcon.Visibility=hasMulti?Visibility.Visible:Visibility.Collapsed;AccountSwitchPanel.Cursor=hasMulti?Cursors.Hand:Cursors.Arrow;AccountSwitchPanel.ToolTip=hasMulti?loc["Team_SwitchAccount"]:null;
        }
        /// <summary>
        /// Maps the known roles Owner, Admin and Member to localized labels; any other value,
        /// including null, is returned unchanged.
        /// </summary>
        private static string GetAccountRoleText(string role) { return role switch{"Owner"=>IxveLor.Infrastructure.Localization.LocalizationService.Instance["Role_AccountOwner"],"Admin"=>IxveLor.Infrastructure.Localization.LocalizationService.Instance["Role_Admin"],"Member"=>IxveLor.Infrastructure.Localization.LocalizationService.Instance["Role_AccountMember"],_=>role}; }
        /// <summary>
        /// Works out the Library updates badge: it registers this machine, asks for updates only
        /// when registration succeeded, and lets UpdatesBadgeDecision combine the results into an
        /// outcome and an optional reason why the state is unknown.
        /// </summary>
        private async System.Threading.Tasks.Task LoadUpdatesBadgeAsync() {
            if(!IxveLor.Infrastructure.Security.CurrentUserContext.Current.IsAuthenticated)return;
            IxveLor.Infrastructure.Wpf.NotificationBadgeOutcome badgeOutcome; string unknownReason;
            try{
                var installClient=IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.InstallationApiClient>();
                IxveLor.Infrastructure.Installation.MachineRegistrationResult machineResult=null;
                IxveLor.Infrastructure.ApiClient.InstallationResult<System.Collections.Generic.List<IxveLor.Infrastructure.ApiClient.ProductUpdateDto>> updatesResult=null;
                if(installClient!=null){machineResult=await IxveLor.Infrastructure.Installation.MachineRegistrar.RegisterAsync(installClient);if(machineResult.IsRegistered)updatesResult=await installClient.GetAvailableUpdatesAsync(machineResult.MachineId);}
                (badgeOutcome,unknownReason)=UpdatesBadgeDecision.Decide(installClient!=null,machineResult,updatesResult);
            }catch(Exception ex){
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadUpdatesBadgeAsync");
                (badgeOutcome,unknownReason)=(UpdatesBadgeDecision.Unknown(),$"update check threw: {ex.Message}");
            }
            // A non-null reason means the update count could not be found out, which is different
            // from zero updates, so it is logged as a warning.
            if(unknownReason!=null){
                Log().Warning($"User: updates badge is UNKNOWN — {unknownReason}. Это НЕ «обновлений нет»: узнать не удалось.");
            }
            _lastBadgeOutcome=badgeOutcome;
            UpdateNavigationBadge(NavSectionLibrary,badgeOutcome);
        }
        /// <summary>
        /// Drains the queued install attempts first, then processes the pending-operation queue,
        /// but only when both the queue and the installation client are registered and there is
        /// something pending.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessPendingOperationsAsync() {
            await IxveLor.Infrastructure.Installation.Attempts.InstallAttempts.DrainAsync(System.Threading.CancellationToken.None);
            try{var _pendingQueue=IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.PendingOperationQueue>();var _installClient2=IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.InstallationApiClient>();if(_pendingQueue!=null&&_installClient2!=null&&_pendingQueue.HasPending())await _pendingQueue.ProcessPendingAsync(_installClient2);}catch(Exception ex){IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ProcessPendingOperationsAsync");}
        }
        /// <summary>
        /// Re-applies every text that depends on culture. In degraded mode only the two error
        /// placeholders are re-translated, because the user data was never loaded.
        /// </summary>
        private void OnCultureChanged(object sender, EventArgs e) {
            if(_startedInDegradedMode){
                if(UserNameText!=null)UserNameText.Text=IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_LoadError"];
                if(PageTitleText!=null)PageTitleText.Text=IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_Error"];
                return;
            }
            LoadUserInfo();
            UpdateThemeToggleIcon();
            UpdateConnectivityIndicator();
            UpdateAccountPanelTexts();
            ApplyNavigationBadgeText();
        }
        /// <summary>
        /// Redraws the badge from the cached outcome; before the first badge check there is nothing
        /// cached and nothing is drawn.
        /// </summary>
        private void ApplyNavigationBadgeText() {
            if(_lastBadgeOutcome is not IxveLor.Infrastructure.Wpf.NotificationBadgeOutcome outcome)return;
            UpdateNavigationBadge(NavSectionLibrary,outcome);
        }
        /// <summary>
        /// Writes an outcome into the nav item's template parts. ApplyTemplate is called first so
        /// that BadgeBorder and BadgeText exist before FindName looks them up.
        /// </summary>
        private void UpdateNavigationBadge(System.Windows.Controls.RadioButton navItem, IxveLor.Infrastructure.Wpf.NotificationBadgeOutcome outcome){
            navItem.ApplyTemplate();
            if(navItem.Template?.FindName("BadgeBorder", navItem) is Border badgeBorder && navItem.Template.FindName("BadgeText", navItem) is TextBlock badgeText) {
                badgeText.Text=outcome.BadgeText;
                badgeBorder.SetResourceReference(Border.BackgroundProperty,outcome.BackgroundResourceKey);badgeText.SetResourceReference(TextBlock.ForegroundProperty,outcome.ForegroundResourceKey);
                // Only the Unknown state gets a tooltip, so the user can tell that the count could
                // not be found out rather than that there are no updates.
                badgeBorder.ToolTip=outcome.State==IxveLor.Infrastructure.Wpf.NotificationBadgeState.Unknown?Loc["Updates_CountUnknown"]:null;
                badgeBorder.Visibility=outcome.IsVisible?Visibility.Visible:Visibility.Collapsed;
            } else {
                // When the template lacks either part, nothing changes on screen, and the warning
                // logs the outcome that was not shown.
                Log().Warning($"User: значок обновлений НЕ ОТРИСОВАН у «{navItem.Name}» — в шаблоне не найден "+$"BadgeBorder либо BadgeText. Это НЕ «показывать нечего»: исход был {outcome.State}, "+"а участник видит прежнее состояние значка.");
            }
        }
        /// <summary>
        /// Opens the account picker only when there are at least two accounts; cancelling, or
        /// picking the account that is already current, changes nothing.
        /// </summary>
        private async void AccountSwitchPanel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if(_userAccounts==null||_userAccounts.Length<=1)return;
            var currentAccountId=CurrentUserContext.Current.AccountId;
            var dialog=new IxveLor.Infrastructure.Wpf.Views.AccountSelectionDialog(_userAccounts,currentAccountId,true){Owner=this};
            if(dialog.ShowDialog()==true&&dialog.SelectedAccount!=null){if(dialog.SelectedAccount.AccountId==currentAccountId)return;await SwitchAccountAsync(dialog.SelectedAccount.AccountId);}
        }
        /// <summary>
        /// Switches the server-side account. It is refused while offline is confirmed, and the
        /// whole window is disabled until the switch finishes or fails.
        /// </summary>
        private async System.Threading.Tasks.Task SwitchAccountAsync(Guid accountId) {
            if(_authClient==null)return;
            if(IxveLor.Infrastructure.ApiClient.ConnectivityMonitor.Instance.IsOfflineConfirmed){
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Offline_ActionUnavailable"],Loc["Common_Error"],MessageBoxButton.OK,MessageBoxImage.Warning,this);
                return;
            }
            try{
                IsEnabled = false;
                var switchResult=await _authClient.SwitchAccountAsync(accountId);
                var switchedAccount=switchResult.IsSuccess?switchResult.Account:null;
                // After a successful switch, the license cache is switched to the new account, the
                // panel and account list are refreshed, and the current route is rebuilt so the
                // page shows the new account's data.
                if(switchedAccount!=null){IxveLor.Infrastructure.Licensing.LicenseCacheInvalidator.SwitchAccount(switchedAccount.AccountId);_currentAccount=switchedAccount;UpdateAccountPanelTexts();await LoadAccountsAsync();ApplyRoute(_currentRoute);}
                else IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(switchResult.ErrorMessage??IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_SwitchAccountError"],IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_Error"],MessageBoxButton.OK,MessageBoxImage.Error);
            }catch(Exception ex){IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "SwitchAccountAsync");IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(IxveLor.Infrastructure.Localization.LocalizationService.Instance.GetString("Common_SwitchAccountException",ex.Message),IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_Error"],MessageBoxButton.OK,MessageBoxImage.Error);}
            finally{IsEnabled=true;}
        }
        /// <summary>
        /// Fills the header user block. The name falls back from display name to email to a generic
        /// label, and guests get a Guest label and "?". Any exception shows error text and "!".
        /// </summary>
        private void LoadUserInfo() {
            try {
                var user = CurrentUserContext.Current;
                if(user.IsAuthenticated) {
                    UserNameText.Text = user.DisplayName ?? user.Email ?? IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_User"];
                    UserEmailText.Text = user.Email ?? string.Empty;
                    string initials = GetInitials(user.DisplayName, user.Email);
                    UserInitials.Text = initials;
                } else {
                    UserNameText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_Guest"];
                    UserEmailText.Text = string.Empty;
                    UserInitials.Text = "?";
                }
            } catch (Exception ex) {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadUserInfo");
                UserNameText.Text = IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_Error"];
                UserEmailText.Text = string.Empty;
                UserInitials.Text = "!";
            }
        }
        /// <summary>
        /// Builds a two-letter avatar text. Two or more words take their first letters ("ann lee"
        /// becomes "AL"), one word takes its first two letters ("bob" becomes "BO"), and a
        /// one-letter word stays as it is.
        /// </summary>
        private static string GetInitials(string displayName, string email) {
            if (!string.IsNullOrWhiteSpace(displayName)) {
                var parts = displayName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) return $"{parts[0][0]}{parts[1][0]}".ToUpper();
                else if (parts.Length == 1 && parts[0].Length >= 2) return parts[0].Substring(0, 2).ToUpper();
                else if (parts.Length == 1) return parts[0][0].ToString().ToUpper();
            }
            // Without a usable display name, the part of the email before '@' is used the same
            // way: "jd" becomes "JD" and "k" becomes "K". With no email either, the result is "U".
            if (!string.IsNullOrWhiteSpace(email)) {
                var emailPart = email.Split('@')[0];
                return emailPart.Length < 2 ? emailPart.ToUpper() : emailPart.Substring(0, 2).ToUpper();
            }
            return "U";
        }
        private System.Collections.Generic.Dictionary<UserSection, RadioButton> _sectionItems;
        private System.Collections.Generic.Dictionary<UserRoute, RadioButton> _tabItems;
        /// <summary>
        /// Turns a nav button click into navigation. Events raised while SelectNavItem is updating
        /// the buttons, or before the window is initialized, are ignored.
        /// </summary>
        private void NavItem_Checked(object sender, RoutedEventArgs e) {
            if (_isNavigating || !IsInitialized)
                return;
            if (sender is RadioButton navItem) {
                var route = GetRouteFromNavItem(navItem);
                NavigateTo(route);
            }
        }
        /// <summary>
        /// Tab buttons are checked first, then section buttons, and a section maps to its entry
        /// route. A button found in neither map falls back to Dashboard with a warning.
        /// </summary>
        private UserRoute GetRouteFromNavItem(RadioButton navItem) {
            foreach (var (route, item) in TabItems)
                if (ReferenceEquals(item, navItem)) return route;
            foreach (var (section, item) in SectionItems)
                if (ReferenceEquals(item, navItem)) return UserSections.EntryRoute(section);
            Log().Warning("User: пункт меню не найден в словарях навигации (" + navItem.Name
                + ") — открыта Главная (LGC-1469).");
            return UserRoute.Dashboard;
        }
        /// <summary>
        /// Maps each section to its XAML nav button. The map is built on the first read while the
        /// field is null, and CacheWhenComplete decides whether it is stored through the ref.
        /// </summary>
        private System.Collections.Generic.Dictionary<UserSection, RadioButton> SectionItems =>
            _sectionItems ??= CacheWhenComplete(ref _sectionItems, new()
            {
                [UserSection.Home] = NavDashboard,
                [UserSection.Library] = NavSectionLibrary, [UserSection.Catalog] = NavSectionCatalog, [UserSection.Billing] = NavSectionBilling,
                [UserSection.Devices] = NavSectionDevices, [UserSection.Team] = NavSectionTeam, [UserSection.Support] = NavSupport
            });
        /// <summary>
        /// Only the Catalog and MyReviews routes have tab buttons; SelectNavItem shows each one
        /// only when its section lists that tab.
        /// </summary>
        private System.Collections.Generic.Dictionary<UserRoute, RadioButton> TabItems =>
            _tabItems ??= CacheWhenComplete(ref _tabItems, new() { [UserRoute.Catalog] = NavCatalog, [UserRoute.MyReviews] = NavMyReviews });
        /// <summary>
        /// Stores the map into the cache field only when every button reference is non-null, for
        /// example after the XAML has loaded, and always returns the map to the caller.
        /// </summary>
        private static System.Collections.Generic.Dictionary<TKey, RadioButton> CacheWhenComplete<TKey>(
            ref System.Collections.Generic.Dictionary<TKey, RadioButton> cache, System.Collections.Generic.Dictionary<TKey, RadioButton> map)
        {
            if (map.Values.All(item => item != null)) cache = map;
            return map;
        }
        /// <summary>
        /// Ignores a request for the route that is already shown, except ProductDetail, because a
        /// different product may be requested on the same route.
        /// </summary>
        public void NavigateTo(UserRoute route) { if(_currentRoute==route && route!=UserRoute.ProductDetail)return; ApplyRoute(route); }
        /// <summary>
        /// Central navigation step. Routes that need sign-in redirect to Login while signed out.
        /// Otherwise the route, title and shell chrome are updated, the page is built by LoadPage
        /// or by customPage, and the nav selection is synced last.
        /// </summary>
        private void ApplyRoute(UserRoute route, Func<Page> customPage=null) {
            // A product page requested while signed out keeps its product id and section as a
            // pending deep link, so OnLoginSuccessful can open it after sign-in.
            if(RequiresAuthentication(route)&&!CurrentUserContext.Current.IsAuthenticated){if(route==UserRoute.ProductDetail&&_productDetailId.HasValue){PendingDeepLinkProductId=_productDetailId;PendingDeepLinkSection=_productDetailSection;}ApplyRoute(UserRoute.Login);return;}
            _currentRoute=route;UpdatePageTitle(route);UpdateShellChrome(route);
            if(customPage==null)LoadPage(route);else ContentFrame?.Navigate(customPage());UpdateNavSelection(route);
        }
        /// <summary>
        /// Only the three sign-in pages and the catalog are open to guests; every other route,
        /// including the default Dashboard, requires sign-in.
        /// </summary>
        private static bool RequiresAuthentication(UserRoute route) { return route != UserRoute.Login && route != UserRoute.Register && route != UserRoute.ForgotPassword && route != UserRoute.Catalog; }
        /// <summary>
        /// Updates the chrome for the route. Signed-out users get login mode and no settings
        /// button, and the login entry button appears only for guests who are not already on a
        /// sign-in page.
        /// </summary>
        private void UpdateShellChrome(UserRoute route) {
            bool isAuthenticated=CurrentUserContext.Current.IsAuthenticated;SetLoginMode(!isAuthenticated);
            if(SettingsButton!=null)SettingsButton.Visibility=isAuthenticated?Visibility.Visible:Visibility.Collapsed;
            if(LoginEntryButton!=null){bool isLoginOrRegisterPage=route==UserRoute.Login||route==UserRoute.Register||route==UserRoute.ForgotPassword;LoginEntryButton.Visibility=!isAuthenticated&&!isLoginOrRegisterPage?Visibility.Visible:Visibility.Collapsed;}
            UpdateBackToCatalogVisibility(route);UpdateConnectivityIndicator();UpdateEmailConfirmBanner();
        }
        /// <summary>
        /// Creates the email-confirmation view model on the first call, capturing the resend
        /// caption binding at that moment, then refreshes it and shows the banner only when the
        /// view model says so.
        /// </summary>
        private void UpdateEmailConfirmBanner() {
            if(EmailConfirmBanner==null)return;
            if(_emailConfirmation==null){
                if(_authClient==null){EmailConfirmBanner.Visibility=Visibility.Collapsed;return;}
                _emailConfirmation=new IxveLor.Infrastructure.Wpf.ViewModels.EmailConfirmationViewModel(_authClient);
                _emailResendCaptionBinding??=System.Windows.Data.BindingOperations.GetBindingBase(EmailResendButton,ContentControl.ContentProperty);
            }
            _emailConfirmation.Refresh();
            EmailConfirmBanner.Visibility=_emailConfirmation.IsBannerVisible?Visibility.Visible:Visibility.Collapsed;
        }
        /// <summary>
        /// Passes the typed code to the view model and enables Confirm only when the view model
        /// accepts the code.
        /// </summary>
        private void EmailConfirmCode_TextChanged(object sender, TextChangedEventArgs e) {
            if(_emailConfirmation==null||EmailConfirmButton==null)return;
            _emailConfirmation.Code=EmailConfirmCodeTextBox?.Text??string.Empty;
            EmailConfirmButton.IsEnabled=_emailConfirmation.CanConfirm;
        }
        /// <summary>
        /// Sends a new code. The button is disabled and shows the view model's text during the
        /// request. If a cooldown is active afterwards, a once-per-second countdown refreshes the
        /// caption.
        /// </summary>
        private async void EmailResendButton_Click(object sender, RoutedEventArgs e) {
            if(_emailConfirmation==null)return;
            EmailResendButton.IsEnabled=false;EmailResendButton.Content=_emailConfirmation.ResendButtonText;
            await _emailConfirmation.ResendAsync();ShowEmailConfirmStatus();
            RefreshEmailResendButton();
            if(!_emailConfirmation.CanResend)StartEmailResendCountdown();
        }
        /// <summary>
        /// Advances the cooldown each time it is called. When resending is allowed again, the timer
        /// stops and the original caption binding comes back; otherwise the button shows the
        /// countdown text.
        /// </summary>
        private void RefreshEmailResendButton() {
            if(_emailConfirmation==null||EmailResendButton==null)return;
            _emailConfirmation.TickResendCooldown();
            if(_emailConfirmation.CanResend){StopEmailResendCountdown();EmailResendButton.IsEnabled=true;RestoreEmailResendCaption();}
            else{EmailResendButton.IsEnabled=false;EmailResendButton.Content=_emailConfirmation.ResendButtonText;}
        }
        private void StartEmailResendCountdown() {
            // The timer is created once with a one-second interval, and Tick is detached before
            // being attached so restarting it never adds a second handler.
            _emailResendTimer??=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
            _emailResendTimer.Tick-=EmailResendTimer_Tick;_emailResendTimer.Tick+=EmailResendTimer_Tick;_emailResendTimer.Start();
        }
        private void StopEmailResendCountdown() { _emailResendTimer?.Stop(); }
        private void EmailResendTimer_Tick(object sender, EventArgs e) { RefreshEmailResendButton(); }
        /// <summary>
        /// Puts the XAML binding back on the caption. If none was captured, the caption falls back
        /// to the view model's current text.
        /// </summary>
        private void RestoreEmailResendCaption() {
            if(_emailResendCaptionBinding!=null)System.Windows.Data.BindingOperations.SetBinding(EmailResendButton,ContentControl.ContentProperty,_emailResendCaptionBinding);
            else EmailResendButton.Content=_emailConfirmation?.ResendButtonText??string.Empty;
        }
        /// <summary>
        /// Shows the view model's status line in red or green resource colours, and hides it when
        /// there is no status.
        /// </summary>
        private void ShowEmailConfirmStatus() {
            if(_emailConfirmation==null||EmailConfirmStatusText==null)return;
            EmailConfirmStatusText.Text=_emailConfirmation.StatusText??string.Empty;
            EmailConfirmStatusText.SetResourceReference(TextBlock.ForegroundProperty,_emailConfirmation.StatusIsError?"ErrorRed":"SuccessGreen");
            EmailConfirmStatusText.Visibility=_emailConfirmation.HasStatus?Visibility.Visible:Visibility.Collapsed;
        }
        /// <summary>
        /// Confirms the code and shows the result. On success the code box is cleared and the
        /// banner is re-evaluated after two seconds, so the success status stays readable first.
        /// </summary>
        private async void EmailConfirmButton_Click(object sender, RoutedEventArgs e) {
            if(_emailConfirmation==null)return;
            EmailConfirmButton.IsEnabled=false;EmailConfirmButton.Content=_emailConfirmation.ConfirmButtonText;
            await _emailConfirmation.ConfirmAsync();ShowEmailConfirmStatus();
            EmailConfirmButton.Content=_emailConfirmation.ConfirmButtonText;EmailConfirmButton.IsEnabled=_emailConfirmation.CanConfirm;
            if(_emailConfirmation.IsConfirmed){
                if(EmailConfirmCodeTextBox!=null)EmailConfirmCodeTextBox.Text=string.Empty;
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2));UpdateEmailConfirmBanner();
            }
        }
        /// <summary>
        /// Whenever the window becomes visible, the route is checked again. A signed-out user on a
        /// protected route is moved to Login; otherwise the chrome is refreshed.
        /// </summary>
        private void UserWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if(!IsVisible)return;
            if(RequiresAuthentication(_currentRoute)&&!CurrentUserContext.Current.IsAuthenticated){ApplyRoute(UserRoute.Login);return;}
            UpdateShellChrome(_currentRoute);
        }
        /// <summary>
        /// Connectivity changes may come from another thread. They are ignored once the dispatcher
        /// is shutting down, and otherwise applied on the UI thread, directly or through
        /// BeginInvoke.
        /// </summary>
        private void OnConnectivityChanged(object sender, IxveLor.Infrastructure.ApiClient.ConnectivityState state) {
            if(Dispatcher.HasShutdownStarted||Dispatcher.HasShutdownFinished)return;
            if(Dispatcher.CheckAccess())ApplyConnectivityToShell();else Dispatcher.BeginInvoke(ApplyConnectivityToShell);
        }
        private void ApplyConnectivityToShell(){
            UpdateConnectivityIndicator();
            if(AccountSwitchPanel.Visibility==Visibility.Visible)IxveLor.Infrastructure.Wpf.OfflineGate.Apply(AccountSwitchPanel);
            // When the server becomes reachable and no accounts were loaded earlier, for example
            // after an offline start, the account load is retried.
            if(IxveLor.Infrastructure.ApiClient.ConnectivityMonitor.Instance.MayTryServer&&(_userAccounts==null||_userAccounts.Length==0))LoadAccountsAsync();
        }
        /// <summary>
        /// The indicator appears only when offline is confirmed. In an offline session it shows the
        /// local date of the last server confirmation in dd.MM.yyyy format; otherwise it shows a
        /// plain no-connection message.
        /// </summary>
        private void UpdateConnectivityIndicator() {
            if(ConnectivityIndicator==null||ConnectivityIndicatorText==null)return;
            if(!IxveLor.Infrastructure.ApiClient.ConnectivityMonitor.Instance.IsOfflineConfirmed){ConnectivityIndicator.Visibility=Visibility.Collapsed;return;}
            var authForIndicator=IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Auth.AuthService>();var confirmedAt=authForIndicator is {IsOfflineSession:true}?authForIndicator.LastConfirmedAtUtc:(DateTime?)null;
            if(confirmedAt.HasValue){var d=confirmedAt.Value.ToLocalTime().ToString("dd.MM.yyyy");ConnectivityIndicatorText.Text=string.Format(Loc["Offline_UnconfirmedSinceFmt"],d);ConnectivityIndicator.ToolTip=string.Format(Loc["Offline_UnconfirmedTooltipFmt"],d);}
            else{ConnectivityIndicatorText.Text=Loc["Offline_NoConnection"];ConnectivityIndicator.ToolTip=Loc["Offline_NoConnectionTooltip"];}
            ConnectivityIndicator.Visibility=Visibility.Visible;
        }
        private void LoginEntryButton_Click(object sender, RoutedEventArgs e) { ApplyRoute(UserRoute.Login); }
        private void UpdateNavSelection(UserRoute route) {
            SelectNavItem(route);
        }
        private void ProfileEntry_Click(object sender, RoutedEventArgs e) { NavigateTo(UserRoute.Profile); }
        /// <summary>
        /// The section is cleared so the product opens on its default section, and ApplyRoute is
        /// called directly, so even the same product is reloaded.
        /// </summary>
        public void NavigateToProductDetail(Guid productId) { _productDetailId = productId; _productDetailSection = null; ApplyRoute(UserRoute.ProductDetail); }
        public void NavigateToLicenseDetail(Guid licenseId) { _licenseDetailId = licenseId; ApplyRoute(UserRoute.LicenseDetail); }
        public void NavigateToCatalogWithStudio(Guid studioId, string studioName) { ApplyRoute(UserRoute.Catalog,()=>new Pages.UserCatalogPage(studioId,studioName)); }
        /// <summary>
        /// Library routes share the Library section title and billing routes share the Billing
        /// title; a route not listed falls back to the Dashboard title.
        /// </summary>
        private void UpdatePageTitle(UserRoute route) {
            var title=route switch{
                UserRoute.Login=>Loc["UserPage_Login"],UserRoute.Register=>Loc["UserPage_Register"],UserRoute.ForgotPassword=>Loc["UserPage_ForgotPassword"],
                UserRoute.Dashboard=>Loc["UserPage_Dashboard"],UserRoute.Catalog=>Loc["UserPage_Catalog"],
                UserRoute.Installed=>Loc["UserNav_SectionLibrary"],UserRoute.Updates=>Loc["UserNav_SectionLibrary"],UserRoute.Purchases=>Loc["UserNav_SectionBilling"],
                UserRoute.ProductDetail=>Loc["UserPage_ProductDetail"],UserRoute.Team=>Loc["UserPage_Team"],UserRoute.Profile=>Loc["UserPage_Profile"],
                UserRoute.Licenses=>Loc["UserNav_SectionLibrary"],UserRoute.LicenseDetail=>Loc["UserPage_Licenses"],UserRoute.Subscription=>Loc["UserNav_SectionBilling"],
                UserRoute.Settings=>Loc["UserPage_Settings"],UserRoute.SupportTickets=>Loc["UserPage_Support"],UserRoute.MyReviews=>Loc["Reviews_MyTitle"],UserRoute.MyRequests=>Loc["UserPage_Team"],UserRoute.AssignmentRequests=>Loc["UserPage_Team"],UserRoute.Devices=>Loc["UserPage_Devices"],_=>Loc["UserPage_Dashboard"]};
            if(PageTitleText!=null)PageTitleText.Text=title;
            // The product crumb button is shown only on ProductDetail, where clicking it returns
            // to the catalog.
            if(ProductCrumbButton!=null)ProductCrumbButton.Visibility=route==UserRoute.ProductDetail?Visibility.Visible:Visibility.Collapsed;
        }
        /// <summary>
        /// Lets the product page put its own name in the title; a blank name keeps the generic
        /// title.
        /// </summary>
        public void ShowProductCrumb(string productName){ if(PageTitleText!=null && !string.IsNullOrWhiteSpace(productName)) PageTitleText.Text = productName; }
        private void ProductCrumb_Click(object sender, RoutedEventArgs e) { NavigateTo(UserRoute.Catalog); }
        /// <summary>
        /// The back-to-catalog button is hidden for guests; for signed-in users ShowsBackToCatalog
        /// decides.
        /// </summary>
        private void UpdateBackToCatalogVisibility(UserRoute route) {
            if(BackToCatalogButton==null)return;
            if(!CurrentUserContext.Current.IsAuthenticated){BackToCatalogButton.Visibility=Visibility.Collapsed;return;}
            BackToCatalogButton.Visibility=ShowsBackToCatalog(route)?Visibility.Visible:Visibility.Collapsed;
        }
        /// <summary>
        /// Only the license detail route shows the back-to-catalog button.
        /// </summary>
        public static bool ShowsBackToCatalog(UserRoute route) =>
            route == UserRoute.LicenseDetail;
        private void BackToCatalog_Click(object sender, RoutedEventArgs e) { NavigateTo(UserRoute.Catalog); }
        /// <summary>
        /// Builds the page for a route and navigates the frame to it. Pages are taken from the
        /// registered page factory when there is one and created directly otherwise.
        /// </summary>
        private void LoadPage(UserRoute route) {
            if (ContentFrame == null) return;
            try {
                var pageFactory = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Wpf.PageFactory.IPageFactory>();
                // Several routes share a page type: Installed, Updates and Licenses open
                // LibraryPage with a filter; Purchases and Subscription open SubscriptionPage with
                // a flag; the team routes open TeamPage on the matching tab.
                var page = route switch {
                    UserRoute.Login => CreateLoginPage(),
                    UserRoute.Register => CreateRegisterPage(),
                    UserRoute.ForgotPassword => CreateForgotPasswordPage(),
                    UserRoute.Dashboard => pageFactory?.Create<Pages.UserDashboardPage>() ?? new Pages.UserDashboardPage(),
                    UserRoute.Catalog => new Pages.UserCatalogPage(),
                    UserRoute.Installed or UserRoute.Updates or UserRoute.Licenses => new Pages.LibraryPage(Pages.LibraryPage.FilterFor(route)),
                    UserRoute.Purchases or UserRoute.Subscription => new Pages.SubscriptionPage(route == UserRoute.Purchases),
                    UserRoute.ProductDetail => CreateProductDetailPage(),
                    UserRoute.Team or UserRoute.MyRequests or UserRoute.AssignmentRequests => CreateTeamPage(pageFactory, TeamPicture.TabFor(route)),
                    UserRoute.Profile => pageFactory?.Create<Pages.UserProfilePage>() ?? new Pages.UserProfilePage(),
                    UserRoute.LicenseDetail => CreateLicenseDetailPage(),
                    UserRoute.Settings => pageFactory?.Create<Pages.UserSettingsPage>() ?? new Pages.UserSettingsPage(),
                    UserRoute.SupportTickets => pageFactory?.Create<Pages.SupportTicketsPage>() ?? new Pages.SupportTicketsPage(),
                    UserRoute.MyReviews => pageFactory?.Create<Pages.MyReviewsPage>() ?? new Pages.MyReviewsPage(),
                    UserRoute.Devices => pageFactory?.Create<Pages.DevicesPage>() ?? new Pages.DevicesPage(),
                    _ => pageFactory?.Create<Pages.UserDashboardPage>() ?? new Pages.UserDashboardPage()
                };
                // A null page leaves the frame on its previous page and only writes an error line.
                if (page != null) ContentFrame.Navigate(page);
                else Console.Error.WriteLine($"[UserWindow.LoadPage] {route}: page is null after factory");
            } catch (Exception ex) {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadPage");
                // When a page is created through reflection, its constructor error arrives wrapped
                // in TargetInvocationException, so the inner exception is logged separately as the
                // root cause.
                var root = ex is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : ex;
                Console.Error.WriteLine($"[UserWindow.LoadPage] {route} FAILED: {ex.GetType().Name}: {ex.Message}");
                if (!ReferenceEquals(root, ex))
                    Console.Error.WriteLine($"[UserWindow.LoadPage] {route} root cause: {root.GetType().Name}: {root.Message}");
                Console.Error.WriteLine(ex.ToString());
                IxveLor.Infrastructure.Logging.IpcDiagLog.Write(root, $"UserWindow.LoadPage {route} failed (root cause)");
            }
        }
        /// <summary>
        /// Builds the team page through the factory or from the registered API clients. A missing
        /// client throws InvalidOperationException, which LoadPage catches and logs. The page is
        /// then opened on the requested tab.
        /// </summary>
        private Page CreateTeamPage(IxveLor.Infrastructure.Wpf.PageFactory.IPageFactory pageFactory, TeamTab tab)
        {
            var page = pageFactory != null
                ? pageFactory.Create<Pages.TeamPage>()
                : new Pages.TeamPage(
                       IxveLor.Infrastructure.AppBootstrapper.GetService<IxveLor.Infrastructure.ApiClient.IxveLorApiClient>()
                       ?? throw new InvalidOperationException(Loc["Error_ApiClientNotRegistered"]),
                       IxveLor.Infrastructure.AppBootstrapper.GetService<IxveLor.Infrastructure.ApiClient.ITeamApiClient>()
                       ?? throw new InvalidOperationException(Loc["Error_ApiClientNotRegistered"]),
                       IxveLor.Infrastructure.Security.CurrentUserContext.Current);
            page.OpenOn(tab);
            return page;
        }
        /// <summary>
        /// The section is read and cleared before Initialize, so it is used only once; a later
        /// refresh opens the same product without it.
        /// </summary>
        private Page CreateProductDetailPage() {
            var page = new Pages.ProductDetailPage();
            if (_productDetailId.HasValue) { var section = _productDetailSection; _productDetailSection = null; page.Initialize(_productDetailId.Value, section); }
            return page;
        }
        /// <summary>
        /// Without a license id, the page is created but never initialized.
        /// </summary>
        private Page CreateLicenseDetailPage() {
            var page = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Wpf.PageFactory.IPageFactory>()?.Create<Pages.LicenseDetailsPage>() ?? new Pages.LicenseDetailsPage();
            if (_licenseDetailId.HasValue) page.Initialize(_licenseDetailId.Value);
            return page;
        }
        /// <summary>
        /// Login pages are created fresh on each navigation with their events hooked. The
        /// expired-session notice is shown on at most one login page per expiry.
        /// </summary>
        private Page CreateLoginPage() {
            var loginPage = new Pages.LoginPage();
            loginPage.LoginSuccessful += OnLoginSuccessful!;
            loginPage.RegisterRequested += OnRegisterRequested!;
            loginPage.ForgotPasswordRequested += OnForgotPasswordRequested!;
            if(_pendingSessionExpiredNotice){_pendingSessionExpiredNotice=false;loginPage.ShowSessionExpiredNotice();}
            return loginPage;
        }
        private Page CreateRegisterPage() {
            var registerPage = new Pages.RegisterPage();
            registerPage.RegisterSuccessful += OnRegisterSuccessful!;
            registerPage.BackToLoginRequested += OnBackToLoginRequested!;
            return registerPage;
        }
        private Page CreateForgotPasswordPage() {
            var page = new IxveLor.Infrastructure.Wpf.Views.ForgotPasswordPage();
            page.BackToLoginRequested += OnBackToLoginRequested!;
            return page;
        }
        private void OnForgotPasswordRequested(object sender, EventArgs e) { ApplyRoute(UserRoute.ForgotPassword); }
        private void OnRegisterRequested(object sender, EventArgs e) { ApplyRoute(UserRoute.Register); }
        /// <summary>
        /// Signs in the newly registered user. Roles are stored as prefixed strings: for example,
        /// IsAdmin with an AdminRole of "X" adds "Admin:X". The display name falls back to the
        /// email.
        /// </summary>
        private void OnRegisterSuccessful(object sender, IxveLor.Infrastructure.ApiClient.AuthUserInfo user) {
            var roles = new System.Collections.Generic.List<string>();
            if (user.IsAdmin && !string.IsNullOrEmpty(user.AdminRole)) roles.Add("Admin:" + user.AdminRole);
            if (user.IsDeveloper && !string.IsNullOrEmpty(user.StudioRole)) roles.Add("Studio:" + user.StudioRole);
            if (!string.IsNullOrEmpty(user.AccountRole)) roles.Add("Account:" + user.AccountRole);
            CurrentUserContext.Current.SetUser(user.Id, user.Email, user.DisplayName ?? user.Email, roles, user.AccountId);
            IxveLor.Infrastructure.Events.LicenseEventBus.RaiseAuthStatusChanged(true);
            // The account load and the badge check run without being awaited, so the Dashboard
            // appears straight away.
            LoadUserInfo(); LoadAccountsAsync(); ApplyRoute(UserRoute.Dashboard);
            _ = LoadUpdatesBadgeAsync();
        }
        /// <summary>
        /// Sends the current UI culture to the server as the participant's language, or returns a
        /// completed task when the auth service is not registered.
        /// </summary>
        private static System.Threading.Tasks.Task SyncParticipantLanguageAsync()
            => IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Auth.AuthService>()?
               .SyncParticipantLanguageAsync(IxveLor.Infrastructure.Localization.LocalizationService.Instance.CurrentCulture)
               ?? System.Threading.Tasks.Task.CompletedTask;
        private void OnBackToLoginRequested(object sender, EventArgs e) { ApplyRoute(UserRoute.Login); }
        /// <summary>
        /// Signs the user in the same way as after registration, then syncs the language and opens
        /// any pending deep link, trying a pending product id before a pending product key.
        /// </summary>
        private void OnLoginSuccessful(object sender, IxveLor.Infrastructure.ApiClient.AuthUserInfo user) {
            var roles = new System.Collections.Generic.List<string>();
            if (user.IsAdmin && !string.IsNullOrEmpty(user.AdminRole)) roles.Add("Admin:" + user.AdminRole);
            if (user.IsDeveloper && !string.IsNullOrEmpty(user.StudioRole)) roles.Add("Studio:" + user.StudioRole);
            if (!string.IsNullOrEmpty(user.AccountRole)) roles.Add("Account:" + user.AccountRole);
            CurrentUserContext.Current.SetUser(user.Id, user.Email, user.DisplayName ?? user.Email, roles, user.AccountId);
            IxveLor.Infrastructure.Events.LicenseEventBus.RaiseAuthStatusChanged(true);
            LoadUserInfo(); LoadAccountsAsync(); ApplyRoute(UserRoute.Dashboard);
            _ = SyncParticipantLanguageAsync();
            _ = LoadUpdatesBadgeAsync();
            // Pending values are copied and cleared before navigating, so each deep link is opened
            // once.
            if(PendingDeepLinkProductId.HasValue){var deepLinkProductId=PendingDeepLinkProductId.Value;var deepLinkSection=PendingDeepLinkSection;PendingDeepLinkProductId=null;PendingDeepLinkSection=null;NavigateToProduct(deepLinkProductId,deepLinkSection);}
            else{var productKey=PendingDeepLinkProductKey;if(!string.IsNullOrEmpty(productKey)){var productKeySection=PendingDeepLinkProductKeySection;PendingDeepLinkProductKey=null;PendingDeepLinkProductKeySection=null;_=ConsumePendingDeepLinkProductKeyAsync(productKey,productKeySection);}}
        }
        /// <summary>
        /// Turns a pending product key into an id through the catalog and opens that product. An
        /// unknown key, a missing catalog client or an exception drops the link and only logs it.
        /// </summary>
        private async System.Threading.Tasks.Task ConsumePendingDeepLinkProductKeyAsync(string productKey,string section){
            try{
                var catalog=IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CatalogApiClient>();if(catalog==null){IxveLor.Infrastructure.Logging.IpcDiagLog.Write("UserWindow.ConsumePendingDeepLinkProductKeyAsync: CatalogApiClient not registered");return;}
                var productId=await catalog.ResolveProductIdByKeyAsync(productKey);if(productId==null){IxveLor.Infrastructure.Logging.IpcDiagLog.Write("UserWindow.ConsumePendingDeepLinkProductKeyAsync: product not resolved even after login (unknown/unpublished key) — dropping");return;}
                NavigateToProduct(productId.Value,section);
            }catch(Exception ex){IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ConsumePendingDeepLinkProductKeyAsync");IxveLor.Infrastructure.Logging.IpcDiagLog.Write(ex,"UserWindow.ConsumePendingDeepLinkProductKeyAsync: failed to resolve/navigate");}
        }
        /// <summary>
        /// Switches the shell between the login layout and the normal layout. In login mode the
        /// search is cleared and disabled, the bell is detached, the left nav is hidden and the nav
        /// column is resized.
        /// </summary>
        private void SetLoginMode(bool isLoginMode) {
            if(_shellSearch!=null){if(isLoginMode){_shellSearch.Clear();IxveLor.Infrastructure.Wpf.ShellSearchSections.Publish(_shellSearch,LeftNavPanel);}_shellSearch.IsAvailable=!isLoginMode;}
            if(_bellFeed==null)InitializeBell();
            // Leaving login mode attaches the feed, records the current account and resets the
            // feed, so the bell starts from that account's notifications.
            if(_bellFeed!=null){IxveLor.Infrastructure.Wpf.ShellWindow.SetBell(this,isLoginMode?null:_bellFeed);if(!isLoginMode){_bellAccountId=CurrentUserContext.Current.AccountId;_bellFeed.ResetAsync();}}
            if(FindName("LeftNavPanel") is Border leftNavPanel) leftNavPanel.Visibility=isLoginMode?Visibility.Collapsed:Visibility.Visible;
            if(Content is Grid mainGrid&&mainGrid.ColumnDefinitions.Count>0)mainGrid.ColumnDefinitions[0].Width=IxveLor.Infrastructure.Wpf.ShellWindow.NavWidth(this,isLoginMode);
        }
        private void RefreshButton_Click(object sender, RoutedEventArgs e) { ApplyRoute(_currentRoute); }
        /// <summary>
        /// Flips between dark and light based on the current mode, then updates the toggle icon.
        /// </summary>
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e) {
            var currentTheme = IxveLor.Infrastructure.Wpf.ThemeService.Instance.IsDarkMode 
                ? IxveLor.Infrastructure.Configuration.AppTheme.Dark 
                : IxveLor.Infrastructure.Configuration.AppTheme.Light;
            var newTheme = currentTheme == IxveLor.Infrastructure.Configuration.AppTheme.Dark 
                ? IxveLor.Infrastructure.Configuration.AppTheme.Light 
                : IxveLor.Infrastructure.Configuration.AppTheme.Dark;
            IxveLor.Infrastructure.Wpf.ThemeService.Instance.SwitchTheme(newTheme);
            UpdateThemeToggleIcon();
        }
        /// <summary>
        /// The icon shows the theme the button switches to: a sun in dark mode and a moon in light
        /// mode. The same text is used as the tooltip and as the accessible name.
        /// </summary>
        private void UpdateThemeToggleIcon() {
            ThemeToggleIcon.SetResourceReference(System.Windows.Shapes.Path.DataProperty, IxveLor.Infrastructure.Wpf.ThemeService.Instance.IsDarkMode ? "IconSun" : "IconMoon");
            var tooltip = IxveLor.Infrastructure.Wpf.ThemeService.Instance.IsDarkMode
                ? IxveLor.Infrastructure.Localization.LocalizationService.Instance["Settings_SwitchToLight"]
                : IxveLor.Infrastructure.Localization.LocalizationService.Instance["Settings_SwitchToDark"];
            ThemeToggleButton.ToolTip = tooltip;
            System.Windows.Automation.AutomationProperties.SetName(ThemeToggleButton, tooltip);
        }
        /// <summary>
        /// Logs out only after the user confirms the dialog.
        /// </summary>
        private async void LogoutButton_Click(object sender, RoutedEventArgs e) {
            if (IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(IxveLor.Infrastructure.Auth.SessionExit.ConfirmationMessage(), IxveLor.Infrastructure.Localization.LocalizationService.Instance["Auth_ConfirmLogoutTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await PerformLogoutAsync();
        }
        /// <summary>
        /// Logs out with the window disabled. Whether the logout succeeds or throws, the signed-out
        /// event is raised and the login page is shown, so the user always ends up signed out in
        /// the UI.
        /// </summary>
        private async System.Threading.Tasks.Task PerformLogoutAsync() {
            try {
                IsEnabled = false;
                await IxveLor.Infrastructure.Auth.SessionExit.LogoutAsync();
                IxveLor.Infrastructure.Events.LicenseEventBus.RaiseAuthStatusChanged(false);
                ShowLoginPageAfterLogout();
            } catch (Exception ex) {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "PerformLogoutAsync");
                IxveLor.Infrastructure.Events.LicenseEventBus.RaiseAuthStatusChanged(false);
                ShowLoginPageAfterLogout();
            } finally { IsEnabled = true; }
        }
        /// <summary>
        /// The notice flag is set only when the token refresh was rejected. The logout is queued on
        /// the dispatcher because the event may be raised off the UI thread.
        /// </summary>
        private void OnSessionExpired(object sender, IxveLor.Infrastructure.ApiClient.SessionExpiredEventArgs e){if(e.WasRefreshRejected)_pendingSessionExpiredNotice=true;Dispatcher.InvokeAsync(async()=>await PerformLogoutAsync());}
        /// <summary>
        /// Detaches from session expiry on close and drops the client reference.
        /// </summary>
        private void UserWindow_Closed(object sender, EventArgs e){if(_sessionApiClient!=null){_sessionApiClient.SessionExpired-=OnSessionExpired;_sessionApiClient=null;}}
        private void ShowLoginPageAfterLogout() { ApplyRoute(UserRoute.Login); }
        private void ClearStoredTokens() { try { var t = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.Security.ITokenStorage>(); t?.ClearTokens(); } catch (Exception ex) { IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ClearStoredTokens"); } }
        private void SettingsButton_Click(object sender, RoutedEventArgs e) { NavigateTo(UserRoute.Settings); }
        /// <summary>
        /// Checks the section button and tab for a route, and shows only the tabs that belong to
        /// that section. The tab bar is visible only when the section has more than one tab and the
        /// user is signed in.
        /// </summary>
        public void SelectNavItem(UserRoute route) {
            _isNavigating = true;
            var section=UserSections.SectionOf(route);
            var activeTab=UserSections.TabFor(route);
            var visibleTabs=section.HasValue?UserSections.TabsOf(section.Value):Array.Empty<UserRoute>();
            foreach(var(s,item)in SectionItems)if(item!=null)item.IsChecked=s==section;
            foreach(var(r,item)in TabItems){if(item==null)continue;item.Visibility=visibleTabs.Contains(r)?Visibility.Visible:Visibility.Collapsed;item.IsChecked=r==activeTab;}
            if(SectionTabsBar!=null)SectionTabsBar.Visibility=visibleTabs.Count>1&&CurrentUserContext.Current.IsAuthenticated?Visibility.Visible:Visibility.Collapsed;
            _isNavigating = false;
        }
        /// <summary>
        /// Resolves a page name. When the name carries a license id, the license detail is opened;
        /// otherwise the resolved route goes through the usual same-route check.
        /// </summary>
        public void NavigateTo(string pageName) {
            var target=UserRouteNames.Resolve(pageName);
            if(target.LicenseId is{} licenseId){NavigateToLicenseDetail(licenseId);return;}
            NavigateTo(target.Route);
        }
        /// <summary>
        /// Starts a new problem ticket only when the support tickets page is already shown; on any
        /// other page it does nothing.
        /// </summary>
        public async System.Threading.Tasks.Task OpenProblemReportAsync()
        {
            if(ContentFrame.Content is Pages.SupportTicketsPage support) await support.OpenCreateTicketAsync(true);
        }
        /// <summary>
        /// While signed out, the product is only stored as a pending deep link and the current page
        /// stays, so OnLoginSuccessful opens it after sign-in.
        /// </summary>
        public void NavigateToProduct(Guid productId, string section=null) {
            if(!CurrentUserContext.Current.IsAuthenticated){PendingDeepLinkProductId=productId;PendingDeepLinkSection=section;return;}
            _productDetailId = productId;_productDetailSection = section;NavigateTo(UserRoute.ProductDetail);
        }


    }
}
