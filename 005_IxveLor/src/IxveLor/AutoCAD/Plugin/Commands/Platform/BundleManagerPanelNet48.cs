using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxveLor.AutoCAD.Plugin.Resources;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// The .NET Framework edition's bundle manager palette: the bundles found in the ApplicationPlugins folders
    /// with their autoload state, painted from Net48Palette in AutoCAD's colour theme (AutoCadColorTheme).
    /// </summary>
    /// <remarks>
    /// The WPF control is a nested class, held as object and handed out as a UIElement, so that the command
    /// class, which holds a field of this type, loads where WPF is absent (Mono) until the palette is opened.
    /// </remarks>
    internal sealed class BundleManagerPanelNet48
    {
        private readonly object _view = new View();

        public static implicit operator UIElement(BundleManagerPanelNet48 panel) => (View)panel._view;

        /// <summary>Scans the bundle folders again and repaints the list.</summary>
        public void RefreshData() => ((View)_view).RefreshData();

        private sealed class View : UserControl
        {
            private const string ManifestName = "PackageContents.xml";
            private readonly TextBlock _title = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            private readonly Button _refresh = new Button { Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left };
            private readonly StackPanel _list = new StackPanel();
            private IDisposable _themeWatch;

            public View()
            {
                // The theme is read before the first paint, so the panel opens in the editor's theme.
                Net48Palette.IsDark = AutoCadColorTheme.IsDark();
                _title.Text = PluginStrings.BundleManager_Title;
                _refresh.Content = PluginStrings.BundleManager_Refresh;
                _refresh.Click += (s, e) => RefreshData();
                var root = new DockPanel { Margin = new Thickness(8) };
                DockPanel.SetDock(_title, Dock.Top);
                DockPanel.SetDock(_refresh, Dock.Top);
                root.Children.Add(_title);
                root.Children.Add(_refresh);
                root.Children.Add(new ScrollViewer { Content = _list, Margin = new Thickness(0, 8, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                Content = root;
                Loaded += (s, e) => _themeWatch ??= AutoCadColorTheme.Watch(Dispatcher, dark => { Net48Palette.IsDark = dark; RefreshData(); });
                Unloaded += (s, e) => { _themeWatch?.Dispose(); _themeWatch = null; };
                RefreshData();
            }

            public void RefreshData()
            {
                Background = Net48Palette.BgDark;
                _title.Foreground = Net48Palette.TextPrimary;
                _refresh.Background = Net48Palette.Accent;
                _refresh.Foreground = Net48Palette.TextOnAccentFill;
                _list.Children.Clear();
                foreach (string bundle in AutodeskBundlePaths.AllScanRoots.Where(Directory.Exists)
                    .SelectMany(root => Directory.GetDirectories(root, "*.bundle"))
                    .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                {
                    bool enabled = File.Exists(Path.Combine(bundle, ManifestName));
                    var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    var state = new TextBlock
                    {
                        Text = enabled ? PluginStrings.BundleManager_Loaded : PluginStrings.BundleManager_Disabled,
                        Foreground = enabled ? Net48Palette.SuccessText : Net48Palette.TextSecondary,
                        Margin = new Thickness(8, 0, 0, 0),
                    };
                    DockPanel.SetDock(state, Dock.Right);
                    row.Children.Add(state);
                    row.Children.Add(new TextBlock { Text = Path.GetFileName(bundle), Foreground = Net48Palette.TextPrimary, ToolTip = bundle });
                    _list.Children.Add(row);
                }
            }
        }
    }
}
