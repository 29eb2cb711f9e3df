/*
 * Provides the AutoCAD commands that open, hide and refresh a dockable palette holding a WPF
 * bundle manager panel, plus one that prints plugin info and the command list to the command line.
 * The palette set and panel sit in static fields, so the first GGPLATFORM creates them and later
 * calls reuse them. EnsurePaletteSetCreated must run before the palette is shown. Its StateChanged
 * handler then reloads the panel's data whenever the palette becomes visible.
 */
#nullable enable
namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    using System;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Forms.Integration;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.Windows;
    using IxveLor.AutoCAD.Plugin.Resources;
    using IxveLor.AutoCAD.Plugin.Diagnostics;
    using System.Windows.Forms;

public class PlatformCommandsNet48
    {
        /// <summary>
        /// Static, so every instance of this command class shares one palette set; it stays null
        /// until creation succeeds.
        /// </summary>
        private static PaletteSet? _paletteSet;
        private static readonly Guid PaletteSetGuid = new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567891");
        private static BundleManagerPanelNet48? _panel;

        [CommandMethod("GGPLATFORM")]
        public void ShowPlatformPanel()
        {
            EnsurePaletteSetCreated();
            // Creation can fail and leave the field null; in that case the command does nothing
            // beyond the error box already shown.
            if (_paletteSet != null)
            {
                _paletteSet.Visible = true;
            }
        }

        [CommandMethod("GGPLATFORM_HIDE")]
        public void HidePlatformPanel()
        {
            if (_paletteSet != null)
            {
                _paletteSet.Visible = false;
            }
        }

        [CommandMethod("GGPLATFORM_REFRESH")]
        public void RefreshPlatformPanel() { _panel?.RefreshData(); }

        [CommandMethod("GGINFO")]
        public void ShowInfo()
        {
            // Without an active document there is no editor to write to, so the command returns
            // silently.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is not { } doc) return;
            doc.Editor.WriteMessage("\n========================================\n");
            // Which header lines appear depends on whether the client config marks a production
            // address.
            foreach (string line in PluginInfoText.Header(PluginProductionAddress.IsProductionByClientConfig()))
                doc.Editor.WriteMessage($"  {line}\n");
            doc.Editor.WriteMessage("========================================\n");
            doc.Editor.WriteMessage($"  {PluginStrings.Cmd_Commands}:\n");
            doc.Editor.WriteMessage($"    GGPLATFORM        - {PluginStrings.Cmd_OpenManager}\n");
            doc.Editor.WriteMessage($"    GGPLATFORM_HIDE   - {PluginStrings.Cmd_HidePanel}\n");
            doc.Editor.WriteMessage($"    GGPLATFORM_REFRESH - {PluginStrings.Cmd_RefreshData}\n");
            doc.Editor.WriteMessage($"    GGINFO            - {PluginStrings.Cmd_PluginInfo}\n");
            doc.Editor.WriteMessage("========================================\n");
        }

        private void EnsurePaletteSetCreated()
        {
            // Creation happens only once, so later calls reuse the palette set and the
            // StateChanged handler is never attached twice.
            if (_paletteSet != null)
            {
                return;
            }

            try
            {
                // Also tries to start the UserPanel process here; that call returns at once if one
                // is already running, and it logs rather than throws on failure.
                PlatformPluginAppNet48.TryStartUserPanel();
                _paletteSet = new PaletteSet("IxveLor Platform", PaletteSetGuid)
                {
                    Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu,
                    MinimumSize = new System.Drawing.Size(280, 400),
                    DockEnabled = DockSides.Left | DockSides.Right
                };

                _panel = new BundleManagerPanelNet48();
                // The WPF panel needs an ElementHost to sit inside the WinForms-based palette, and
                // Fill makes it take the whole palette area.
                var host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _panel
                };

                _paletteSet.Add(PluginStrings.Plugin_PaletteTitle, host);
                _paletteSet.StateChanged += OnPaletteSetStateChanged;
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the user instead of escaping the command.
                LicenseApiClient.WriteLog(ex, nameof(EnsurePaletteSetCreated));
                System.Windows.MessageBox.Show(string.Format(PluginStrings.Plugin_PanelInitErrorFmt, ex.Message), PluginStrings.Common_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void OnPaletteSetStateChanged(object? sender, PaletteSetStateEventArgs e)
        {
            // This fires on any state change, but the panel is refreshed only when the palette
            // ends up visible and the panel exists.
            if (_paletteSet?.Visible == true && _panel != null)
            {
                _panel.RefreshData();
            }
        }
    }
}
