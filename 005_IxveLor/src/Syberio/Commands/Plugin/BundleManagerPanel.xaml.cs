/*
 * Code-behind for the bundle manager panel: it sets up localized labels, binds a view model, and
 * keeps a light or dark theme that follows the AutoCAD window colour. The theme is applied once at
 * construction. A colour watch is started on Loaded and disposed on Unloaded, so it runs only
 * while the panel is shown. Each load, and each external RefreshData call, asks the view model to
 * refresh, and failures are recorded rather than thrown.
 */
using System.Windows;
using System.Windows.Controls;
using Syberio.Commands.Plugin.ViewModels;
using IxveLor.AutoCAD.Plugin.Resources;

namespace Syberio.Commands.Plugin;

public partial class BundleManagerPanel : UserControl
{
    private readonly BundleManagerViewModel _viewModel;
    /// <summary>
    /// The merged dictionary now in use, kept so it can be removed on the next switch.
    /// </summary>
    private ResourceDictionary? _theme;
    /// <summary>
    /// Null until a theme has loaded, so the first ApplyTheme call never skips.
    /// </summary>
    private bool? _themeIsDark;
    /// <summary>
    /// Non-null only while a colour watch is active; OnLoaded and OnUnloaded use it to start and
    /// stop that watch.
    /// </summary>
    private IDisposable? _themeWatch;

    public BundleManagerPanel()
    {
        // The theme is merged before InitializeComponent, so its resources exist when the XAML is
        // parsed.
        LoadTheme();
        InitializeComponent();
        ApplyLocalizedStrings();
        _viewModel = new BundleManagerViewModel();
        DataContext = _viewModel;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _themeWatch?.Dispose();
        _themeWatch = null;
    }

    /// <summary>按 AutoCAD 当前窗口颜色加载/切换主题（深色⇄浅色）。</summary>
    private void LoadTheme() => ApplyTheme(IxveLor.AutoCAD.Plugin.Commands.Platform.AutoCadColorTheme.IsDark());

    private void ApplyTheme(bool isDark)
    {
        // If this is the theme already shown, nothing is reloaded.
        if (_themeIsDark == isDark) return;
        try
        {
            var path = isDark
                ? "pack://application:,,,/IxveLor.Infrastructure;component/src/Wpf/Themes/Dark.xaml"
                : "pack://application:,,,/IxveLor.Infrastructure;component/src/Wpf/Themes/Light.xaml";
            var theme = new ResourceDictionary { Source = new Uri(path) };
            // The old dictionary is removed first, so dark and light resources never stay merged
            // together.
            if (_theme != null) Resources.MergedDictionaries.Remove(_theme);
            Resources.MergedDictionaries.Add(theme);
            _theme = theme;
            // This is set only after the merge succeeds, so a failed load is retried on the next
            // call.
            _themeIsDark = isDark;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ApplyTheme");
        }
    }

    private void ApplyLocalizedStrings()
    {
        try
        {
            TxtTitle.Text = PluginStrings.BundleManager_Title;
            BtnRefresh.Content = PluginStrings.BundleManager_Refresh;
            RunFound.Text = PluginStrings.BundleManager_FilterAll;
            RunLoaded.Text = PluginStrings.BundleManager_Loaded;
            RunDisabled.Text = PluginStrings.BundleManager_Disabled;
            BtnSortName.Content = PluginStrings.BundleManager_SortByName;
            BtnSortStatus.Content = PluginStrings.BundleManager_SortByStatus;
            TxtGroupIxvelor.Text = PluginStrings.BundleManager_GroupIxvelor;
            TxtGroupOther.Text = PluginStrings.BundleManager_GroupOther;
            BtnOpenUserPanel.Content = PluginStrings.BundleManager_OpenUserPanel;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ApplyLocalizedStrings");
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If the panel is unloaded and loaded again, the watch was disposed and nulled, so it is
        // created anew here.
        if (_themeWatch == null)
        {
            // The colour is read again because it may have changed while the panel was unloaded.
            ApplyTheme(IxveLor.AutoCAD.Plugin.Commands.Platform.AutoCadColorTheme.IsDark());
            _themeWatch = IxveLor.AutoCAD.Plugin.Commands.Platform.AutoCadColorTheme.Watch(
                Dispatcher, isDark => ApplyTheme(isDark));
        }

        try
        {
            await _viewModel.RefreshAsync();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "OnLoaded");
        }
    }

    /// <summary>
    /// Errors cannot reach callers of this async void method, so they are recorded here.
    /// </summary>
    public async void RefreshData()
    {
        try
        {
            await _viewModel.RefreshAsync();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "RefreshData");
        }
    }

    private void OpenUserPanel_Click(object sender, RoutedEventArgs e)
    {
        IxveLor.Infrastructure.Plugin.UserPanelLauncher.Open();
    }
}
