using IxveLor.Infrastructure.ApiClient;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Shared bottom strip for the app shell: connectivity readout, optional host lamp, versions and an
/// optional custom block at the end.
/// </summary>
public partial class ShellStatusBar : UserControl
{
    /// <summary>
    /// Whether the local-SDK connectivity readout is shown. True by default. A plugin shell hosts no
    /// SDK coordinates, so it sets this false to hide the readout (the area stays for the AI lamp).
    /// </summary>
    public static readonly DependencyProperty ShowsConnectionProperty =
        DependencyProperty.Register(nameof(ShowsConnection), typeof(bool), typeof(ShellStatusBar),
            new PropertyMetadata(true, OnShowsConnectionChanged));

    public bool ShowsConnection
    {
        get => (bool)GetValue(ShowsConnectionProperty);
        set => SetValue(ShowsConnectionProperty, value);
    }

    /// <summary>
    /// Mounts the live AI lamp. A plugin shell turns this on to show a lamp per connected plugin,
    /// driven by the host's connection registry; the SDK shell leaves it false, so its bar is unchanged.
    /// </summary>
    public static readonly DependencyProperty ShowsHostLampProperty =
        DependencyProperty.Register(nameof(ShowsHostLamp), typeof(bool), typeof(ShellStatusBar),
            new PropertyMetadata(false, OnShowsHostLampChanged));

    public bool ShowsHostLamp
    {
        get => (bool)GetValue(ShowsHostLampProperty);
        set => SetValue(ShowsHostLampProperty, value);
    }

    /// <summary>
    /// Produces the host-plugin connections feeding the lamp when <see cref="ShowsHostLamp"/> is on.
    /// Defaults to the in-process registry. Invoked when the lamp first mounts.
    /// </summary>
    internal static Func<IHostConnections> HostConnectionsFactory { get; set; } =
        () => new PluginHostConnections(
            IxveLor.Infrastructure.SdkGateway.PluginConnectionManager.Instance);

    private HostLampWatch? hostLampWatch;

    /// <summary>
    /// Optional custom block anchored to the end of the strip (after the connection and AI sections).
    /// Null adds nothing and leaves the strip as it is.
    /// </summary>
    public static readonly DependencyProperty ExtraContentProperty =
        DependencyProperty.Register(nameof(ExtraContent), typeof(object), typeof(ShellStatusBar),
            new PropertyMetadata((PropertyChangedCallback?)null));

    public object? ExtraContent
    {
        get => GetValue(ExtraContentProperty);
        set => SetValue(ExtraContentProperty, value);
    }

    /// <summary>
    /// Numeric local-SDK version ("1.2.3.4") shown as "SDK vX" on the right. Empty/null hides it.
    /// </summary>
    public static readonly DependencyProperty SdkVersionProperty =
        DependencyProperty.Register(nameof(SdkVersion), typeof(string), typeof(ShellStatusBar),
            new PropertyMetadata(null, OnSdkVersionChanged));

    public string? SdkVersion
    {
        get => (string?)GetValue(SdkVersionProperty);
        set => SetValue(SdkVersionProperty, value);
    }

