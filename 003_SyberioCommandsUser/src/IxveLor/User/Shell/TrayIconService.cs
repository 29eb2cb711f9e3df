/*
 * Wraps one H.NotifyIcon TaskbarIcon whose life runs Initialize, then Show or Hide, then Dispose.
 * Initialize builds the context menu and a hidden icon once. The menu items, a double-click and a
 * balloon click only raise this class's events or run the stored notification action, leaving the
 * work to subscribers. Until Initialize and after Dispose, every other method returns without
 * doing anything, and Dispose clears the icon so a later Initialize can build a new one.
 */
using System;
using System.Windows.Controls;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.User
{
    /// <summary>
    /// Значок панели в трее: меню «Показать», «Каталог», «Настройки», «Выход», число подключённых
    /// плагинов в подсказке и всплывающие уведомления (щелчок по уведомлению вызывает его действие).
    /// </summary>
    public sealed class TrayIconService : IDisposable
    {
        private TaskbarIcon? _icon;
        /// <summary>
        /// Holds the action for the balloon shown last. A newer ShowNotification replaces it, and a
        /// click consumes it.
        /// </summary>
        private Action? _notificationClick;

        public event EventHandler? ShowRequested;
        public event EventHandler? ExitRequested;
        public event EventHandler? CatalogRequested;
        public event EventHandler? SettingsRequested;

        /// <summary>Число подключённых плагинов; показывается после <see cref="UpdateStatus"/>.</summary>
        public int ConnectedPlugins { get; set; }

        public void Initialize()
        {
            // A second call keeps the existing icon and menu.
            if (_icon != null)
                return;

            var loc = LocalizationService.Instance;
            var menu = new ContextMenu();
            menu.Items.Add(MenuItem(loc["Tray_Show"], () => ShowRequested?.Invoke(this, EventArgs.Empty)));
            menu.Items.Add(MenuItem(loc["Tray_Catalog"], () => CatalogRequested?.Invoke(this, EventArgs.Empty)));
            menu.Items.Add(MenuItem(loc["Tray_Settings"], () => SettingsRequested?.Invoke(this, EventArgs.Empty)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem(loc["Tray_Exit"], () => ExitRequested?.Invoke(this, EventArgs.Empty)));

            // Created collapsed, so the icon appears only once Show is called.
            _icon = new TaskbarIcon
            {
                ContextMenu = menu,
                Visibility = System.Windows.Visibility.Collapsed,
            };
            // The image comes from the running executable, and when its path is unknown no Icon is
            // set.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                _icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
            _icon.TrayMouseDoubleClick += (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty);
            _icon.TrayBalloonTipClicked += (_, _) =>
            {
                // Cleared before invoking, so one balloon's action runs at most once. An action
                // that shows a new notification keeps that notification's own action.
                var click = _notificationClick;
                _notificationClick = null;
                click?.Invoke();
            };
            UpdateStatus();
        }

        private static MenuItem MenuItem(string header, Action raise)
        {
            var item = new MenuItem { Header = header };
            // The event is read when clicked, so handlers attached after Initialize still run.
            item.Click += (_, _) => raise();
            return item;
        }

        public void Show()
        {
            if (_icon == null)
                return;
            _icon.Visibility = System.Windows.Visibility.Visible;
            _icon.ForceCreate(false);
        }

        public void Hide()
        {
            // Hiding keeps the icon and its menu, so Show can bring it back.
            if (_icon != null)
                _icon.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>Подсказка значка: имя панели и число подключённых плагинов.</summary>
        public void UpdateStatus()
        {
            if (_icon == null)
                return;
            // Tray_StatusFmt is formatted with ConnectedPlugins, so a new count reaches the
            // tooltip only through this call.
            _icon.ToolTipText = LocalizationService.Instance.GetString("Tray_StatusFmt", ConnectedPlugins);
        }

        public void ShowNotification(string title, string message, TrayNotificationIcon icon, Action? onClick = null)
        {
            if (_icon == null)
                return;
            // Replaces any earlier action, and with onClick null a click on this balloon does
            // nothing.
            _notificationClick = onClick;
            // Any icon value other than Warning is shown as Info.
            _icon.ShowNotification(
                title,
                message,
                icon == TrayNotificationIcon.Warning ? NotificationIcon.Warning : NotificationIcon.Info);
        }

        public void Dispose()
        {
            _icon?.Dispose();
            // Nulling the field after Dispose makes the other methods do nothing and lets
            // Initialize build a fresh icon.
            _icon = null;
            _notificationClick = null;
        }
    }
}
