/*
 * Defines AutoCAD commands that show, hide and refresh a dockable palette hosting the WPF bundle
 * manager panel. Another command prints plugin information and the command list to the command
 * line. The palette and panel are created on the first show and kept in static fields, so all
 * command instances share them for the rest of the session. When the palette changes state while
 * visible, the panel reloads its data through its own dispatcher.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Drawing;
using System.Windows;
using System.Windows.Forms.Integration;
using IxveLor.AutoCAD.Plugin.BundleManagement;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using ApiStrings = IxveLor.AutoCAD.Plugin.Resources.PluginStrings;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.AutoCAD.Plugin.Diagnostics;

namespace Syberio.Commands.Plugin
{
    /// <summary>
    /// 平台管理插件命令
    /// </summary>
    public class PluginCommand
    {
        /// <summary>
        /// Once this is set, EnsurePaletteSetCreated returns at once and no second palette is
        /// built.
        /// </summary>
        private static PaletteSet? _paletteSet;
        private static BundleManagerPanel? _panel;
        /// <summary>
        /// Fixed identity passed to the PaletteSet constructor. AutoCAD keys a palette set's saved
        /// layout to this Guid, so it must stay constant.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890");
        
        // 获取本地化服务实例（快捷方式）
        private static LocalizationService Loc => LocalizationService.Instance;

        #region 主要命令
        
        /// <summary>
        /// GGPLATFORM - 打开平台管理面板（主命令）
        /// </summary>
        [CommandMethod("GGPLATFORM")]
        public void ShowPlatformPanel()
        {
            // The null check covers the case where creation threw before the palette set was
            // assigned.
            EnsurePaletteSetCreated();
            if (_paletteSet != null) _paletteSet.Visible = true;
        }
        
        [CommandMethod("GGPLATFORM_PANEL")]
        public void ShowPlatformPanelAlt()
        {
            ShowPlatformPanel();
        }

        [CommandMethod("GGPLATFORM_HIDE")]
        public void HidePlatformPanel()
        {
            if (_paletteSet != null)
                _paletteSet.Visible = false;
        }

        [CommandMethod("GGPLATFORM_REFRESH")]
        public void RefreshPlatformPanel()
        {
            // Does nothing until GGPLATFORM has created the panel.
            _panel?.RefreshData();
        }

        [CommandMethod("GGINFO")]
        public void ShowInfo()
        {
            // Returns silently when no drawing document is active.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            
            doc.Editor.WriteMessage("\n========================================\n");
            // Header lines come from PluginInfoText, and each is indented by two spaces.
            foreach (var line in PluginInfoText.Header(ShellWindow.HideStageInVersionDisplay))
                doc.Editor.WriteMessage($"  {line}\n");
            doc.Editor.WriteMessage("========================================\n");
            doc.Editor.WriteMessage($"  {ApiStrings.Cmd_Commands}:\n");
            doc.Editor.WriteMessage($"    GGPLATFORM         - {ApiStrings.Cmd_OpenManager}\n");
            doc.Editor.WriteMessage($"    GGPLATFORM_PANEL   - {ApiStrings.Cmd_SameAsMain}\n");
            doc.Editor.WriteMessage($"    GGPLATFORM_HIDE    - {ApiStrings.Cmd_HidePanel}\n");
            doc.Editor.WriteMessage($"    GGPLATFORM_REFRESH - {ApiStrings.Cmd_RefreshData}\n");
            doc.Editor.WriteMessage($"    GGINFO             - {ApiStrings.Cmd_PluginInfo}\n");
            doc.Editor.WriteMessage("========================================\n");
        }
        #endregion
        
        /// <summary>
        /// 确保 PaletteSet 已创建
        /// </summary>
        private void EnsurePaletteSetCreated()
        {
            if (_paletteSet != null) return;

            // Runs the same host declaration and bootstrapper calls as PlatformPluginApp's
            // infrastructure setup before any UI is built.
            try
            {
                // 探针：声明运行宿主
                RunningHostProbe.DeclareToInfrastructure();

                // 确保应用类型路径优先级已初始化（与 PlatformPluginApp 保持一致）
                AppBootstrapper.InitializeInPluginHost(AppType.AutoCad);

                // The palette has auto-hide, close and properties-menu buttons, a minimum size of
                // 280 by 400, and docks only to the top or left.
                _paletteSet = new PaletteSet("IxveLor Platform", PaletteSetGuid)
                {
                    Style = PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowCloseButton |
                            PaletteSetStyles.ShowPropertiesMenu,
                    MinimumSize = new System.Drawing.Size(280, 400),
                    DockEnabled = DockSides.Top | DockSides.Left
                };

                // 创建 WPF 面板
                _panel = new BundleManagerPanel();

                // 创建 ElementHost 并嵌入 WPF UserControl
                var elementHost = new ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = _panel
                };

                // PaletteSet.Add takes a WinForms control, so the WPF panel is wrapped in a docked
                // ElementHost.
                _paletteSet.Add(Loc["Plugin_PaletteTitle"], elementHost);
                
                // 订阅PaletteSet可见性变化事件
                _paletteSet.StateChanged += OnPaletteSetStateChanged;
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(EnsurePaletteSetCreated));
                // Errors are shown to the user in a localized message box with the exception
                // message, instead of failing the command.
                System.Windows.MessageBox.Show(
                    Loc.GetString("Plugin_PanelInitErrorFmt", ex.Message), 
                    Loc["Common_Error"], 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// PaletteSet状态变化事件处理
        /// </summary>
        private void OnPaletteSetStateChanged(object s, PaletteSetStateEventArgs e)
        {
            // 当面板可见时刷新数据（比如从GGPLATFORM打开或通过Visible属性变为true时）
            if (_paletteSet?.Visible == true) 
            {
                // Any state change while the palette is visible queues a refresh on the panel's
                // dispatcher rather than running it inside the event. The returned dispatcher
                // operation is discarded.
                _ = _panel?.Dispatcher.BeginInvoke(() => _panel?.RefreshData());
            }
        }
    }
}
