/*
 * Builds and runs the cluster configuration window. The left pane holds the configuration tree,
 * and the right pane has one host panel that receives whichever page a Load method adds: welcome,
 * placeholder, cluster configuration or queue properties, credentials, or settings.
 * InitializeComponents and AddMenusAndToolbars create the controls that
 * InitializeLocalizedStrings, LoadComponents and CleanupBeforeExit later use, so they must run
 * first. Loading and the View Refresh item wait briefly for the shared asynchronous configuration
 * getter, then refresh the form, which repopulates the tree and reloads the active properties
 * pages. A static counter lets nested operations disable the tree and re-enable it in matching
 * pairs.
 */
using System;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.Client.Core;

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
    /// <summary>
    /// The constructor is private, so windows are created only through CreateMainWindow.
    /// </summary>
    internal class ConfigMainWindow : MainWindow
    {
        
        /// <summary>
        /// Shared singleton captured at construction and disposed in CleanupBeforeExit; other
        /// methods reach the same object through AsyncConfigurationGetter.Instance.
        /// </summary>
        private readonly AsyncConfigurationGetter _asyncConfigurationGetter;

        private VSplitContainer _verticalSplitContainer;
        
        /// <summary>
        /// Wrapper returned by the configuration tree; its Enabled flag follows the interactivity
        /// counter.
        /// </summary>
        private TableLayoutPanel _configurationTreePanel;
        
        private Menu _fileMenu;
        private MenuItem _fileCloseMenuItem;
        private MenuItem _fileExitMenuItem;
        
        private Menu _viewMenu;
        /// <summary>
        /// The update speed, Always On Top and Hide When Minimized items are created only when
        /// _newView is false, and Hide When Minimized also needs AllowHide, so otherwise they are
        /// null. Code that touches them is guarded by _newView or a null check, or runs only from
        /// handlers attached in that branch.
        /// </summary>
        private Menu _viewUpdateSpeedMenu;
        private MenuItem _viewRefreshNowMenuItem;
        private MenuItem _viewUpdateSpeedHighMenuItem;
        private MenuItem _viewUpdateSpeedNormalMenuItem;
        private MenuItem _viewUpdateSpeedLowMenuItem;
        private MenuItem _viewUpdateSpeedPausedMenuItem;
        private MenuItem _viewAlwaysOnTopMenuItem;
        private MenuItem _viewHideWhenMinimizedMenuItem;

        private Menu _helpMenu;
        private MenuItem _helpRsmHelpMenuItem;
        private MenuItem _helpAboutRsmMenuItem;

        /// <summary>
        /// Static, so every window instance shares it. Each disable adds one and each enable
        /// subtracts one, and interaction is allowed while it is zero or below.
        /// </summary>
        private static int _interactivityDisabledCount;
        /// <summary>
        /// Status bar key shared by every disable message; an enable call that carries a message
        /// removes whatever is stored under it.
        /// </summary>
        private const string InteractivityStatusId = "SetInteractivityEnabled";

        /// <summary>
        /// Created lazily by GetConfigurationPropertiesPanel and reused for both cluster
        /// configuration and configured queue pages.
        /// </summary>
        private ClusterConfigurationPropertiesPanel _clusterConfigurationPropertiesPanel;
        /// <summary>
        /// Host panel placed in the right pane of the splitter; every Load method adds its page
        /// here.
        /// </summary>
        private TableLayoutPanel _propertiesPlaceholderPanel;
        /// <summary>
        /// Separate empty panel with the same layout, which LoadEmptyPanel adds into the host; it
        /// is a different object from the host even though both come from
        /// InitializePropertiesPlaceholderPanel.
        /// </summary>
        private TableLayoutPanel _placeholderPanel;
        private TableLayoutPanel _welcomePanel;


        /// <summary>
        /// true if the simplified View menu is used, false otherwise. 
        /// </summary>
        private readonly bool _newView = true;


        #region Startup

        /// <summary>
        /// Creates a new instance of the main RSM window.
        /// </summary>
        /// <param name="trayMode">true if form should be launched in system tray, false otherwise</param>
        public static void CreateMainWindow(bool trayMode=false)
        {
            // Settings are loaded before the window is built, because LoadComponents and the menu
            // code read SingleInstance settings and images.
            SingleInstance.LoadSettings(true);

            var window = new ConfigMainWindow();
            // trayMode is passed through unchanged; InitializeAndStart decides how the window
            // starts.
            InitializeAndStart(window, trayMode);
       }


        /// <summary>
        /// Adds the configuration tree and properties panels to their respective
        /// panes on the main window.
        /// </summary>
        protected override void InitializeComponents()
        {
            // The split container must exist before LoadComponents sets its SplitPercent and
            // before CleanupBeforeExit reads it back.
            _verticalSplitContainer = new VSplitContainer();
            // Building the tree panel also assigns CofigurationTree, which LoadComponents and the
            // refresh paths call later.
            _configurationTreePanel = InitializeConfigurationTreePanel();
            _verticalSplitContainer.SetPanel1(_configurationTreePanel, false);
            // InitializePanel2 first puts the welcome page into the host panel, then returns that
            // same host for the right pane.
            _verticalSplitContainer.SetPanel2(InitializePanel2(), false);

            Add(_verticalSplitContainer);
        }

        /// <summary>
        /// Adds the File, View and Help menus to the menu bar of the main window.
        /// </summary>
        protected override void AddMenusAndToolbars()
        {
            MenuBar menu = CreateMenuBar();

            _fileMenu = new Menu("File");
            menu.Items.Add(_fileMenu);

            _viewMenu = new Menu("View");
            menu.Items.Add(_viewMenu);

            _helpMenu = new Menu("Help");
            menu.Items.Add(_helpMenu);


            // The item is always created, even without a tray icon, because
            // InitializeLocalizedStrings sets its text unconditionally. It is added to the menu
            // only when TrayIcon is not null.
            _fileCloseMenuItem = new MenuItem("Minimize to System Tray");
            if (TrayIcon != null)
            {
                _fileMenu.Items.Add(_fileCloseMenuItem);
            }
            _fileCloseMenuItem.Clicked +=
                fileCloseMenuItem_MenuItemClick;

            _fileExitMenuItem = new MenuItem("Exit");
            _fileMenu.Items.Add(_fileExitMenuItem);
            _fileExitMenuItem.Clicked +=
                fileExitMenuItem_MenuItemClick;

            // The job monitor entry and its trailing separator appear only when the native job
            // monitor is enabled. Its text is localized here, and InitializeLocalizedStrings does
            // not touch it again.
            if (RsmAppHelper.IsNativeJobMonitorEnabled(true))
            {
                var viewOpenMonMenuItem =
                    new MenuItem(Message.Format("Open Job Monitor") + "...");

                _viewMenu.Items.Add(viewOpenMonMenuItem );

                viewOpenMonMenuItem.Image = SingleInstance.GetImage("RSM-JobMonitor-32x32");
                viewOpenMonMenuItem.Clicked += viewOpenMonitor_MenuItemClick;
                _viewMenu.Items.Add(new MenuSeparator());
            }

            // _newView is readonly and set only by its initializer, so the single Refresh item is
            // built. The else branch builds the Refresh Now item plus the Update Speed, Always On
            // Top and Hide When Minimized entries.
            if (_newView)
            {
                // In this branch Refresh resynchronizes and reloads the configuration through
                // viewRefreshMenuItem_MenuItemClick, rather than only refreshing the form.
                _viewRefreshNowMenuItem = new MenuItem("Refresh");
                _viewMenu.Items.Add(_viewRefreshNowMenuItem);
                _viewRefreshNowMenuItem.Image = SingleInstance.GetImage("RSM-Refresh-16x16");
                _viewRefreshNowMenuItem.Clicked += viewRefreshMenuItem_MenuItemClick;
            }
            else
            {
                _viewRefreshNowMenuItem = new MenuItem("Refresh Now");
                _viewMenu.Items.Add(_viewRefreshNowMenuItem);
                _viewRefreshNowMenuItem.Image = SingleInstance.GetImage("RSM-Refresh-16x16");
                _viewRefreshNowMenuItem.Clicked += 
                    viewRefreshNowMenuItem_MenuItemClick;

                _viewUpdateSpeedMenu = new Menu("Update Speed");
                _viewMenu.Items.Add(_viewUpdateSpeedMenu);

                // All four speed items share one handler. It tells them apart by comparing the
                // sender with these fields, then checks only the clicked item.
                _viewUpdateSpeedHighMenuItem = new MenuItem("High");
                _viewUpdateSpeedMenu.Items.Add(_viewUpdateSpeedHighMenuItem);
                _viewUpdateSpeedHighMenuItem.IsCheckable = true;
                _viewUpdateSpeedHighMenuItem.Clicked += 
                    HandleUpdateSpeedMenuItem_Click;

                _viewUpdateSpeedNormalMenuItem = new MenuItem("Normal");
                _viewUpdateSpeedMenu.Items.Add(_viewUpdateSpeedNormalMenuItem);
                _viewUpdateSpeedNormalMenuItem.IsCheckable = true;
                _viewUpdateSpeedNormalMenuItem.Clicked +=
                    HandleUpdateSpeedMenuItem_Click;

                _viewUpdateSpeedLowMenuItem = new MenuItem("Low");
                _viewUpdateSpeedMenu.Items.Add(_viewUpdateSpeedLowMenuItem);
                _viewUpdateSpeedLowMenuItem.IsCheckable = true;
                _viewUpdateSpeedLowMenuItem.Clicked += 
                    HandleUpdateSpeedMenuItem_Click;

                _viewUpdateSpeedPausedMenuItem = new MenuItem("Paused");
                _viewUpdateSpeedMenu.Items.Add(_viewUpdateSpeedPausedMenuItem);
                _viewUpdateSpeedPausedMenuItem.IsCheckable = true;
                _viewUpdateSpeedPausedMenuItem.Clicked += 
                    HandleUpdateSpeedMenuItem_Click;

                _viewMenu.Items.Add(new MenuSeparator());

                _viewAlwaysOnTopMenuItem = new MenuItem("Always On Top");
                _viewMenu.Items.Add(_viewAlwaysOnTopMenuItem);
                _viewAlwaysOnTopMenuItem.IsCheckable = true;
                _viewAlwaysOnTopMenuItem.Clicked +=
                    viewAlwaysOnTopMenuItem_MenuItemClick;

                // Hide When Minimized is offered only when the base window allows hiding;
                // otherwise the field stays null.
                if (AllowHide)
                {
                    _viewHideWhenMinimizedMenuItem = new MenuItem("Hide When Minimized");
                    _viewMenu.Items.Add(_viewHideWhenMinimizedMenuItem);
                    _viewHideWhenMinimizedMenuItem.IsCheckable = true;
                    _viewHideWhenMinimizedMenuItem.Clicked +=
                        viewHideWhenMinimizedMenuItem_MenuItemClick;
                }
           }

            // This text is a plain placeholder; InitializeLocalizedStrings replaces it with
            // localized text that carries access-key markers.
            _helpRsmHelpMenuItem = new MenuItem("MELMEDEX Remote Solve Manager &Help");
            _helpMenu.Items.Add(_helpRsmHelpMenuItem);
            _helpRsmHelpMenuItem.Image = SingleInstance.GetImage("RSM-Help-16x16");
            _helpRsmHelpMenuItem.Clicked += 
                HelpOption_Click;

            _helpAboutRsmMenuItem = new MenuItem("About MELMEDEX Remote Solve Manager...");
            _helpMenu.Items.Add(_helpAboutRsmMenuItem);
            _helpAboutRsmMenuItem.Clicked +=
                helpAboutRsmMenuItem_MenuItemClick;
        }

        /// <summary>
        /// Sets the main window's default location and size.
        /// </summary>
        protected override void SetDefaultLocationAndSize()
        {
            Location = new Point(200, 100);
            Size = new Size(1150, 850);
        }

        /// <summary>
        /// Initializes all localize strings.
        /// </summary>
        protected override void InitializeLocalizedStrings()
        {
            // Every menu field read here must already exist, so this has to run after
            // AddMenusAndToolbars.
            _fileMenu.Text = Message.Format("&File");
            _fileCloseMenuItem.Text = Message.Format("&Minimize to System Tray");
            _fileExitMenuItem.Text = Message.Format("&Exit");

            // Null when the item was not built, either in the simplified view or when hiding is
            // not allowed.
            if (_viewHideWhenMinimizedMenuItem != null)
            {
                _viewHideWhenMinimizedMenuItem.Text = Message.Format("&Hide When Minimized");
            }
            
            _viewMenu.Text = Message.Format("&View");
            if (_newView)
            {
                _viewRefreshNowMenuItem.Text = Message.Format("Refresh");
            }
            else
            {
                _viewRefreshNowMenuItem.Text = Message.Format("&Refresh Now");
                _viewUpdateSpeedMenu.Text = Message.Format("&Update Speed");
                _viewUpdateSpeedHighMenuItem.Text = Message.Format("&High");
                _viewUpdateSpeedNormalMenuItem.Text = Message.Format("&Normal");
                _viewUpdateSpeedLowMenuItem.Text = Message.Format("&Low");
                _viewUpdateSpeedPausedMenuItem.Text = Message.Format("&Paused");
                _viewAlwaysOnTopMenuItem.Text = Message.Format("&Always On Top");
            }

            _helpMenu.Text = Message.Format("&Help");
            _helpRsmHelpMenuItem.Text = Message.Format("MELMEDEX Remote Solve Manager &Help");
            _helpAboutRsmMenuItem.Text = Message.Format("&About MELMEDEX Remote Solve Manager...");

            // The title is rebuilt here so it is localized along with the menus and shows the
            // current storage directory.
            UpdateTitle();
        }

        /// <summary>
        /// Loads RSM configuration and local configuration.
        /// Resets user interface to match the settings.
        /// </summary>
        protected override void LoadComponents()
        {
            // The container may reject the stored split percent. The catch logs the bad value,
            // overwrites it in settings with 0.2 and applies that value, so the bad value does not
            // come back on the next start.
            try
            {
                _verticalSplitContainer.SplitPercent =
                    SingleInstance.ConfigSettings.VerticalSplitterPercent;
            }
            catch (Exception exception)
            {
                Console.WriteLine("\nWrong SplitPercent value: {0}", SingleInstance.ConfigSettings.VerticalSplitterPercent);
                Console.WriteLine("--- Exception: {0}\n", exception.Message);
                SingleInstance.ConfigSettings.VerticalSplitterPercent = 0.2F;
                _verticalSplitContainer.SplitPercent =
                    SingleInstance.ConfigSettings.VerticalSplitterPercent;
            }
            
            // Syncs the check marks with settings; in the simplified view it returns at once.
            ApplyViewMenuOptions();

            // The status bar message object is disposed when the block ends, so the message stays
            // up for the wait and the tree initialization.
            using (AddStatusBarMessage("LoadConfiguration",
                                       Message.Format("Loading Cluster Configurations...")))
            {
                // Blocks for up to about five seconds while the asynchronous configuration loads,
                // then refreshes the form if loading finished without error.
                CheckConfigurationLoaded(true);

                // Tree nodes are initialized after the wait, so they see the loaded configuration
                // when it finished in time.
                CofigurationTree.InitializeTreeNodes();

                ClusterConfigurationPropertiesPanel.UseRadioGroupBox = false;
            }
        }

        /// <summary>
        /// Decides whether an exit may proceed; a forced exit is never refused.
        /// </summary>
        protected override bool CanExit(bool forceExit)
        {
            if (forceExit)
                return true; // on shutdown

            // With no pending submissions and no running configuration tests, the window closes
            // without prompting.
            if (!PendingSubmitTracker.AreSubmitsPending() && !ConfigurationTestManager.Instance.HasRunningTests())
                return true; // close w/o dialog unless there are running jobs

            // Otherwise a warning is shown and the exit is refused.
            string warning = Message.Format(
                "There are test jobs in progress. To be able to exit, you must abort any running tests or wait for them to finish.");
            MessageBox.Show(this, warning, Message.Format("Warning!"), MessageBoxType.Warning);
            return false; // don't close!
        }


        /// <summary>
        /// Releases resources and saves RSM configuration.
        /// </summary>
        protected override void CleanupBeforeExit()
        {
            // The split position is saved to settings first, so the next start restores it through
            // LoadComponents.
            SingleInstance.ConfigSettings.VerticalSplitterPercent =
                _verticalSplitContainer.SplitPercent;
            _asyncConfigurationGetter.Dispose();

            // Exiting is a static member on AsyncGetter, so the flag is set for the type as a
            // whole.
            AsyncGetter.Exiting = true;

            ConfigurationTestManager.ReleaseInstanceIfCreated();
        }

        /// <summary>
        /// Returns false for every refresh option; ProcessRefresh does the refresh work.
        /// </summary>
        protected override bool PreprocessRefresh(
            RefreshFormOption refreshOption)
        {
            return false;
        }

        /// <summary>
        /// Repopulates the configuration tree and refreshes the active configuration pages.
        /// </summary>
        protected override void ProcessRefresh(RefreshFormOption refreshOption)
        {
            using (var statusBarMessage = AddStatusBarMessage(
                "RefreshForm", Message.Format("Refreshing configuration...")))
            {
                // Recorded before repopulating, so a selection lost in the tree rebuild can be
                // logged to the console.
                var hadActiveProxy = ActiveProxy != null;

                CofigurationTree.PopulateConfigurationTreeNodes();

                if(hadActiveProxy && ActiveProxy == null)
                {
                    Console.WriteLine(@"* ActiveProxy nullified after tree populate");
                }

                ClusterConfigurationPropertiesPanel activeProxyPanel = GetActiveProxyPanel();
                if (activeProxyPanel != null)
                {
                    // OnConfigurationChange refreshes the pages with skipResync true. Other
                    // options resync, such as OnRefreshNow from CheckConfigurationLoaded or
                    // OnRefreshSpeed from the speed handler after leaving Paused.
                    var skipResync = refreshOption == RefreshFormOption.OnConfigurationChange;
                    activeProxyPanel.RefreshConfigurationPages(skipResync);
                }
            }
        }

        #endregion

        #region Constructor

       

        private ConfigMainWindow()
            : base(true)
        {
            _asyncConfigurationGetter = AsyncConfigurationGetter.Instance;

            // Starts with nothing active, so GetActiveProxyPanel returns null until ActiveProxy is
            // assigned.
            ActiveProxy = null;
            ActiveConfiguredQueue = null;
            ActiveSettingPanel = null;
        }

        #endregion

       

        #region Main Window Properties

        public static bool InteractivityEnabled
        {
            // Example: two disable calls raise the count to 2. The first enable brings it to 1 and
            // the tree stays disabled; the second brings it to 0 and re-enables the tree.
            get { return _interactivityDisabledCount <= 0; }
        }

        internal void SetInteractivityEnabled(bool enabled, string statusBarMessage = null)
        {
            // Calls must come in disable/enable pairs. The counter changes before the message
            // check, so it updates even when no message is given.
            _interactivityDisabledCount += enabled ? -1 : 1;
            _configurationTreePanel.Enabled = InteractivityEnabled;

            // Without a message only the counter and the tree panel change; any status text
            // already stored under the shared key stays.
            if (statusBarMessage == null)
                return;

            if (enabled)
                StatusBarManager.RemoveMessage(InteractivityStatusId);
            else
                StatusBarManager.AddMessage(InteractivityStatusId, statusBarMessage, false);
        }

        internal void ResetInteractivityEnabled()
        {
            // Clears every outstanding disable in one step and removes the status message.
            _interactivityDisabledCount = 0;
            _configurationTreePanel.Enabled = true;
            StatusBarManager.RemoveMessage(InteractivityStatusId);
        }

        /// <summary>
        /// ProcessRefresh and GetActiveProxyPanel treat null here as no cluster configuration in
        /// focus.
        /// </summary>
        internal ClusterConfigurationProxy ActiveProxy { get; set; }

        internal ConfiguredQueueInformation ActiveConfiguredQueue { get; set; }

        internal SettingsPanel ActiveSettingPanel { get; set; } 

        /// <summary>
        /// A null name is passed unchanged to InitializeConfigurationPages. The shared properties
        /// panel is reinitialized and its main panel is added to the host.
        /// </summary>
        internal void LoadClusterConfigPanel(string clusterConfigName = null)
        {
            GetPropertiesPlaceholderPanel().Controls.Add(
                    GetInitializedConfigurationPropertiesPanel(clusterConfigName));
        }

        /// <summary>
        /// Reuses the same properties panel as LoadClusterConfigPanel, passing a null cluster
        /// configuration name along with the queue name.
        /// </summary>
        internal void LoadConfiguredQueuePanel(string configuredQueueName)
        {
            GetPropertiesPlaceholderPanel().Controls.Add(
                GetInitializedConfigurationPropertiesPanel(null, configuredQueueName));
        }

        internal void LoadEmptyPanel()
        {
            // Adds the cached empty panel, so repeated calls add the same instance.
            GetPropertiesPlaceholderPanel().Controls.Add(GetPlaceholderPanel());
        }

        internal void LoadCredentialsPanel()
        {
            // A new credentials panel is built on every call, unlike the cached welcome and
            // placeholder panels.
            var credentialsPanel = new CredentialsPanel(this, "-16x16");
            GetPropertiesPlaceholderPanel().Controls.Add(credentialsPanel.Panel);
        }

        internal void LoadSettingsPanel()
        {
            // Stored in ActiveSettingPanel, replacing any earlier reference, so the current
            // settings page stays reachable through that property.
            ActiveSettingPanel = new SettingsPanel(this);
            GetPropertiesPlaceholderPanel().Controls.Add(ActiveSettingPanel.Control);
        }

        internal void LoadWelcomePanel()
        {
            GetPropertiesPlaceholderPanel().Controls.Add(GetWelcomePanel());
        }

        /// <summary>
        /// Gets the properties panel for the proxy that is currently in focus.
        /// </summary>
        internal ClusterConfigurationPropertiesPanel GetActiveProxyPanel()
        {
            // Checking ActiveProxy first avoids creating the properties panel when nothing is in
            // focus. Otherwise the shared panel is returned, and it is created on first use.
            if (ActiveProxy == null)
            {
                return null;
            }

            return GetConfigurationPropertiesPanel();
        }
        #endregion

        #region Welcome and Loading Panels

        private TableLayoutPanel InitializePanel2()
        {
            // Order matters: this call creates the host lazily and fills it with the welcome page
            // before the host is returned for the splitter.
            LoadWelcomePanel();
            return GetPropertiesPlaceholderPanel();
        }

        private TableLayoutPanel GetInitializedConfigurationPropertiesPanel(string ccName, string cqName = null)
        {
            // The shared panel is reinitialized with the given names, and its MainPanel, not the
            // wrapper object, is what goes into the host.
            var panel = GetConfigurationPropertiesPanel();
            panel.InitializeConfigurationPages(ccName, cqName);
            return panel.MainPanel;
        }

        private ClusterConfigurationPropertiesPanel GetConfigurationPropertiesPanel()
        {
            // Creates the panel once, on first request, and keeps it for every later call.
            return _clusterConfigurationPropertiesPanel ??
                   (_clusterConfigurationPropertiesPanel = ClusterConfigurationPropertiesPanel.CreateInstance(this));
        }

        private TableLayoutPanel GetPropertiesPlaceholderPanel()
        {
            return _propertiesPlaceholderPanel ?? ( _propertiesPlaceholderPanel =
                InitializePropertiesPlaceholderPanel());
        }

        private TableLayoutPanel GetPlaceholderPanel()
        {
            // Uses its own field, so this returns a second panel separate from the host, even
            // though the same method builds both.
            return _placeholderPanel ?? ( _placeholderPanel =
                InitializePropertiesPlaceholderPanel());
        }

        private TableLayoutPanel GetWelcomePanel()
        {
            // Built once and cached, so each LoadWelcomePanel call adds the same welcome instance.
            return _welcomePanel ?? ( _welcomePanel =
                CreateWelcomePanel());
        }

        #endregion


        #region Configuration Tree Panel
        internal ConfigurationTree CofigurationTree { get; private set; }

        private TableLayoutPanel InitializeConfigurationTreePanel()
        {
            // ParentForm links the tree back to this window.
            CofigurationTree = new ConfigurationTree("-16x16")
                                    {ParentForm = this};

            // The returned wrapper becomes the left pane, and it is the panel that
            // SetInteractivityEnabled enables and disables.
            return CofigurationTree.InitializeActionButtonsWrappingPanel();
        }
        #endregion

        /// <summary>
        /// Creates the panel (right side) that displays settings for the selected node.
        /// </summary>
        /// <returns>the properties panel (right side) of the main window</returns>
        private static TableLayoutPanel InitializePropertiesPlaceholderPanel()
        {
            // One 100% column and one 100% row let a single child fill the whole panel.
            var propertiesPanel = new TableLayoutPanel
                                      {
                                          BorderStyle = Melmedex.UI.Toolkit.BorderStyle.ThreeDSunken,
                                      };
            propertiesPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            propertiesPanel.Rows.Add(TableLayoutSizeType.Percent, 100);

            return propertiesPanel;
        }

        private static TableLayoutPanel CreatePropertiesLoadingPanel()
        {
            var loadingLabel = new Label(Message.Format("Loading..."));
            // The measured text size fixes the middle row and column, and the 50% tracks on each
            // side share the remaining space evenly, centering the label in cell (1,1). Example:
            // text measuring 60 by 15 pixels in a 400 by 300 panel leaves 170 pixels on each side
            // and 142.5 above and below.
            Size loadingLabelSize =
                UiHelper.DetermineTextSize(
                    loadingLabel.Text, loadingLabel.Font);

            var loadingPanel =
                new TableLayoutPanel
                    {
                        BorderStyle = Melmedex.UI.Toolkit.BorderStyle.ThreeDSunken
                    };

            loadingPanel.Columns.Add(TableLayoutSizeType.Percent, 50);
            loadingPanel.Columns.Add(
                TableLayoutSizeType.AbsoluteInPixels, loadingLabelSize.Width);
            loadingPanel.Columns.Add(TableLayoutSizeType.Percent, 50);

            loadingPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            loadingPanel.Rows.Add(
                TableLayoutSizeType.AbsoluteInPixels, loadingLabelSize.Height);
            loadingPanel.Rows.Add(TableLayoutSizeType.Percent, 50);

            loadingPanel.Controls.Add(loadingLabel, 1, 1);

            return loadingPanel;
        }

        private static TableLayoutPanel CreateWelcomePanel()
        {
            Image welcomeSplashImage = SingleInstance.GetImage("RSM-Welcome-Splash");

            // Without the splash image, an HTML welcome text is shown instead.
            if (welcomeSplashImage == null)
            {
                var welcomePanel = new TableLayoutPanel { BorderStyle = Melmedex.UI.Toolkit.BorderStyle.None };

                string welcomeIntroText = "WELCOME";
                // The body is styled from the panel's own font and back color, with the font size
                // multiplied by four.
                string welcomeMessage =
                    GenerateHtmlBody(welcomeIntroText,
                        welcomePanel, 4);
                var welcomeHtml = new HtmlViewer { Html = welcomeMessage };

                welcomePanel.Columns.Add(TableLayoutSizeType.Percent, 100);
                welcomePanel.Rows.Add(TableLayoutSizeType.Percent, 1050);

                welcomePanel.Controls.Add(welcomeHtml, 0, 0);

                return welcomePanel;
            }

            return CreateWelcomePanel(welcomeSplashImage);
        }

        private static TableLayoutPanel CreateWelcomePanel(Image splashImage)
        {
            var welcomePanel = new TableLayoutPanel { BorderStyle = Melmedex.UI.Toolkit.BorderStyle.None };
            // Same centering layout as the loading panel. The middle tracks match the image size,
            // and the equal weights of 100 on either side share the leftover space evenly.
            Size splashImageSize = splashImage.Size;

            var splash = new Label { Alignment = Melmedex.UI.Toolkit.Alignment.Left, Image = splashImage };

            welcomePanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            welcomePanel.Columns.Add(TableLayoutSizeType.AbsoluteInPixels, splashImageSize.Width);
            welcomePanel.Columns.Add(TableLayoutSizeType.Percent, 100);

            welcomePanel.Rows.Add(TableLayoutSizeType.Percent, 100);
            welcomePanel.Rows.Add(TableLayoutSizeType.AbsoluteInPixels, splashImageSize.Height);
            welcomePanel.Rows.Add(TableLayoutSizeType.Percent, 100);

            welcomePanel.Controls.Add(splash, 1, 1);

            return welcomePanel;
        }

        /// <summary>
        /// Example: a 9 pt font with sizeFactor 4 and a back color of 240, 240, 240 gives a body
        /// tag styled background-color:#F0F0F0; followed by the font family and font-size:36pt;.
        /// The text is inserted as given and then closed with &lt;/body&gt;.
        /// </summary>
        private static string GenerateHtmlBody(
            string text, Control parentControl, int sizeFactor = 1)
        {
            var font = parentControl.Font;
            string fontFamily = font.FamilyName;
            float fontPointSize = font.PointSize;
            var defaultFontAttributes =
                string.Format("font-family:{0};font-size:{1}pt;",
                              fontFamily, fontPointSize*sizeFactor);
            string backColorHexString = "#" + ConverToHexRgbString(parentControl.BackColor);
            string defaultBackColorDefinition = "background-color:" +
                                                backColorHexString + ";";
            string bodyTag = string.Format("<body style=\"{0}\">",
                                           defaultBackColorDefinition +
                                           defaultFontAttributes);
            return bodyTag + text + "</body>";
        }

        private static string ConverToHexRgbString(Melmedex.Utilities.Color color)
        {
            // X2 writes each channel as at least two uppercase hex digits, so 255, 128 and 5
            // become FF, 80 and 05. They are joined as FF8005, without the leading # that the
            // caller adds.
            string redHex = string.Format("{0:X2}", color.Red);
            string greenHex = string.Format("{0:X2}", color.Green);
            string blueHex = string.Format("{0:X2}", color.Blue);

            return redHex + greenHex + blueHex;
        }
        #region Form Control Event Handler

        private void ApplyViewMenuOptions()
        {
            // The check marks exist only in the older view, so the simplified view has nothing to
            // sync.
            if (_newView)
            {
                return;
            }

            _viewAlwaysOnTopMenuItem.IsChecked =
                SingleInstance.Settings.AlwaysOnTop;

            if (_viewHideWhenMinimizedMenuItem != null)
            {
                _viewHideWhenMinimizedMenuItem.IsChecked =
                    SingleInstance.Settings.HideWhenMinimized;
            }

            // Only the item that matches the stored rate is set here; the other speed items are
            // left as they are.
            switch (SingleInstance.Settings.RefreshRate)
            {
                case RefreshRate.High:
                    _viewUpdateSpeedHighMenuItem.IsChecked = true;
                    break;

                case RefreshRate.Normal:
                    _viewUpdateSpeedNormalMenuItem.IsChecked = true;
                    break;

                case RefreshRate.Low:
                    _viewUpdateSpeedLowMenuItem.IsChecked = true;
                    break;

                case RefreshRate.Paused:
                    _viewUpdateSpeedPausedMenuItem.IsChecked = true;
                    break;
            }
        }

        private void fileCloseMenuItem_MenuItemClick(
            object sender, MenuItemClickEventArgs e)
        {
            // Hides the window rather than closing it; the item is in the menu only when a tray
            // icon exists.
            Hide();
        }

        private void fileExitMenuItem_MenuItemClick(
            object sender, MenuItemClickEventArgs e)
        {
            Exit(false);
        }


        private void viewAlwaysOnTopMenuItem_MenuItemClick(
            object sender, MenuItemClickEventArgs args)
        {
            // Toggles the stored setting, then applies that same value to the window and to the
            // check mark, so all three agree.
            SingleInstance.Settings.AlwaysOnTop =
                !SingleInstance.Settings.AlwaysOnTop;

            TopMost = SingleInstance.Settings.AlwaysOnTop;

            _viewAlwaysOnTopMenuItem.IsChecked =
                SingleInstance.Settings.AlwaysOnTop;
        }

        private void viewHideWhenMinimizedMenuItem_MenuItemClick(
            object sender, MenuItemClickEventArgs args)
        {
            SingleInstance.Settings.HideWhenMinimized =
                !SingleInstance.Settings.HideWhenMinimized;

            _viewHideWhenMinimizedMenuItem.IsChecked =
                SingleInstance.Settings.HideWhenMinimized;

            // The base window property is updated last, from the stored setting.
            HideWhenMinimized = SingleInstance.Settings.HideWhenMinimized;
        }

        private void viewOpenMonitor_MenuItemClick(
            object sender, MenuItemClickEventArgs args)
        {
            // The helper reports failure as a returned exception instead of throwing; an error box
            // appears only for a non-null result.
            Exception ex = RsmAppHelper.StartNativeJobMonitor();

            if (ex != null)
            {
                MessageBox.Show(
                    this, ex.Message, Message.Format("Error!"), MessageBoxType.Error);
            }
        }

        private void viewRefreshMenuItem_MenuItemClick(
            object sender, MenuItemClickEventArgs args)
        {   
            // The current selection is saved before the configuration manager is resynchronized
            // and the selection moves to the ClusterConfigurations node.
            CofigurationTree .SaveActiveSelectionIfNeeded(true);
            using (AddStatusBarMessage("ReloadConfiguration",
                                       Message.Format("Loading Cluster Configurations...")))
            {
                AsyncConfigurationGetter.Instance.SynchronizeConfigurationManager();
                CofigurationTree.SelectTreeNode(TreeNodeType.ClusterConfigurations);

                // Waits for any reinitialization and refreshes the form. The title is then rebuilt
                // so that it reads the storage directory again.
                CheckConfigurationLoaded(true);

                UpdateTitle();
            }
        }

        private void CheckConfigurationLoaded(bool refreshForm = false)
        {
            bool loaded = false;
            string initializationError = null;
            // Polls at most ten times, 500 ms apart, and blocks the calling thread for up to about
            // five seconds. Example: if initialization ends after 1.2 s, the checks at 0, 0.5 and
            // 1.0 s fail and the check at 1.5 s succeeds.
            for (int time = 0; time < 5000; time += 500)
            {
                if (!AsyncConfigurationGetter.Instance.IsInitializing)
                {
                    initializationError = AsyncConfigurationGetter.Instance.InitializationError;
                    loaded = true;
                    break;
                }

                System.Threading.Thread.Sleep(500);
            }

            // An initialization error is shown, and the form is not refreshed.
            if (initializationError != null)
            {
                MessageBox.Show(
                    this, initializationError, Message.Format("Error!"), MessageBoxType.Error);
                return;
            }

            // If the getter is still initializing after the last check, loaded stays false and the
            // method returns without refreshing or reporting anything.
            if (loaded)
            {
                if (refreshForm)
                {
                    RefreshForm(RefreshFormOption.OnRefreshNow);
                }

            }

        }

        private void viewRefreshNowMenuItem_MenuItemClick(
            object sender, MenuItemClickEventArgs args)
        {
            // Refreshes only the form, without resynchronizing the configuration first.
            RefreshForm(RefreshFormOption.OnRefreshNow);
        }

        private void UpdateTitle()
        {
            // Example: a storage directory of D gives the app title followed by (D); a null or
            // empty directory gives the bare title.
            string dir = ConfigurationManager.StorageDirectory;
            if (!string.IsNullOrEmpty(dir))
            {
               Text = SingleInstance.AppTitle + " (" + dir + ")";
            }
            else
            {
                Text = SingleInstance.AppTitle;    
            }
        }

        private void HandleUpdateSpeedMenuItem_Click(
            object sender, MenuItemClickEventArgs e)
        {
            // Senders that are not a MenuItem are ignored.
            var menuItem = sender as MenuItem;

            if (menuItem == null)
            {
                return;
            }

            // Captured before the rate changes. It blocks a repeated Paused click and selects the
            // refresh option at the end.
            bool prevUpdateSpeedPaused =
                (SingleInstance.Settings.RefreshRate == RefreshRate.Paused);

            // The timer is stopped on every click. Only the High, Normal and Low branches restart
            // it, using RefreshSpeed read after the new rate is stored and truncated to whole
            // milliseconds.
            RefreshTimer.Stop();

            if ((sender == _viewUpdateSpeedHighMenuItem) &&
                (SingleInstance.Settings.RefreshRate != RefreshRate.High))
            {
                SingleInstance.Settings.RefreshRate = RefreshRate.High;
                RefreshTimer.Interval = (int)SingleInstance.Settings.RefreshSpeed.TotalMilliseconds;
                RefreshTimer.Start();
            }
            else if ((sender == _viewUpdateSpeedNormalMenuItem) &&
                     (SingleInstance.Settings.RefreshRate != RefreshRate.Normal))
            {
                SingleInstance.Settings.RefreshRate = RefreshRate.Normal;
                RefreshTimer.Interval = (int)SingleInstance.Settings.RefreshSpeed.TotalMilliseconds;
                RefreshTimer.Start();
            }
            else if ((sender == _viewUpdateSpeedLowMenuItem) &&
                     (SingleInstance.Settings.RefreshRate != RefreshRate.Low))
            {
                SingleInstance.Settings.RefreshRate = RefreshRate.Low;
                RefreshTimer.Interval = (int)SingleInstance.Settings.RefreshSpeed.TotalMilliseconds;
                RefreshTimer.Start();
            }
            else if (sender == _viewUpdateSpeedPausedMenuItem)
            {
                // Clicking Paused while already paused returns before the check marks or the form
                // are touched.
                if (prevUpdateSpeedPaused)
                {
                    return; // prev is same as current
                }

                SingleInstance.Settings.RefreshRate = RefreshRate.Paused;
            }

            // All four marks are cleared and then the clicked item is checked, so only one speed
            // shows as selected.
            _viewUpdateSpeedHighMenuItem.IsChecked = false;
            _viewUpdateSpeedNormalMenuItem.IsChecked = false;
            _viewUpdateSpeedLowMenuItem.IsChecked = false;
            _viewUpdateSpeedPausedMenuItem.IsChecked = false;

            menuItem.IsChecked = true;

            // Leaving Paused requests OnRefreshSpeed; any other change requests
            // OnConfigurationChange, which ProcessRefresh passes on as skipResync true.
            RefreshForm(prevUpdateSpeedPaused ?
                        RefreshFormOption.OnRefreshSpeed :
                        RefreshFormOption.OnConfigurationChange);
        }

        #endregion
    }
}
