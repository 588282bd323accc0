using System;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Core
{
    /// <summary>
    /// Base window for the config and monitor views; subclasses fill in the virtual hooks, and
    /// InitializeAndStart fixes the order in which they run.
    /// </summary>
    internal class MainWindow : ApplicationWindow
    {
        /// <summary>
        /// <code>true</code> once a refresh has been started and not yet released; <code>false</code> otherwise
        /// </summary>
        private bool _isRefreshing;

        /// <summary>
        /// This is a helper to enforce the logic for calling common methods required
        /// for the main window on subclass creation.
        /// </summary>
        protected static void InitializeAndStart(MainWindow mainWindow, bool trayMode = false)
        {
            mainWindow.Initialize();

            // In tray mode the window is not shown, so the timer is started here; otherwise Show
            // starts it on first display.
            if (trayMode)
            {
                mainWindow.StartTimer();
            }
            else
            {
                mainWindow.Show();
            }

            mainWindow.StartRequestWatcher();
        }

        protected Timer RefreshTimer { get; set; }
        protected TrayIconHolder TrayIcon { get; set; }
        protected bool AllowHide { get; set; }
        readonly HelpProvider _helpProvider = new HelpProvider();
        private bool _neverShown = true;

        public MainWindow(bool isRsmConfigApp = true)
            : base(isRsmConfigApp)
        {
            TrayIcon = null;
            AllowHide = false;
        }

        /// <summary>
        /// AddMenusAndToolbars and InitializeComponents run before ApplyCommonSettings, which needs
        /// RefreshTimer, created in InitializeCommonProperties.
        /// </summary>
        private void Initialize()
        {
            AddMenusAndToolbars();

            // Common initialization tasks
            InitializeCommonProperties();

            // Application-specific initial work
            InitializeComponents();
            BeforeClose += BeforeCloseHandler;
            Text = SingleInstance.AppTitle;

            InitializeLocalizedStrings();
            ApplyCommonSettings();
            LoadComponents();
        }

        public override void AddStatusBarMessageCallback()
        {
            //If the data should be refreshed on a timer, turn it off while a message is up
            StopTimer();
        }

        /// <summary>
        /// Clearing the flag lets the next tick refresh again; without it a refresh left pending
        /// while the message was shown would block every later refresh.
        /// </summary>
        public override void ClearStatusBarMessageCallback()
        {
            // Must be set to prevent the refresh existing due to a previous message
            _isRefreshing = false;

            // Turn the log refresh timer back on (if applicable)
            StartTimer();
        }

        private void InitializeCommonProperties()
        {
            Icon = SingleInstance.GetAppIcon();
            LocationChanged += LocationChangedHandler;
            SizeChanged += SizeChangedHandler;
            RefreshTimer = new Timer();

            RefreshTimer.Tick += refreshTimer_Tick;
        }

        // Common settings that we have to apply in a separate step because their values may
        // be required for the proper setup of controls in the StatusBar.
        private void ApplyCommonSettings()
        {
            // First handle the size and the location
            if (SingleInstance.Settings.MainFormLocation.IsEmpty ||
                SingleInstance.Settings.MainFormSize.IsEmpty ||
                RsmAppHelper.IsFormOffScreen(SingleInstance.Settings.MainFormLocation, SingleInstance.Settings.MainFormSize))
            {
                // A missing or off-screen saved position falls back to the subclass default, so
                // the window cannot open where it cannot be seen.
                SetDefaultLocationAndSize();
            }
            else
            {
                Location = SingleInstance.Settings.MainFormLocation;
                Size = SingleInstance.Settings.MainFormSize;
            }

            // A saved Minimized state is turned into Normal so the window never opens minimized.
            if (SingleInstance.Settings.WindowState == WindowState.Minimized)
            {
                //There is this bug where if you save minimized as the state, you'll minimize next time you open it, then.... un-minimizable.
                //To prevent this, we simply set minimized to normal to prevent this.
                SingleInstance.Settings.WindowState = WindowState.Normal;
            }

            WindowState = SingleInstance.Settings.WindowState;

            // Next we check the window state - this has a ripple effect on the controls and 
            // messes up the display if the size above isn't set first.
            if (SingleInstance.Settings.HideWhenMinimized)
            {
                // Hiding on minimize is only allowed when the subclass permits hiding, even if the
                // setting asks for it.
                HideWhenMinimized = AllowHide;
            }

            TopMost = SingleInstance.Settings.AlwaysOnTop;

            // With RefreshRate Paused the interval is left unset, and StartTimer and StopTimer do
            // nothing.
            if (SingleInstance.Settings.RefreshRate != RefreshRate.Paused)
                RefreshTimer.Interval = (int) SingleInstance.Settings.RefreshSpeed.TotalMilliseconds;
        }

        protected virtual void InitializeComponents()
        {
        }

        protected virtual void AddMenusAndToolbars()
        {
        }

        protected virtual void SetDefaultLocationAndSize()
        {
        }

        protected virtual void InitializeLocalizedStrings()
        {
        }

        protected virtual void LoadComponents()
        {
        }

        protected virtual bool CanExit(bool forceExit)
        {
            return true;
        }

        protected virtual void CleanupBeforeExit()
        {
        }

        protected virtual bool PreprocessRefresh(RefreshFormOption refreshOption)
        {
            return false;
        }

        protected virtual void ProcessRefresh(RefreshFormOption refreshOption)
        {
        }

        protected virtual void ShowStartupMessageIfApplicable()
        {
        }

        /// <summary>
        /// Size and location are saved only in the Normal state, so a maximized or minimized layout
        /// never replaces the remembered one.
        /// </summary>
        private void SizeChangedHandler(object sender, SizeChangedEventArgs args)
        {
            if (WindowState == WindowState.Normal)
            {
                SingleInstance.Settings.MainFormSize = Size;
            }
        }

        private void LocationChangedHandler(object sender, LocationChangedEventArgs args)
        {
            if (WindowState == WindowState.Normal)
            {
                SingleInstance.Settings.MainFormLocation = Location;
            }
        }

        /// <summary>
        /// Closing a window that can hide only hides it, and the application keeps running; a real
        /// exit may still be refused by CanExit, which cancels the close.
        /// </summary>
        private void BeforeCloseHandler(object sender, WindowCloseEventArgs e)
        {
            if (e.CloseApplication || !AllowHide)
            {
                if (!Exit(e.CloseApplication))
                {
                    e.InterruptClose = true;
                }
            }
            else
            {
                e.InterruptClose = true;
                Hide();
            }
        }

        public override void Show()
        {
            base.Show();
            if (WindowState == WindowState.Minimized)
            {
                if (SingleInstance.Settings.WindowState == WindowState.Minimized)
                {
                    //There is this bug where if you save minimized as the state, you'll minimize next time you open it, then.... un-minimizable.
                    //To prevent this, we simply set minimized to normal to prevent this.
                    SingleInstance.Settings.WindowState = WindowState.Normal;
                }

                WindowState = SingleInstance.Settings.WindowState;
            }

            // Show may be called from the tray while the window is behind others, so it is raised
            // explicitly.
            GlobalAPI.BringWindowToTop(Handle);

            // The timer and the start-up message run only on the first display, not on later
            // reopenings from the tray.
            if (_neverShown)
            {
                _neverShown = false;
                StartTimer();
                ShowStartupMessageIfApplicable();
            }
        }

        /// <summary>
        /// Exits the application if possible. Takes into consideration whether running jobs can be canceled.
        /// </summary>
        public bool Exit(bool forceExit = false)
        {
            if (!CanExit(forceExit))
            {
                return false;
            }

            string exitingStr = Message.Format("Exiting...");
            Console.WriteLine(exitingStr);
            StatusBarManager.AddMessage("MainWindow.Exit", exitingStr, true);

            // Watcher and timer are stopped before cleanup and settings are saved, so no refresh
            // runs while the application shuts down.
            StopRequestWatcher();

            // Be sure to stop the timer, if it is running
            StopTimer();

            if (TrayIcon != null)
                TrayIcon.Visible = false;

            CleanupBeforeExit();

            // Save the settings items that we have to take the responsibility to save
            Console.WriteLine("Saving settings...");
            SingleInstance.SaveSettings();

            // If the app started the help viewer, close it.
            QuitHelp();

            Application.Quit();
            return true;
        }

        internal void RefreshForm()
        {
            RefreshForm(RefreshFormOption.Normal);
        }

        internal void RefreshForm(RefreshFormOption refreshOption)
        {
            // A subclass may consume the refresh entirely; only then is the in-progress flag
            // skipped.
            if (PreprocessRefresh(refreshOption))
            {
                return;
            }

            // Only one refresh may be pending; _isRefreshing is cleared by
            // ClearStatusBarMessageCallback, never here.
            if (_isRefreshing)
            {
                return;
            }

            _isRefreshing = true;

            ProcessRefresh(refreshOption);
        }

        public void HelpOption_Click(object sender, EventArgs e)
        {
            ShowHelp("WB2:wb_rsm");
        }

        internal void ShowHelp(string helpId)
        {
            if (_helpProvider != null)
                _helpProvider.ShowHelp(helpId);
        }

        private void QuitHelp()
        {
            if (_helpProvider != null)
            {
                _helpProvider.QuitHelp();
            }
        }

        /// <summary>
        /// When the main window is hidden or minimized the dialog gets no owner and uses the
        /// default position, so it does not appear attached to an invisible window.
        /// </summary>
        private DialogResult ShowDialogBasedOnWindowState(Dialog dialog)
        {
            if (Visible && WindowState != WindowState.Minimized)
            {
                return dialog.ShowDialog(this);
            }
            dialog.StartLocation = Dialog.DialogStartLocation.WindowsDefaultLocation;
            return dialog.ShowDialog();
        }

        public void helpAboutRsmMenuItem_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            var about = new About();
            ShowDialogBasedOnWindowState(about);
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            RefreshForm(RefreshFormOption.OnTimer);
        }

        public void StopTimer()
        {
            if (SingleInstance.Settings.RefreshRate != RefreshRate.Paused)
                RefreshTimer.Stop();
        }

        public void StartTimer()
        {
            if (SingleInstance.Settings.RefreshRate != RefreshRate.Paused)
                RefreshTimer.Start();
        }
    }
}