    private static void OnSdkVersionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ShellStatusBar)d).RefreshSdkVersion();

    private void RefreshSdkVersion()
    {
        // Whitespace counts as empty, so "  " hides the section just as null does.
        if (string.IsNullOrWhiteSpace(SdkVersion))
        {
            SdkVersionSection.Visibility = Visibility.Collapsed;
            return;
        }
        // The localized format gets the version as argument {0}.
        SdkVersionText.Text = string.Format(LocalizationService.Instance[Strings.ShellSdkVersion], SdkVersion);
        SdkVersionSection.Visibility = Visibility.Visible;
    }

    public ShellStatusBar()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Filled in the constructor so the version shows before the first load; OnLoaded refreshes
        // it again.
        RefreshVersion();
    }

    private void RefreshVersion() =>
        VersionText.Text = AppVersionInfo.FormatDisplay(
            AppVersionInfo.Numeric, AppVersionInfo.Stage,
            hideStage: ShellWindow.HideStageInVersionDisplay);

    /// <summary>
    /// The status text key a connectivity state resolves to, or null when the section is hidden. Pure and
    /// static so it can be checked without instantiating a control that needs a resource host.
    /// </summary>
    public static string? ConnectionTextKeyFor(ConnectivityState state, bool showsConnection = true) =>
        !showsConnection ? null : state switch
        {
            ConnectivityState.Online => Strings.ShellConnectionOnline,
            ConnectivityState.Offline => Strings.ShellConnectionOffline,
            ConnectivityState.Unknown => null,
            _ => null
        };

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscriptions live only while loaded and are removed in OnUnloaded, so the static
        // sources do not keep an unloaded bar alive; a control loaded again subscribes again.
        ConnectivityMonitor.Instance.StateChanged += OnConnectivityStateChanged;
        LocalizationService.Instance.CultureChanged += OnCultureChanged;
        ShellWindow.ClientEnvironmentChanged += RefreshVersion;
        // Render reads the monitor's current state, because changes made while unloaded raised no
        // event here.
        Render();
        RefreshVersion();
        StartHostLamp();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ConnectivityMonitor.Instance.StateChanged -= OnConnectivityStateChanged;
        LocalizationService.Instance.CultureChanged -= OnCultureChanged;
        ShellWindow.ClientEnvironmentChanged -= RefreshVersion;
        // Only stopped here, not dropped, so the next Loaded restarts the same watch.
        hostLampWatch?.Stop();
    }

    private static void OnShowsHostLampChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (ShellStatusBar)d;
        if ((bool)e.NewValue)
        {
            // Before Loaded the lamp is left alone; OnLoaded starts it, so setting the property in
            // XAML does not start a watch early.
            if (bar.IsLoaded) bar.StartHostLamp();
        }
        else
        {
            // Turning the lamp off stops the watch but keeps it, so turning it back on resumes the
            // same connections source.
            bar.hostLampWatch?.Stop();
            bar.HostLampSection.Visibility = Visibility.Collapsed;
        }
    }

    private void StartHostLamp()
    {
        if (!ShowsHostLamp) return;
        // The watch is built once and reused, so the factory runs only on the first mount; later
        // Loaded events or toggles restart the same watch.
        hostLampWatch ??= new HostLampWatch(HostConnectionsFactory(), OnHostConnectionsReported, HostLampWatch.LivenessPeriod);
        hostLampWatch.Start();
    }

    private void OnHostConnectionsReported(System.Collections.Generic.IReadOnlyList<
        IxveLor.Infrastructure.SdkGateway.PluginConnectionInfo> connections)
        => Marshal(() => OnHostConnectionChanged(connections));

    private void OnHostConnectionChanged(System.Collections.Generic.IReadOnlyList<
        IxveLor.Infrastructure.SdkGateway.PluginConnectionInfo> connections)
    {
        // A report can arrive after the lamp was switched off and queued through the dispatcher;
        // rechecking here keeps a late report from showing the section again.
        var text = ShowsHostLamp ? HostLampWatch.TextFor(connections) : null;
        HostLampText.Text = text ?? string.Empty;
        HostLampSection.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnConnectivityStateChanged(object? sender, ConnectivityState state) => Marshal(Render);

    /// <summary>
    /// Both texts come from localized strings, so a culture change redraws the connection text and
    /// reformats the SDK version.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e) => Marshal(() => { Render(); RefreshSdkVersion(); });

    /// <summary>
    /// Runs inline when already on the interface thread, otherwise queues asynchronously; queued
    /// work runs later, so it must read current state rather than rely on what held at queue time.
    /// </summary>
    private void Marshal(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }

    private static void OnShowsConnectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ShellStatusBar)d).Render();

    private void Render()
    {
        var state = ConnectivityMonitor.Instance.State;
        var key = ConnectionTextKeyFor(state, ShowsConnection);
        // A null key covers both a hidden readout and an Unknown state, so Unknown hides the
        // section rather than guessing.
        if (key == null)
        {
            ConnectionSection.Visibility = Visibility.Collapsed;
            return;
        }
        ConnectionText.Text = LocalizationService.Instance.GetString(key);
        // A resource reference rather than a fixed brush, so the dot follows theme changes.
        ConnectionDot.SetResourceReference(
            System.Windows.Shapes.Shape.FillProperty,
            state == ConnectivityState.Online ? IxveLor.Infrastructure.Wpf.Theme.ThemeKeys.SuccessBrush : IxveLor.Infrastructure.Wpf.Theme.ThemeKeys.MutedTextBrush);
        ConnectionSection.Visibility = Visibility.Visible;
    }
}
