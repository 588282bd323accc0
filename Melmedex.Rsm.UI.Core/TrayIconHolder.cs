/*
 * Puts an application icon with a context menu into the system tray and routes its actions to the
 * owning main window. Help and About reuse that window's handlers, while double-clicking the icon
 * or choosing the open item shows the window.
 */
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Core
{
    internal class TrayIconHolder
    {
        private readonly SystemTrayIcon _tray;
        private readonly MainWindow _mainWindow;

        public bool Visible
        {
            get { return _tray.Visible; }
            set { _tray.Visible = value; }
        }

        public TrayIconHolder(MainWindow main)
        {
            _mainWindow = main;
            var menu = new ContextMenu();

            MenuItem item = new MenuItem(Message.Format("Help"));
            menu.Items.Add(item);
            item.Clicked += _mainWindow.HelpOption_Click;

            item = new MenuItem(Message.Format("About..."));
            menu.Items.Add(item);
            item.Clicked += _mainWindow.helpAboutRsmMenuItem_MenuItemClick;

            menu.Items.Add(new MenuSeparator());

            item = new MenuItem(Message.Format("Open Configuration View..."));
            menu.Items.Add(item);
            item.Clicked += item_MenuItemClick_openMainWin;

            item = new MenuItem(Message.Format("Exit"));
            menu.Items.Add(item);
            item.Clicked += item_MenuItemClick_exit;

            // The icon appears as soon as the holder is constructed, before any window is shown.
            _tray = new SystemTrayIcon
            {
                ContextMenu = menu,
                Icon = SingleInstance.GetAppIcon(),
                Text = SingleInstance.AppTitle,
                Visible = true
            };

            _tray.DoubleClick += tray_DoubleClick;
        }

        private void tray_DoubleClick(object sender, MouseEventArgs args)
        {
            _mainWindow.Show();
        }

        private void item_MenuItemClick_exit(object sender, MenuItemClickEventArgs args)
        {
            // Exits without forcing, so the window's CanExit check can refuse and leave the
            // application running; on success, Exit hides this icon through Visible.
            _mainWindow.Exit();
        }

        private void item_MenuItemClick_openMainWin(object sender, MenuItemClickEventArgs args)
        {
            _mainWindow.Show();
        }
    }
}
