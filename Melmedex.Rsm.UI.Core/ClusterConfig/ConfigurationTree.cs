/*
 * Builds and maintains the configuration tree: a "Cluster Configurations" heading with one node
 * per cluster configuration and its queues beneath, an optional flat "Configured Queues" heading,
 * and Credentials and Settings nodes. Selecting a node first offers to save pending edits, then
 * asks ParentForm to load the matching panel and enables or disables the Add, Duplicate and Delete
 * action buttons. The context menu, the action buttons and the nested ConfigurationGenerator
 * create, duplicate and delete configurations through AsyncConfigurationGetter, then call
 * ParentForm.RefreshForm. PopulateConfigurationTreeNodes reconciles the tree with the
 * configuration store. ParentForm must be set before any handler runs, and InitializeTreeNodes
 * must run before PopulateConfigurationTreeNodes has anything to update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.Utilities;
using Environment = System.Environment;
using Color = Melmedex.Utilities.Color;
using TreeNode = Melmedex.UI.Toolkit.TreeNode;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
    using UI = Melmedex.UI;

    internal class ConfigurationTree : UI.Toolkit.TreeView
    {
        #region Constants

        /// <summary>
        /// Foreground colour given to every node that AddNode creates.
        /// </summary>
        private static readonly Color ColorBlack = new Color(0, 0, 0);

        private static readonly Color ColorGray = new Color(100, 100, 100);

        private static readonly Color ColorRed = new Color(255, 0, 0);

        #endregion

        #region Fields

        /// <summary>
        /// Creates new or duplicated cluster configurations and returns the saved name, which the
        /// add and duplicate actions store in _configNameToSelect.
        /// </summary>
        private readonly ConfigurationGenerator _configurationGenerator;

        /// <summary>
        /// Right-click menu built in the constructor; its items are looked up by the index fields
        /// below, so those indexes must follow the order in which items are added.
        /// </summary>
        private readonly UI.Toolkit.ContextMenu _contextMenu;

        /// <summary>
        /// Position of the Delete Cluster item in _contextMenu.Items, set by the ++index sequence
        /// in the constructor (0 add, 1 duplicate, 2 delete, 3 delete queue, 4 submit test, 5
        /// advanced test).
        /// </summary>
        private readonly int _deleteIndex;

        private readonly int _duplicateIndex;

        private readonly int _addIndex;

        private readonly int _deleteQueueIndex;

        private readonly int _submitTestIndex;

        private readonly int _advancedTestIndex;

        /// <summary>
        /// Localized action names double as button keys: ActionButtonsPanel is built with these
        /// strings, and InvokeActionByName compares the name it receives against them ordinally.
        /// </summary>
        private readonly string _addActionName;

        private readonly string _duplicateActionName;

        private readonly string _deleteActionName;

        /// <summary>
        /// The delete button is shared by clusters and queues; DetermineActionButtonsEnabled swaps
        /// between these tooltips and the two delete images below.
        /// </summary>
        private readonly string _deleteClusterTooltip;

        private readonly string _deleteQueueTooltip;

        /// <summary>
        /// Suffix for action button and delete button images; context menu images use the
        /// constructor's rmbImageSuffix argument instead.
        /// </summary>
        private readonly string _imageSuffix;

        private readonly UI.Toolkit.Image _deleteClusterImage;

        private readonly UI.Toolkit.Image _deleteQueueImage;

        /// <summary>
        /// Built once by InitializeActionButtonsPanel in the constructor; every enable and disable
        /// call below depends on it being non-null.
        /// </summary>
        private ActionButtonsPanel _actionButtonsPanel;

        /// <summary>
        /// Starts false, so all edit actions stay blocked until PopulateConfigurationTreeNodes sets
        /// it from the store's read-only state.
        /// </summary>
        private bool _areActionsAllowed;

        /// <summary>
        /// When true, a queue may be tested again while a test on it is still running (used in the
        /// context menu's submit test check).
        /// </summary>
        private readonly bool _allowRepeatedSubmits;

        /// <summary>
        /// When true, disabled queues stay in the tree and get a disabled image; when false,
        /// ExcludeFromTree drops them.
        /// </summary>
        private readonly bool _showDisabledQueues;

        /// <summary>
        /// The top-level "Cluster Configurations" heading; PopulateConfigurationTreeNodes does
        /// nothing while it is null.
        /// </summary>
        private TreeNode _clusterConfigurationsNode;

        /// <summary>
        /// The flat "Configured Queues" heading, created only when the RSMUI_SHOWALLQUEUESNODE
        /// environment variable is non-empty; every use checks it for null.
        /// </summary>
        private TreeNode _configuredQueuesNode;

        /// <summary>
        /// Node last selected through SelectTreeNode or PopulateConfigurationTreeNodes;
        /// SelectTreeNode compares against it to reload a panel for the same node.
        /// </summary>
        private TreeNode _selectedNode;

        /// <summary>
        /// Name of a newly created or duplicated configuration to select on the next populate;
        /// GetClusterTreeNodeToSelect clears it once the node is found.
        /// </summary>
        private string _configNameToSelect;

        #endregion

        #region Properties

        /// <summary>
        /// Owning window that holds the active proxy, queue and settings panel; almost every method
        /// here dereferences it without a null check.
        /// </summary>
        internal ConfigMainWindow ParentForm { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// rmbImageSuffix only affects the images on the right-click menu items; the action button
        /// images use SingleInstance.ActionImageSuffix.
        /// </summary>
        public ConfigurationTree(string rmbImageSuffix = "-16x16")
        {
            _configurationGenerator = new ConfigurationGenerator();
            _imageSuffix = SingleInstance.ActionImageSuffix;
            _allowRepeatedSubmits = RsmAppHelper.ShouldEnableRepeatedSubmits();
            _showDisabledQueues = RsmAppHelper.ShouldShowDisabledQueues();

            // Single selection is assumed throughout: GetSelectedNode returns null unless exactly
            // one node is selected.
            ContextMenuEventsEnabled = true;
            IsMultiSelectable = false;

            BeforeShowContextMenu += treeView_BeforeShowContextMenu;
            SelectionChanged += treeView_SelectionChanged;

            // Double-click expansion is turned off; expansion changes are persisted to
            // ConfigSettings through the AfterCollapse and AfterExpand handlers.
            ExpandNodeOnDoubleClickEnabled = false;
            AfterCollapse += treeViewItem_ExpandedChanged;
            AfterExpand += treeViewItem_ExpandedChanged;

            MouseDown += treeViewItem_MouseDown;
            MouseUp += treeViewItem_MouseUp;

            // These names are assigned before the menu items and InitializeActionButtonsPanel use
            // them, so this block must stay ahead of both.
            _addActionName = Locale.Message.Format("Add Cluster...");
            _duplicateActionName = Locale.Message.Format("Duplicate Cluster...");
            _deleteActionName = Locale.Message.Format("Delete Cluster...");
            _deleteClusterTooltip = _deleteActionName;
            _deleteQueueTooltip = Locale.Message.Format("Delete Queue...");
            _deleteClusterImage = SingleInstance.GetImage("RSM-DeleteCluster" + _imageSuffix);
            _deleteQueueImage = SingleInstance.GetImage("RSM-DeleteQueue" + _imageSuffix);

            _contextMenu = new UI.Toolkit.ContextMenu();

            // Each ++index yields the next list position just before that item is added, keeping
            // the stored index equal to the item's place in _contextMenu.Items.
            int index = -1;
            _addIndex = ++index;
            UI.Toolkit.MenuItem item = new UI.Toolkit.MenuItem(_addActionName)
            {
                Image = SingleInstance.GetImage("RSM-AddCluster" + rmbImageSuffix)
            };
            item.Clicked += item_MenuItemClick_Add;
            _contextMenu.Items.Add(item);

            _duplicateIndex = ++index;
            item = new UI.Toolkit.MenuItem(_duplicateActionName)
            {
                Image = SingleInstance.GetImage("RSM-DuplicateCluster" + rmbImageSuffix)
            };
            item.Clicked += item_MenuItemClick_Duplicate;
            _contextMenu.Items.Add(item);

            _deleteIndex = ++index;
            item = new UI.Toolkit.MenuItem(_deleteActionName)
            {
                Image = SingleInstance.GetImage("RSM-DeleteCluster" + rmbImageSuffix)
            };
            item.Clicked += item_MenuItemClick_Delete;
            _contextMenu.Items.Add(item);

            _deleteQueueIndex = ++index;
            item = new UI.Toolkit.MenuItem(_deleteQueueTooltip)
            {
                Image = SingleInstance.GetImage("RSM-DeleteQueue" + rmbImageSuffix)
            };
            item.Clicked += item_MenuItemClick_DeleteQueue;
            _contextMenu.Items.Add(item);

            _submitTestIndex = ++index;
            item = new UI.Toolkit.MenuItem(Locale.Message.Format("Submit Test..."))
            {
                Image = SingleInstance.GetImage("RSM-TestBasic" + rmbImageSuffix)
            };
            item.Clicked += item_MenuItemClick_SubmitTest;
            _contextMenu.Items.Add(item);

            _advancedTestIndex = ++index;
            item = new UI.Toolkit.MenuItem(Locale.Message.Format("Advanced Test..."))
            {
                Image = SingleInstance.GetImage("RSM-TestAdvanced" + rmbImageSuffix)
            };
            item.Clicked += item_MenuItemClick_AdvancedTest;
            _contextMenu.Items.Add(item);

            // The action buttons all start disabled; they are enabled only after a selection or a
            // populate determines permissions.
            InitializeActionButtonsPanel();
        }

        #endregion

        #region Action Buttons Panel

        /// <summary>
        /// Wraps the action buttons above the tree: one full-width column, a first row fixed at the
        /// buttons panel height and a second row taking the rest; the buttons panel is added first
        /// and the tree is added with explicit cell arguments.
        /// </summary>
        internal UI.Toolkit.TableLayoutPanel InitializeActionButtonsWrappingPanel()
        {
            UI.Toolkit.TableLayoutPanel tableLayoutPanel = new UI.Toolkit.TableLayoutPanel();
            tableLayoutPanel.Columns.Add(UI.Toolkit.TableLayoutSizeType.Percent, 100);
            tableLayoutPanel.Rows.Add(UI.Toolkit.TableLayoutSizeType.Absolute,
                _actionButtonsPanel.PanelSize.Height);
            tableLayoutPanel.Rows.Add(UI.Toolkit.TableLayoutSizeType.Percent, 100);
            tableLayoutPanel.Controls.Add(_actionButtonsPanel.Panel);
            tableLayoutPanel.Controls.Add(this, 1, 0);
            return tableLayoutPanel;
        }

        /// <summary>
        /// The true argument and the disable calls put all three buttons in a disabled state until
        /// a populate or selection runs UpdateActionButtonsEnabled.
        /// </summary>
        private void InitializeActionButtonsPanel()
        {
            _actionButtonsPanel = new ActionButtonsPanel(GetActionNameAndImagePairs(), InvokeActionByName, true);
            _actionButtonsPanel.EnableActionButtonByName(_deleteActionName, false);
            _actionButtonsPanel.EnableActionButtonByName(_duplicateActionName, false);
            _actionButtonsPanel.EnableActionButtonByName(_addActionName, false);
        }

        /// <summary>
        /// Order here sets the button order: Add, Duplicate, Delete. Each pair is the localized
        /// name and the image resource name.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetActionNameAndImagePairs()
        {
            return new List<Tuple<string, string>>
            {
                GetAddActionNameAndImagePair(),
                GetDuplicateActionNameAndImagePair(),
                GetDeleteActionNameAndImagePair()
            };
        }

        private Tuple<string, string> GetAddActionNameAndImagePair()
        {
            return new Tuple<string, string>(_addActionName, "RSM-AddCluster" + _imageSuffix);
        }

        private Tuple<string, string> GetDuplicateActionNameAndImagePair()
        {
            return new Tuple<string, string>(_duplicateActionName, "RSM-DuplicateCluster" + _imageSuffix);
        }

        private Tuple<string, string> GetDeleteActionNameAndImagePair()
        {
            return new Tuple<string, string>(_deleteActionName, "RSM-DeleteCluster" + _imageSuffix);
        }

        /// <summary>
        /// Callback from ActionButtonsPanel; without permission it warns and stops before any
        /// change is made.
        /// </summary>
        private void InvokeActionByName(string actionName)
        {
            if (!_areActionsAllowed)
            {
                string msg = Locale.Message.Format("You do not have permission to alter the configuration database.  " +
                                                   "The action you requested will not be executed.");
                string caption = Locale.Message.Format("Warning");
                UiHelper.ShowMessageBox(ParentForm, msg, caption, UI.Toolkit.MessageBoxType.Warning,
                    UI.Toolkit.MessageBoxButtons.OK);
                return;
            }

            if (_addActionName.Equals(actionName, StringComparison.Ordinal))
            {
                AddNewClusterConfig();
                return;
            }

            if (_duplicateActionName.Equals(actionName, StringComparison.Ordinal))
            {
                DuplicateSelectedClusterConfig();
                return;
            }

            // Any name other than the three actions is ignored.
            if (!_deleteActionName.Equals(actionName, StringComparison.Ordinal))
            {
                return;
            }

            // The shared delete button acts on the queue when one is active, otherwise on the
            // cluster; with neither active nothing happens.
            if (ParentForm.ActiveConfiguredQueue != null)
            {
                DeleteSelectedConfiguredQueue();
            }
            else if (ParentForm.ActiveProxy != null)
            {
                DeleteSelectedClusterConfig();
            }
        }

        #endregion

        #region Action Execution

        /// <summary>
        /// Pending edits are saved first because the active proxy, queue and settings panel are
        /// cleared below and would otherwise be lost. Clearing them lets RefreshForm choose the new
        /// configuration; if RefreshForm leaves ActiveProxy null, the previous selection state is
        /// put back. When creation fails the generator returns null, so no node is later selected.
        /// </summary>
        private void AddNewClusterConfig()
        {
            SaveActiveSelectionIfNeeded();
            // Don't change the selection as a result of the action.
            ClusterConfigurationProxy previousProxy = ParentForm.ActiveProxy;
            ConfiguredQueueInformation previousQueue = ParentForm.ActiveConfiguredQueue;
            SettingsPanel previousSettingPanel = ParentForm.ActiveSettingPanel;
            ParentForm.ActiveProxy = null;
            ParentForm.ActiveConfiguredQueue = null;
            ParentForm.ActiveSettingPanel = null;
            // Reset WelcomePage just before creating a new configuration.
            WizardPanel.ResetStartPage();
            _configNameToSelect =
                _configurationGenerator.CreateNewClusterConfiguration();
            ParentForm.RefreshForm();
            if (ParentForm.ActiveProxy == null)
            {
                ParentForm.ActiveProxy = previousProxy;
                ParentForm.ActiveConfiguredQueue = previousQueue;
                ParentForm.ActiveSettingPanel = previousSettingPanel;
            }
        }

        /// <summary>
        /// Same save, clear, refresh and restore pattern as AddNewClusterConfig, but it copies the
        /// selected cluster node's configuration; nothing happens unless a cluster configuration
        /// node is selected.
        /// </summary>
        private void DuplicateSelectedClusterConfig()
        {
            SaveActiveSelectionIfNeeded();
            // Don't change the selection as a result of the action.
            TreeNodeTag selectedNodeTag = GetSelectedNodeTag();
            if ((selectedNodeTag == null) ||
                (selectedNodeTag.Type != TreeNodeType.ClusterConfiguration))
            {
                Console.WriteLine("No cluster configuration selected for duplication.");
                return;
            }
            ClusterConfigurationProxy previousProxy = ParentForm.ActiveProxy;
            ConfiguredQueueInformation previousQueue = ParentForm.ActiveConfiguredQueue;
            SettingsPanel previousSettingPanel = ParentForm.ActiveSettingPanel;
            ParentForm.ActiveProxy = null;
            ParentForm.ActiveConfiguredQueue = null;
            ParentForm.ActiveSettingPanel = null;
            _configNameToSelect =
                _configurationGenerator.CreateDuplicateClusterConfiguration(selectedNodeTag.Name);
            ParentForm.RefreshForm();
            if (ParentForm.ActiveProxy == null)
            {
                ParentForm.ActiveProxy = previousProxy;
                ParentForm.ActiveConfiguredQueue = previousQueue;
                ParentForm.ActiveSettingPanel = previousSettingPanel;
            }
        }

        /// <summary>
        /// Deletes only when the selected node is a cluster whose name equals the active proxy's
        /// OriginalName, so a panel showing a different configuration is never deleted by mistake.
        /// </summary>
        private void DeleteSelectedClusterConfig()
        {
            TreeNodeTag selectedNodeTag = GetSelectedNodeTag();
            if ((selectedNodeTag == null) ||
                (selectedNodeTag.Type != TreeNodeType.ClusterConfiguration))
            {
                Console.WriteLine("No cluster configuration selected for deletion.");
                return;
            }
            if (ParentForm.ActiveProxy == null)
            {
                return;
            }
            ClusterConfigurationProxy clusterConfigurationProxy = ParentForm.ActiveProxy;
            string clusterConfigName = clusterConfigurationProxy.ClusterConfigurationInfo.OriginalName;
            if (clusterConfigName != selectedNodeTag.Name)
            {
                return;
            }
            string msg = Locale.Message.Format("Do you want to delete Cluster Configuration '{0}'?", clusterConfigName);
            UI.Toolkit.DialogResult result = UI.Toolkit.MessageBox.Show(
                ParentForm, msg, Locale.Message.Format("Delete Cluster Configuration"),
                UI.Toolkit.MessageBoxType.QuestionWarning, UI.Toolkit.MessageBoxButtons.YesNo);
            // Only an explicit No cancels; any other result proceeds to delete.
            if (result == UI.Toolkit.DialogResult.No)
            {
                return;
            }
            // The proxy is detached before deleting so the refresh does not reload the
            // configuration being removed.
            ParentForm.ActiveProxy = null;
            string error;
            try
            {
                ClusterConfigurationInformation infoToDelete =
                    clusterConfigurationProxy.ClusterConfigurationInfo;
                // An empty or null string means success; an exception is turned into the same
                // error string path.
                error = AsyncConfigurationGetter.Instance.DeleteClusterConfiguration(infoToDelete);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (string.IsNullOrEmpty(error))
            {
                ParentForm.RefreshForm();
                return;
            }
            // On failure the proxy is reattached so the panel still refers to the configuration
            // that remains.
            ParentForm.ActiveProxy = clusterConfigurationProxy;
            string msgDeleteFailed = Locale.Message.Format("An attempt to delete Cluster Configuration " +
                                                           "'{0}' failed due to: \n{1}",
                clusterConfigName, error);
            string caption = Locale.Message.Format("Error!");
            UiHelper.ShowMessageBox(ParentForm, msgDeleteFailed, caption,
                UI.Toolkit.MessageBoxType.QuestionError, UI.Toolkit.MessageBoxButtons.OK);
        }

        /// <summary>
        /// Requires that the selected queue node and the active queue have the same name before
        /// confirming and deleting.
        /// </summary>
        private void DeleteSelectedConfiguredQueue()
        {
            TreeNodeTag selectedNodeTag = GetSelectedNodeTag();
            if ((selectedNodeTag == null) || (selectedNodeTag.Type != TreeNodeType.ConfiguredQueue))
            {
                Console.WriteLine("No configured queue selected for deletion.");
                return;
            }
            if (ParentForm.ActiveConfiguredQueue == null ||
                ParentForm.ActiveConfiguredQueue.OriginalName != selectedNodeTag.Name)
            {
                return;
            }
            string msg = Locale.Message.Format("Do you want to delete RSM Queue '{0}'?",
                selectedNodeTag.Name);
            UI.Toolkit.DialogResult result = UI.Toolkit.MessageBox.Show(
                ParentForm, msg, Locale.Message.Format("Delete RSM Queue"),
                UI.Toolkit.MessageBoxType.QuestionWarning, UI.Toolkit.MessageBoxButtons.YesNo);
            if (result == UI.Toolkit.DialogResult.No)
            {
                return;
            }
            string error;
            try
            {
                AsyncConfigurationGetter instance = AsyncConfigurationGetter.Instance;
                // The queue is fetched fresh from the store by name and deleted as a one-element
                // list.
                ConfiguredQueueInformation queueInfo =
                    instance.GetConfiguredQueueInformation(selectedNodeTag.Name);
                List<ConfiguredQueueInformation> queuesToDelete =
                    new List<ConfiguredQueueInformation> { queueInfo };
                // Deleting configured queues and going down to the platform level. 
                error = instance.DeleteCofiguredQueues(queuesToDelete);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (string.IsNullOrEmpty(error))
            {
                // Marking the active queue unassociated makes ExcludeFromTree true for it, so the
                // following refresh and populate remove its node and clear ActiveConfiguredQueue.
                ParentForm.ActiveConfiguredQueue.IsAssociated = false;
                ParentForm.RefreshForm();
                return;
            }
            string msgDeleteFailed = Locale.Message.Format("An attempt to delete Configured Queue " +
                                                           "'{0}' failed due to: \n{1}",
                selectedNodeTag.Name, error);
            string caption = Locale.Message.Format("Error!");
            UiHelper.ShowMessageBox(ParentForm, msgDeleteFailed, caption,
                UI.Toolkit.MessageBoxType.QuestionError, UI.Toolkit.MessageBoxButtons.OK);
        }

        /// <summary>
        /// Submits a test for the selected queue through the active cluster's properties panel;
        /// advanced mode first asks for test type and client directory options and stops if the
        /// dialog is not confirmed with OK.
        /// </summary>
        private void StartSelectedQueueTest(bool advanced = false)
        {
            TreeNodeTag selectedNodeTag = GetSelectedNodeTag();
            if ((selectedNodeTag == null) || (selectedNodeTag.Type != TreeNodeType.ConfiguredQueue))
            {
                Console.WriteLine("No configured queue selected for test.");
                return;
            }
            // Queue nodes carry a Tuple of owning cluster name and state flags in Information;
            // nodes without it cannot be tested.
            Tuple<string, TreeNodeState> configAndState =
                selectedNodeTag.Information as Tuple<string, TreeNodeState>;
            if (configAndState == null)
            {
                Console.WriteLine("Failed to retrieve selected configured queue's information.");
                return;
            }
            // State is a flag set, so Enabled is tested by masking; a state of Enabled|Local
            // counts as enabled.
            bool enabled = (configAndState.Item2 & TreeNodeState.Enabled) == TreeNodeState.Enabled;
            if (!enabled)
            {
                string msg = Locale.Message.Format("The selected configured queue is not enabled, " +
                                                   "so the test cannot be submitted.");
                string caption = Locale.Message.Format("Warning");
                UiHelper.ShowMessageBox(ParentForm, msg, caption, UI.Toolkit.MessageBoxType.Warning,
                    UI.Toolkit.MessageBoxButtons.OK);
                return;
            }
            // Without an active proxy panel there is nowhere to send the test, so it stops
            // silently.
            ClusterConfigurationPropertiesPanel proxyPanel = ParentForm.GetActiveProxyPanel();
            if (proxyPanel == null)
            {
                return;
            }
            string queueNameToTest = selectedNodeTag.Name;
            RsmTestDefinition testDefinition = new RsmTestDefinition(queueNameToTest);
            if (advanced)
            {
                AdvancedTestDialog dialog = new AdvancedTestDialog(queueNameToTest);
                UI.Toolkit.DialogResult dialogResult = dialog.ShowDialog(ParentForm);
                if (dialogResult != UI.Toolkit.DialogResult.OK)
                {
                    return;
                }
                testDefinition.TestType = dialog.TestType;
                string clientDirectory = dialog.ClientDirectory;
                // Environment variables in a non-empty client directory are expanded before
                // storing; an empty or null value is stored as given.
                if (!string.IsNullOrEmpty(clientDirectory))
                {
                    clientDirectory = PathHelper.ExpandEnvironmentVariables(clientDirectory, true);
                }
                testDefinition.ClientDirectory = clientDirectory;
                testDefinition.CleanClientDirectory = dialog.CleanClientDirectory;
            }
            proxyPanel.InvokeAction(testDefinition);
        }

        /// <summary>
        /// Shows a generic warning box; a null parent window is passed straight to UiHelper.
        /// </summary>
        public static void ShowNotYetAvailableMessage(UI.Toolkit.Window parentWindow = null)
        {
            string msg = Locale.Message.Format("Functionality not yet available");
            string caption = Locale.Message.Format("Warning");
            UiHelper.ShowMessageBox(parentWindow, msg, caption, UI.Toolkit.MessageBoxType.Warning,
                UI.Toolkit.MessageBoxButtons.OK);
        }

        #endregion

        #region Load Panels

        /// <summary>
        /// The status bar message object is disposed when the using block ends, after the panel has
        /// loaded.
        /// </summary>
        private void LoadClusterConfig(string configName)
        {
            using (ParentForm.AddStatusBarMessage("LoadClusterConfig",
                Locale.Message.Format("Loading Cluster Configuration...")))
            {
                ParentForm.LoadClusterConfigPanel(configName);
            }
        }
        private void LoadConfiguredQueue(TreeNodeTag queueNodeTag)
        {
            using (ParentForm.AddStatusBarMessage("LoadConfiguredQueue",
                Locale.Message.Format("Loading Configured Queue...")))
            {
                ParentForm.LoadConfiguredQueuePanel(queueNodeTag.Name);
            }
        }

        private void LoadWelcomePanel()
        {
            ParentForm.LoadWelcomePanel();
        }

        private void LoadCredentials()
        {
            ParentForm.LoadCredentialsPanel();
        }

        private void LoadSettings()
        {
            ParentForm.LoadSettingsPanel();
        }

        #endregion

        #region Action Buttons

        /// <summary>
        /// With nothing selected only the Add button is updated; Duplicate and Delete keep whatever
        /// state they had.
        /// </summary>
        private void UpdateActionButtonsEnabled()
        {
            TreeNodeTag selectedNodeTag = GetSelectedNodeTag();
            if (selectedNodeTag == null)
            {
                _actionButtonsPanel.EnableActionButtonByName(_addActionName, _areActionsAllowed);
                return;
            }
            UpdateActionButtonsEnabled(selectedNodeTag);
        }

        /// <summary>
        /// Queues disable all three buttons. Otherwise Add follows permission, Duplicate needs a
        /// cluster node, and Delete also needs a name other than "localhost" and no running tests
        /// on the active proxy; for example, a selected "localhost" cluster gets Add and Duplicate
        /// but not Delete.
        /// </summary>
        private void UpdateActionButtonsEnabled(TreeNodeTag nodeTag)
        {
            if (nodeTag.Type == TreeNodeType.ConfiguredQueue)
            {
                _actionButtonsPanel.EnableActionButtonByName(_deleteActionName, false);
                _actionButtonsPanel.EnableActionButtonByName(_duplicateActionName, false);
                _actionButtonsPanel.EnableActionButtonByName(_addActionName, false);
                return;
            }
            bool isCluster = (_areActionsAllowed && nodeTag.Type == TreeNodeType.ClusterConfiguration);
            bool deleteCluster = (isCluster && nodeTag.Name != "localhost" &&
                                  (ParentForm.ActiveProxy == null || !ParentForm.ActiveProxy.HasRunningTests));
            _actionButtonsPanel.EnableActionButtonByName(_addActionName, _areActionsAllowed);
            _actionButtonsPanel.EnableActionButtonByName(_duplicateActionName, isCluster);
            _actionButtonsPanel.EnableActionButtonByName(_deleteActionName, deleteCluster);
        }

        /// <summary>
        /// Variant that lets the shared Delete button act on queues: for a queue it is enabled when
        /// edits are allowed, no tests run on the active proxy and the queue lacks the Local flag,
        /// and its image and tooltip switch to the queue versions. Clusters follow the same rules
        /// as UpdateActionButtonsEnabled.
        /// </summary>
        private void DetermineActionButtonsEnabled(TreeNodeTag nodeTag)
        {
            string deleteTooltip;
            UI.Toolkit.Image deleteImage;
            if (nodeTag.Type == TreeNodeType.ConfiguredQueue)
            {
                deleteTooltip = _deleteQueueTooltip;
                deleteImage = _deleteQueueImage;
                bool deleteQueue = _areActionsAllowed && (ParentForm.ActiveProxy == null ||
                                                          !ParentForm.ActiveProxy.HasRunningTests);
                if (deleteQueue)
                {
                    Tuple<string, TreeNodeState> configAndState =
                        nodeTag.Information as Tuple<string, TreeNodeState>;
                    if (configAndState != null)
                    {
                        bool local = (configAndState.Item2 & TreeNodeState.Local) == TreeNodeState.Local;
                        if (local)
                        {
                            deleteQueue = false;
                        }
                    }
                }
                _actionButtonsPanel.EnableActionButtonByName(_deleteActionName, deleteQueue);
                _actionButtonsPanel.EnableActionButtonByName(_duplicateActionName, false);
                _actionButtonsPanel.EnableActionButtonByName(_addActionName, false);
            }
            else
            {
                bool clusterSelected = (_areActionsAllowed && nodeTag.Type == TreeNodeType.ClusterConfiguration);
                bool deleteCluster = (clusterSelected && nodeTag.Name != "localhost" &&
                                      (ParentForm.ActiveProxy == null || !ParentForm.ActiveProxy.HasRunningTests));
                deleteTooltip = _deleteClusterTooltip;
                deleteImage = _deleteClusterImage;
                _actionButtonsPanel.EnableActionButtonByName(_addActionName, _areActionsAllowed);
                _actionButtonsPanel.EnableActionButtonByName(_duplicateActionName, clusterSelected);
                _actionButtonsPanel.EnableActionButtonByName(_deleteActionName, deleteCluster);
            }
            _actionButtonsPanel.UpdateActionButtonByName(_deleteActionName, deleteImage, deleteTooltip);
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// True between a mouse press and release on the tree.
        /// </summary>
        private bool IsFollowingRmbClick { get; set; }

        private void treeViewItem_MouseDown(object sender, UI.Toolkit.MouseEventArgs args)
        {
            IsFollowingRmbClick = true;
        }

        private void treeViewItem_MouseUp(object sender, UI.Toolkit.MouseEventArgs args)
        {
            IsFollowingRmbClick = false;
        }

        /// <summary>
        /// Set only while pending edits are saved, so any SelectionChanged raised during that save
        /// returns immediately instead of saving again.
        /// </summary>
        private bool _isProcessingSelectionChanged;

        /// <summary>
        /// Runs on every selection change: saves pending edits, clears the active objects, loads
        /// the panel for the node type, then updates the buttons and refreshes the tree and form.
        /// </summary>
        private void treeView_SelectionChanged(object sender, UI.Toolkit.TreeViewSelectionChangedEventArgs args)
        {
            if (_isProcessingSelectionChanged)
            {
                return;
            }
            _isProcessingSelectionChanged = true;
            // Saving in some cases, it depends on which case.
            SaveActiveSelectionIfNeeded();
            _isProcessingSelectionChanged = false;
            TreeNodeTag selectedNodeTag = GetSelectedNodeTag();
            if (selectedNodeTag == null)
            {
                return;
            }
            // Causing panels to be disposed so active proxy needs to be set to null here
            // just in case disposing a panel complains of a null reference for active proxy.
            ParentForm.ActiveProxy = null;
            ParentForm.ActiveConfiguredQueue = null;
            ParentForm.ActiveSettingPanel = null;
            // Both headings show the welcome panel; an unrecognized node type returns without
            // touching the buttons or refreshing.
            switch (selectedNodeTag.Type)
            {
                case TreeNodeType.ClusterConfigurations:
                case TreeNodeType.ConfiguredQueues:
                    LoadWelcomePanel();
                    break;
                case TreeNodeType.ClusterConfiguration:
                    LoadClusterConfig(selectedNodeTag.Name);
                    break;
                case TreeNodeType.ConfiguredQueue:
                    LoadConfiguredQueue(selectedNodeTag);
                    break;
                case TreeNodeType.Credentials:
                    LoadCredentials();
                    break;
                case TreeNodeType.Settings:
                    LoadSettings();
                    break;
                default:
                    return;
            }
            UpdateActionButtonsEnabled(selectedNodeTag);
            // Changing selected item may change the action buttons region size.
            this.Refresh();
            ParentForm.RefreshForm(RefreshFormOption.OnTreeSelection);
        }

        /// <summary>
        /// Persists expansion state so a rebuilt tree reopens the same way: the two headings store
        /// a flag each, and cluster nodes are tracked by their text in ExpandedClusterNodes.
        /// </summary>
        private static void treeViewItem_ExpandedChanged(object sender, UI.Toolkit.TreeViewEventArgs args)
        {
            TreeNode expandedNode = args.Node;
            if (expandedNode == null)
            {
                return;
            }
            TreeNodeTag nodeTag = expandedNode.Tag as TreeNodeTag;
            if (nodeTag == null)
            {
                return;
            }
            switch (nodeTag.Type)
            {
                case TreeNodeType.ClusterConfigurations:
                    SingleInstance.ConfigSettings.ExpandClustersNode = expandedNode.IsExpanded;
                    break;
                case TreeNodeType.ConfiguredQueues:
                    SingleInstance.ConfigSettings.ExpandQueuesNode = expandedNode.IsExpanded;
                    break;
                case TreeNodeType.ClusterConfiguration:
                    SetExpandedClusterNode(expandedNode.Text, expandedNode.IsExpanded);
                    break;
            }
        }

        private static bool GetExpandedClusterNode(string clusterNode)
        {
            return SingleInstance.ConfigSettings.ExpandedClusterNodes.Contains(clusterNode);
        }

        /// <summary>
        /// Adds only when absent and removes only when present, so each cluster name appears at
        /// most once in the list when changes go through here.
        /// </summary>
        private static void SetExpandedClusterNode(string clusterNode, bool extended)
        {
            int indexOfClusterNode = SingleInstance.ConfigSettings.ExpandedClusterNodes.IndexOf(clusterNode);
            if (extended && indexOfClusterNode < 0)
            {
                SingleInstance.ConfigSettings.ExpandedClusterNodes.Add(clusterNode);
            }
            else if (!extended && indexOfClusterNode >= 0)
            {
                SingleInstance.ConfigSettings.ExpandedClusterNodes.RemoveAt(indexOfClusterNode);
            }
        }

        /// <summary>
        /// A collapsed cluster (name absent) needs no change; an expanded one keeps its state under
        /// the new name, appended at the end of the list.
        /// </summary>
        private static void RenameExpandedClusterNode(string oldName, string newName)
        {
            int indexOfOldName = SingleInstance.ConfigSettings.ExpandedClusterNodes.IndexOf(oldName);
            if (indexOfOldName < 0)
            {
                return;
            }
            SingleInstance.ConfigSettings.ExpandedClusterNodes.RemoveAt(indexOfOldName);
            SingleInstance.ConfigSettings.ExpandedClusterNodes.Add(newName);
        }

        /// <summary>
        /// A null node is ignored.
        /// </summary>
        public void SelectTreeNode(TreeNode nodeToSelect)
        {
            if (nodeToSelect == null)
            {
                return;
            }
            // When the node equals the recorded selection, the handler is run directly so the
            // node's panel and buttons are reloaded.
            if (_selectedNode == nodeToSelect)
            {
                // Dummy parameters that are not used by this delegate.
                treeView_SelectionChanged(nodeToSelect, null);
            }
            // Both paths end with the passed-in node selected.
            _selectedNode = nodeToSelect;
            SelectNodes(new[] { _selectedNode });
        }

        /// <summary>
        /// Only the "Cluster Configurations" heading can be selected by type; other types are
        /// ignored.
        /// </summary>
        internal void SelectTreeNode(TreeNodeType nodeType)
        {
            if (nodeType != TreeNodeType.ClusterConfigurations)
            {
                return;
            }
            _selectedNode = _clusterConfigurationsNode;
            SelectNodes(new[] { _selectedNode });
        }

        #endregion

        #region Save State

        /// <summary>
        /// Order matters: the settings panel is saved first, the queue only when no proxy is
        /// active, and the proxy last. Exceptions from the proxy save are written to the console
        /// and not rethrown, while those from the other two propagate.
        /// </summary>
        internal void SaveActiveSelectionIfNeeded(bool showError = true)
        {
            SaveActiveSettingsIfNeeded(showError);
            if (ParentForm.ActiveProxy == null && ParentForm.ActiveConfiguredQueue != null)
            {
                SaveActiveConfiguredQueueIfNeeded(showError);
            }
            try
            {
                SaveActiveProxyIfNeeded(showError);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Saving active proxy failed:\n   " + ex.Message);
                Console.WriteLine("* Stack trace:\n   " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only a dirty proxy triggers the prompt; answering anything but Yes leaves the edits in
        /// place without saving.
        /// </summary>
        private void SaveActiveProxyIfNeeded(bool showError = true)
        {
            if ((ParentForm.ActiveProxy == null) || !ParentForm.ActiveProxy.Dirty)
            {
                return;
            }
            string displayName = ParentForm.ActiveProxy.DisplayName;
            string msg = Locale.Message.Format("Recent changes to the Cluster Configuration '{0}' have not been " +
                                               "applied.\n\nDo you want to save these changes?", displayName);
            UI.Toolkit.DialogResult answer = UI.Toolkit.MessageBox.Show(ParentForm,
                msg, Locale.Message.Format("Warning!"),
                UI.Toolkit.MessageBoxType.Warning, UI.Toolkit.MessageBoxButtons.YesNo);
            if (answer != UI.Toolkit.DialogResult.Yes)
            {
                return;
            }
            // Renamed cluster in its generated form when answer was Yes.
            if (ParentForm.ActiveProxy.ClusterConfigurationInfo.IsRenamed)
            {
                // The name counts as taken when the unique replacement name differs from the
                // display name; the proxy then falls back to its OriginalName so the save can go
                // through.
                string uniqueName = ConfigurationUniqueNameGenerator.GetUniqueReplacementConfigurationName(displayName);
                if (displayName != uniqueName)
                {
                    string newName = ParentForm.ActiveProxy.ClusterConfigurationInfo.OriginalName;
                    // We reset the proxy name to its original name and report it.
                    ParentForm.ActiveProxy.DisplayName = newName;
                    UI.Toolkit.MessageBox.Show(ParentForm,
                        Locale.Message.Format("Cluster Configuration with Display Name '{0}' already " +
                                              "exists. In an attempt to save your changes, the name has " +
                                              "been reverted to its original form '{1}'.", displayName, newName),
                        Locale.Message.Format("Warning!"),
                        UI.Toolkit.MessageBoxType.Warning, UI.Toolkit.MessageBoxButtons.OK);
                }
            }
            string error = ClusterConfigurationPropertiesPanel.SaveClusterProxy(ParentForm.ActiveProxy, ParentForm);
            // A null error means saved; the form is refreshed with OnConfigurationChange. With
            // showError false, a failure is dropped silently.
            if (error == null)
            {
                ParentForm.RefreshForm(RefreshFormOption.OnConfigurationChange);
                return;
            }
            if (!showError)
            {
                return;
            }
            UI.Toolkit.MessageBox.Show(ParentForm, error,
                SingleInstance.AppTitle,
                UI.Toolkit.MessageBoxType.Warning, UI.Toolkit.MessageBoxButtons.OK);
        }

        /// <summary>
        /// Acts only when the active queue is modified and renamed: if the new name is taken, the
        /// queue name reverts to OriginalName and a warning is shown.
        /// </summary>
        private bool SaveActiveConfiguredQueueIfNeeded(bool showError = true)
        {
            if ((ParentForm.ActiveConfiguredQueue == null) || !ParentForm.ActiveConfiguredQueue.IsModifieded)
            {
                return true;
            }
            if (ParentForm.ActiveConfiguredQueue.IsRenamed)
            {
                string displayName = ParentForm.ActiveConfiguredQueue.ConfigurationQueue.Name;
                string uniqueName = ConfigurationUniqueNameGenerator.GetUniqueReplacementQueueName(displayName);
                if (displayName != uniqueName)
                {
                    string newName = ParentForm.ActiveConfiguredQueue.OriginalName;
                    // We reset the queue name to its original name and report it.
                    ParentForm.ActiveConfiguredQueue.ConfigurationQueue.Name = newName;
                    UI.Toolkit.MessageBox.Show(ParentForm,
                        Locale.Message.Format("Configured Queue with RSM Queue Display Name '{0}' already " +
                                              "exists. In an attempt to save your changes, the name has " +
                                              "been reverted to its original form '{1}'.", displayName, newName),
                        Locale.Message.Format("Warning!"),
                        UI.Toolkit.MessageBoxType.Warning, UI.Toolkit.MessageBoxButtons.OK);
                }
            }
            return true; // always returns true now
        }

        /// <summary>
        /// Delegates the prompt to the settings panel itself, if one is active.
        /// </summary>
        internal void SaveActiveSettingsIfNeeded(bool showError = true)
        {
            if (ParentForm.ActiveSettingPanel != null)
            {
                ParentForm.ActiveSettingPanel.PromptSaveIfNeeded(showError);
            }
        }

        #endregion

        #region Context Menu

        /// <summary>
        /// Enabled is written only for visible items, so a hidden item keeps whatever Enabled value
        /// it had before.
        /// </summary>
        private static void UpdateContextMenuItem(UI.Toolkit.MenuItem item, bool visible, bool enabled)
        {
            item.Visible = visible;
            if (visible)
            {
                item.Enabled = enabled;
            }
        }

        /// <summary>
        /// These click handlers stop on a null sender or empty selection; the methods they call
        /// check the node type again.
        /// </summary>
        private void item_MenuItemClick_Delete(object sender, UI.Toolkit.MenuItemClickEventArgs args)
        {
            if (sender == null)
            {
                return;
            }
            TreeNodeTag nodeTag = GetSelectedNodeTag();
            if (nodeTag == null)
            {
                return;
            }
            DeleteSelectedClusterConfig();
        }

        private void item_MenuItemClick_DeleteQueue(object sender, UI.Toolkit.MenuItemClickEventArgs args)
        {
            if (sender == null)
            {
                return;
            }
            TreeNodeTag nodeTag = GetSelectedNodeTag();
            if (nodeTag == null)
            {
                return;
            }
            DeleteSelectedConfiguredQueue();
        }

        private void item_MenuItemClick_Duplicate(object sender, UI.Toolkit.MenuItemClickEventArgs args)
        {
            if (sender == null)
            {
                return;
            }
            TreeNodeTag nodeTag = GetSelectedNodeTag();
            if (nodeTag == null)
            {
                return;
            }
            DuplicateSelectedClusterConfig();
        }

        private void item_MenuItemClick_Add(object sender, UI.Toolkit.MenuItemClickEventArgs args)
        {
            AddNewClusterConfig();
        }

        private void item_MenuItemClick_SubmitTest(object sender, UI.Toolkit.MenuItemClickEventArgs args)
        {
            StartSelectedQueueTest();
        }

        private void item_MenuItemClick_AdvancedTest(object sender, UI.Toolkit.MenuItemClickEventArgs args)
        {
            StartSelectedQueueTest(true);
        }

        /// <summary>
        /// No menu is shown for an empty selection, Settings, Credentials or the Configured Queues
        /// heading. The Cluster Configurations heading shows only Add; a cluster shows Add,
        /// Duplicate and Delete; a queue shows Delete Queue and both test items.
        /// </summary>
        private void treeView_BeforeShowContextMenu(object sender, UI.Toolkit.TreeViewContextMenuEventArgs args)
        {
            TreeNodeTag nodeTag = GetSelectedNodeTag();

            if ((nodeTag == null) || (nodeTag.Type == TreeNodeType.Settings) ||
                (nodeTag.Type == TreeNodeType.Credentials) || (nodeTag.Type == TreeNodeType.ConfiguredQueues))
            {
                return;
            }

            bool isCluster = (nodeTag.Type == TreeNodeType.ClusterConfiguration);
            bool canAdd = isCluster || (nodeTag.Type == TreeNodeType.ClusterConfigurations);
            UpdateContextMenuItem(_contextMenu.Items[_addIndex] as UI.Toolkit.MenuItem, canAdd, _areActionsAllowed);
            UpdateContextMenuItem(_contextMenu.Items[_duplicateIndex] as UI.Toolkit.MenuItem, isCluster, _areActionsAllowed);
            // Cluster delete mirrors the action button rule: edits allowed, not "localhost", and
            // no running tests on the active proxy.
            bool deleteCluster = isCluster && _areActionsAllowed && nodeTag.Name != "localhost" &&
                                 (ParentForm.ActiveProxy == null || !ParentForm.ActiveProxy.HasRunningTests);
            UpdateContextMenuItem(_contextMenu.Items[_deleteIndex] as UI.Toolkit.MenuItem, isCluster, deleteCluster);

            bool isQueue = (nodeTag.Type == TreeNodeType.ConfiguredQueue);
            bool deleteQueue = isQueue && _areActionsAllowed;
            bool submitTest = isQueue;
            // Without an active proxy, testing stays allowed for any queue and only the Enabled
            // flag below can turn it off.
            if (isQueue)
            {
                if (ParentForm.ActiveProxy != null)
                {
                    deleteQueue = deleteQueue && !ParentForm.ActiveProxy.HasRunningTests;
                    // With an active proxy, testing needs saved edits, a complete properties
                    // panel, and either repeated submits allowed or no test already running on
                    // this queue.
                    submitTest = !ParentForm.ActiveProxy.Dirty &&
                                 ParentForm.GetActiveProxyPanel().IsComplete() &&
                                 (_allowRepeatedSubmits || !ParentForm.ActiveProxy.HasTestRunningQueue(nodeTag.Name));
                }
                Tuple<string, TreeNodeState> configAndState = nodeTag.Information as Tuple<string, TreeNodeState>;
                if (configAndState != null)
                {
                    bool local = (configAndState.Item2 & TreeNodeState.Local) == TreeNodeState.Local;
                    // A queue flagged Local (the "Local" queue of a reserved cluster) cannot be
                    // deleted, and a disabled queue cannot be tested.
                    if (deleteQueue && local)
                    {
                        deleteQueue = false;
                    }
                    bool enabled = (configAndState.Item2 & TreeNodeState.Enabled) == TreeNodeState.Enabled;
                    if (submitTest && !enabled)
                    {
                        submitTest = false;
                    }
                }
            }
            UpdateContextMenuItem(_contextMenu.Items[_deleteQueueIndex] as UI.Toolkit.MenuItem,
                isQueue, deleteQueue);
            UpdateContextMenuItem(_contextMenu.Items[_submitTestIndex] as UI.Toolkit.MenuItem,
                isQueue, submitTest);
            UpdateContextMenuItem(_contextMenu.Items[_advancedTestIndex] as UI.Toolkit.MenuItem,
                isQueue, submitTest);
            // The menu opens at the screen position reported by the event.
            _contextMenu.Show(args.GlobalLocation);
        }

        #endregion

        #region Tree Structure

        /// <summary>
        /// Top-level order is fixed: Cluster Configurations, the optional Configured Queues
        /// heading, Credentials, Settings; the cluster and queue nodes are then filled in.
        /// </summary>
        public void InitializeTreeNodes()
        {
            TreeNodeType nodeType = TreeNodeType.ClusterConfigurations;
            _clusterConfigurationsNode = AddNode(null, nodeType, TreeNodeTag.GetNodeDisplayName(nodeType));
            bool showConfiguredQueues = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RSMUI_SHOWALLQUEUESNODE"));
            if (showConfiguredQueues)
            {
                nodeType = TreeNodeType.ConfiguredQueues;
                _configuredQueuesNode = AddNode(null, nodeType, TreeNodeTag.GetNodeDisplayName(nodeType));
            }
            nodeType = TreeNodeType.Credentials;
            AddNode(null, nodeType, TreeNodeTag.GetNodeDisplayName(nodeType));
            nodeType = TreeNodeType.Settings;
            AddNode(null, nodeType, TreeNodeTag.GetNodeDisplayName(nodeType));

            PopulateConfigurationTreeNodes();
        }

        /// <summary>
        /// Reconciles the tree with the configuration store in stages: renames, removed clusters,
        /// added clusters, queue updates for the active cluster, then reselection. Returns early
        /// without changing the selection when nothing was added, updated or removed.
        /// </summary>
        public void PopulateConfigurationTreeNodes()
        {
            if (_clusterConfigurationsNode == null)
            {
                return;
            }
            AsyncConfigurationGetter configGetter = AsyncConfigurationGetter.Instance;
            // Both outcomes end with _areActionsAllowed equal to the opposite of read-only; for
            // example false with a writable store (read-only false) is equal, so it becomes true.
            if (_areActionsAllowed == configGetter.IsConfigurationReadOnly())
            {
                _areActionsAllowed = !configGetter.IsConfigurationReadOnly();
            }
            // Get the current tree node selection.
            TreeNode parentOfSelected = GetParentOfSelectedNode();
            List<string> clusterConfigurations = configGetter.AvailableClusterConfigurationListCopy;
            // First renaming cluster nodes and queues if needed.
            Dictionary<string, string> renamedClusters = configGetter.GetRenamedClusterConfigurations(true);
            RenameTreeNodes(_clusterConfigurationsNode, renamedClusters);
            foreach (KeyValuePair<string, string> renamedCluster in renamedClusters)
            {
                // This will remove the configuration tester if it exists for the original name.
                ConfigurationTestManager.Instance.RemoveConfigurationTesters(renamedCluster.Key);
                RenameExpandedClusterNode(renamedCluster.Key, renamedCluster.Value);
            }

            // Removing clusters is going to reflect on queues too, first find the nodes to be deleted.
            Dictionary<string, string> renamedQueues = configGetter.GetRenamedConfiguredQueues(true);
            // We should remove cluster configurations if any.
            List<TreeNode> deletedClusterNodes = _clusterConfigurationsNode.Nodes.Where(
                treeNode => !clusterConfigurations.Contains(treeNode.Text)).ToList();
            foreach (TreeNode deletedCluster in deletedClusterNodes)
            {
                // This will remove the configuration tester if it exists for the deleted cluster.
                ConfigurationTestManager.Instance.RemoveConfigurationTesters(deletedCluster.Text);
                SetExpandedClusterNode(deletedCluster.Text, false);
            }

            // There can be extra queues nodes to be deleted even if there are no extra cluster nodes.
            List<TreeNode> deletedQueueNodes = new List<TreeNode>(); // this can have extra queues too
            // Unified queue nodes store their owning cluster in Information.Item1, so queues of
            // removed clusters are found by matching Item1 against the removed names.
            if ((deletedClusterNodes.Count > 0) && (_configuredQueuesNode != null))
            {
                List<string> removedClusterConfigNames = new List<string>();
                removedClusterConfigNames.AddRange(deletedClusterNodes.Select(ccNodeToDelete => ccNodeToDelete.Text));
                deletedQueueNodes.AddRange(_configuredQueuesNode.Nodes.Select(
                        cqNode => new {cqNode, cqTag = cqNode.Tag as TreeNodeTag}).Select(
                        e => new
                        {
                            e,
                            cqInfo = (e.cqTag != null && e.cqTag.Information != null) ?
                                e.cqTag.Information as Tuple<string, TreeNodeState> : null
                        }).Where(
                        e => e.cqInfo != null && removedClusterConfigNames.Contains(e.cqInfo.Item1)).Select(
                        e => e.@e.cqNode));
            }
            // Deleting the removed cluster nodes here.
            bool clustersRemoved = (deletedClusterNodes.Count > 0) &&
                                    RemoveNodes(_clusterConfigurationsNode.Nodes, deletedClusterNodes);
            // Next populate the nodes that needs to be added, returns true if the tree was updated.
            bool isTreeNodeUpdated = clusterConfigurations.Aggregate(false,
                (current, ccName) => current | PopulateClustersTreeNode(ccName, configGetter));
            // We will be selecting from these flags below:
            string activeConfigName = null;
            // The active cluster comes from the proxy if one is active, otherwise from the active
            // queue's owning cluster.
            if (ParentForm.ActiveProxy != null)
            {
                // The proxy is already set, confirm that the configuration exists.
                activeConfigName = ParentForm.ActiveProxy.ClusterConfigurationInfo.OriginalName;
            }
            else if (ParentForm.ActiveConfiguredQueue != null)
            {
                activeConfigName = ParentForm.ActiveConfiguredQueue.OriginalClusterName;
                string activeQueueName = ParentForm.ActiveConfiguredQueue.OriginalName;
                // A queue can be removed as cluster is not changed.
                if (ExcludeFromTree(ParentForm.ActiveConfiguredQueue))
                {
                    ParentForm.ActiveConfiguredQueue = null;
                    // Take care of the node tree too.
                    if (_configuredQueuesNode != null)
                    {
                        foreach (TreeNode queueNode in
                            _configuredQueuesNode.Nodes.Where(cqNode => cqNode.Text == activeQueueName))
                        {
                            deletedQueueNodes.Add(queueNode);
                            break;
                        }
                    }
                }
            }
            TreeNode updatedTreeNode = null;
            if (activeConfigName != null)
            {
                // Section title node Cluster Configurations is at the top level.
                updatedTreeNode = _clusterConfigurationsNode.Nodes.FirstOrDefault(n => n.Text.Equals(activeConfigName));
                // Selection highlight does not change for updating, there may be removed queues among the updates.
                if (updatedTreeNode != null)
                {
                    ClusterConfigurationInformation clusterInfo =
                        configGetter.GetClusterConfigurationInformation(activeConfigName);
                    bool queueRemoved;
                    // Only the active cluster's queues are reconciled here; other clusters' queue
                    // nodes change only when the cluster itself is added or removed.
                    isTreeNodeUpdated = UpdateQueueNodes(updatedTreeNode, clusterInfo, renamedQueues, out queueRemoved) ||
                                        isTreeNodeUpdated;
                    clustersRemoved = clustersRemoved || queueRemoved;
                }
            }
            if (_configuredQueuesNode != null)
            {
                if (deletedQueueNodes.Count > 0)
                {
                    clustersRemoved = RemoveNodes(_configuredQueuesNode.Nodes, deletedQueueNodes) || clustersRemoved;
                }
                ExpandTreeNode(_configuredQueuesNode, SingleInstance.ConfigSettings.ExpandQueuesNode);
            }
            // Lets us know if anything in the tree has changed; if not
            // we can exit without modifying the tree.
            if (!isTreeNodeUpdated && deletedClusterNodes.Count == 0)
            {
                UpdateActionButtonsEnabled();
                return;
            }
            // See if the user set a flag to select a specific tree node
            // when the tree update is complete.
            TreeNode nodeToSelect = GetClusterTreeNodeToSelect();
            // The heading opens if a node is waiting to be selected or the saved setting says it
            // was expanded.
            ExpandTreeNode(_clusterConfigurationsNode, (nodeToSelect != null) ||
                                                       SingleInstance.ConfigSettings.ExpandClustersNode);
            // If a node was removed, the selection would also be removed; select its parent.
            if (clustersRemoved)
            {
                nodeToSelect = parentOfSelected;
            }
            // Select the node that the user set a flag for.
            if ((nodeToSelect != null) || clustersRemoved || (SelectedNodes.Count() == 0))
            {
                // With no specific node (such as when a top-level node had been selected and its
                // parent was null), the Cluster Configurations heading is selected.
                _selectedNode = nodeToSelect ?? _clusterConfigurationsNode;
                SelectNodes(new[] { _selectedNode });
            }
            UpdateActionButtonsEnabled();
            if (_showDisabledQueues)
            {
                this.Refresh();
            }
        }

        /// <summary>
        /// Only direct children of parentNode are searched; names without a matching node are
        /// skipped.
        /// </summary>
        private static void RenameTreeNodes(TreeNode parentNode, Dictionary<string, string> renamedNodes)
        {
            foreach (KeyValuePair<string, string> renamedNode in renamedNodes)
            {
                TreeNode node = parentNode.Nodes.FirstOrDefault(n => n.Text == renamedNode.Key);
                if (node != null)
                {
                    RenameNode(node, renamedNode.Value);
                }
            }
        }

        /// <summary>
        /// Keeps the node's text, tag name and Name in step; Name follows AddNode's scheme of
        /// parent Name plus "|" plus text, so a queue "Q" under cluster node "H|C" becomes "H|C|Q".
        /// </summary>
        private static void RenameNode(TreeNode node, string nodeText)
        {
            node.Text = nodeText;
            // Setting the node tag name to the new node name.
            TreeNodeTag nodeTag = node.Tag as TreeNodeTag;
            if (nodeTag != null)
            {
                nodeTag.Name = nodeText;
            }
            TreeNode nodeParent = node.Parent;
            if ((nodeParent != null) && !string.IsNullOrEmpty(nodeParent.Name))
            {
                node.Name = ParentedNodeName(nodeParent.Name, nodeText);
                return;
            }
            node.Name = nodeText;
        }

        /// <summary>
        /// Returns false when a child with this text already exists; otherwise adds the cluster
        /// node with its visible queues, mirrors each queue under the unified heading, restores the
        /// saved expansion, and returns true.
        /// </summary>
        private bool PopulateClustersTreeNode(string clusterConfigName, AsyncConfigurationGetter configGetter)
        {
            if (_clusterConfigurationsNode.Nodes.Any(node => node.Text.Equals(clusterConfigName)))
            {
                return false;
            }
            TreeNode clusterNode = AddNode(_clusterConfigurationsNode,
                TreeNodeType.ClusterConfiguration, clusterConfigName);
            ClusterConfigurationInformation clusterInfo =
                configGetter.GetClusterConfigurationInformation(clusterConfigName);
            foreach (ConfiguredQueueInformation queue in clusterInfo.ConfiguredQueues)
            {
                // In case the default queues are to be excluded (configuration says so).
                if (ExcludeFromTree(queue))
                {
                    continue;
                }
                // State starts as Enabled or Disabled from the stored flag; only the queue named
                // "Local" in a reserved cluster also gets the Local flag.
                TreeNodeState state = queue.OriginalEnabled ? TreeNodeState.Enabled : TreeNodeState.Disabled;
                if (clusterInfo.IsReserved && (queue.OriginalName == "Local"))
                {
                    state |= TreeNodeState.Local;
                }
                AddNode(clusterNode, TreeNodeType.ConfiguredQueue, queue.OriginalName,
                    new Tuple<string, TreeNodeState>(clusterConfigName, state));
                if (_configuredQueuesNode != null)
                {
                    AddNode(_configuredQueuesNode, TreeNodeType.ConfiguredQueue, queue.OriginalName,
                        new Tuple<string, TreeNodeState>(clusterConfigName, state));
                }
            }
            ExpandTreeNode(clusterNode, GetExpandedClusterNode(clusterConfigName));
            return true;
        }

        /// <summary>
        /// Brings one cluster's queue nodes in line with the store: renames, state refreshes,
        /// removals and additions, all mirrored under the unified heading. Returns true if anything
        /// changed, and reports through selectedQueueRemoved whether a removed node was selected.
        /// </summary>
        private bool UpdateQueueNodes(TreeNode clusterNode,
            ClusterConfigurationInformation clusterInfo, Dictionary<string, string> renamedQueues,
            out bool selectedQueueRemoved)
        {
            selectedQueueRemoved = false;
            // First renamed queues of the same cluster.
            RenameTreeNodes(clusterNode, renamedQueues);
            if (_configuredQueuesNode != null)
            {
                RenameTreeNodes(_configuredQueuesNode, renamedQueues);
            }
            // The second part is update queues: enable and disable information.
            Dictionary<string, Tuple<string, TreeNodeState>> queueInformation =
                new Dictionary<string, Tuple<string, TreeNodeState>>();
            foreach (ConfiguredQueueInformation queueInfo in clusterInfo.ConfiguredQueues)
            {
                // In case the default queues are to be excluded (configuration says so).
                if (ExcludeFromTree(queueInfo))
                {
                    continue;
                }
                TreeNodeState state = queueInfo.OriginalEnabled ? TreeNodeState.Enabled : TreeNodeState.Disabled;
                if (clusterInfo.IsReserved && (queueInfo.OriginalName == "Local"))
                {
                    state |= TreeNodeState.Local;
                }
                queueInformation[queueInfo.OriginalName] =
                    new Tuple<string, TreeNodeState>(clusterInfo.OriginalName, state);
            }
            // This keeps track of queue nodes to be deleted.
            List<TreeNode> deletedQueueNodes = new List<TreeNode>();
            // And this keeps track of queue nodes to be deleted from the queues node.
            List<TreeNode> deletedUnifiedQueueNodes = new List<TreeNode>();
            bool isUpdated = false;
            // For example, desired {A, B} with nodes {A, C}: A is refreshed if its state changed,
            // C is marked for deletion, and B is added below.
            foreach (TreeNode queueNode in clusterNode.Nodes)
            {
                string queueName = queueNode.Text;
                if (queueInformation.ContainsKey(queueName))
                {
                    Tuple<string, TreeNodeState> currInfo = queueInformation[queueName];
                    queueInformation[queueName] = null;
                    bool updated = UpdateQueueNodeTagInformation(queueNode, currInfo);
                    if (updated)
                    {
                        isUpdated = true;
                        if (_configuredQueuesNode != null)
                        {
                            foreach (TreeNode queueNodeToUpdate in
                                _configuredQueuesNode.Nodes.Where(node => node.Text == queueName))
                            {
                                UpdateQueueNodeTagInformation(queueNodeToUpdate, currInfo);
                                break;
                            }
                        }
                    }
                    continue;
                }
                deletedQueueNodes.Add(queueNode);
                if (_configuredQueuesNode != null)
                {
                    // Only the first unified node with the same text is marked, matching the
                    // single mirror that AddNode creates per queue.
                    foreach (TreeNode queueNodeToDelete in
                        _configuredQueuesNode.Nodes.Where(node => node.Text == queueName))
                    {
                        deletedUnifiedQueueNodes.Add(queueNodeToDelete);
                        break;
                    }
                }
            }
            bool haveNewQueues = false;
            foreach (KeyValuePair<string, Tuple<string, TreeNodeState>> queue in
                queueInformation.Where(queue => queue.Value != null))
            {
                haveNewQueues = true;
                AddNode(clusterNode, TreeNodeType.ConfiguredQueue, queue.Key, queue.Value);
                if (_configuredQueuesNode != null)
                {
                    AddNode(_configuredQueuesNode, TreeNodeType.ConfiguredQueue, queue.Key, queue.Value);
                }
            }
            // With no deletions the result depends only on state updates and new queues.
            if (deletedQueueNodes.Count == 0)
            {
                return isUpdated || haveNewQueues;
            }
            // Remove from the second node the unified set of nodes that are going to be deleted here.
            if (_configuredQueuesNode != null)
            {
                selectedQueueRemoved = RemoveNodes(_configuredQueuesNode.Nodes, deletedUnifiedQueueNodes);
            }
            // Remove from the node and return the flag if the node is selected.
            selectedQueueRemoved = RemoveNodes(clusterNode.Nodes, deletedQueueNodes) || selectedQueueRemoved;
            return true;
        }

        /// <summary>
        /// Returns false for a node without a tag or when both the cluster name and the state are
        /// unchanged; otherwise stores the new information and, when disabled queues are shown,
        /// switches the image to match the Enabled flag.
        /// </summary>
        private bool UpdateQueueNodeTagInformation(TreeNode queueNode, Tuple<string, TreeNodeState> currInfo)
        {
            TreeNodeTag nodeTag = queueNode.Tag as TreeNodeTag;
            if (nodeTag == null)
            {
                return false;
            }
            Tuple<string, TreeNodeState> oldInfo = nodeTag.Information as Tuple<string, TreeNodeState>;
            if (oldInfo != null && oldInfo.Item1 == currInfo.Item1 && oldInfo.Item2 == currInfo.Item2)
            {
                return false;
            }
            nodeTag.Information = currInfo;
            if (_showDisabledQueues)
            {
                bool disabled = (currInfo.Item2 & TreeNodeState.Enabled) != TreeNodeState.Enabled;
                queueNode.Image = TreeNodeTag.GetNodeImage(nodeTag.Type, disabled);
            }
            return true;
        }

        /// <summary>
        /// Unassociated queues are always hidden; disabled ones only when disabled queues are not
        /// shown. For example, an associated disabled queue stays visible when _showDisabledQueues
        /// is true.
        /// </summary>
        private bool ExcludeFromTree(ConfiguredQueueInformation queue)
        {
            return !queue.IsAssociated || (!_showDisabledQueues && !queue.OriginalEnabled);
        }

        /// <summary>
        /// Matches on the tag name; the pending name is cleared only when a match is found, so a
        /// name not yet in the tree stays pending for a later populate.
        /// </summary>
        private TreeNode GetClusterTreeNodeToSelect()
        {
            if (_configNameToSelect == null)
            {
                return null;
            }
            foreach (TreeNode clusterNode in
                _clusterConfigurationsNode.Nodes.Select(clusterNode =>
                    new {clusterNode, tag = clusterNode.Tag as TreeNodeTag}).Where(
                    e => e.tag != null && e.tag.Name == _configNameToSelect).Select(
                    e => e.clusterNode))
            {
                _configNameToSelect = null;
                return clusterNode;
            }
            return null;
        }

        private TreeNode GetParentOfSelectedNode()
        {
            // Null unless exactly one node is selected; for a top-level node this is its Parent,
            // which may itself be null.
            return SelectedNodes.Count() != 1 ? null : SelectedNodes[0].Parent;
        }

        /// <summary>
        /// Returns true only if one of the removed nodes was selected. Null, empty or all-null
        /// inputs return false without touching the tree.
        /// </summary>
        private bool RemoveNodes(UI.Toolkit.TreeNodeCollection nodes, List<TreeNode> nodesToDelete)
        {
            if ((nodesToDelete == null) || (nodesToDelete.Count == 0))
            {
                return false;
            }
            if ((nodes == null) || (nodes.Count == 0))
            {
                return false;
            }
            if (nodesToDelete.All(node => node == null))
            {
                return false;
            }
            bool nodeSelectionRemoved = false;
            try
            {
                // Since we are removing and selection will be changed we want
                // to disable events while updating the node collection.
                // We always end up updating the Tree selection if the node was deleted.
                SelectionChanged -= treeView_SelectionChanged;
                foreach (TreeNode node in nodesToDelete.Where(node => node != null))
                {
                    if (SelectedNodes.Contains(node))
                    {
                        nodeSelectionRemoved = true;
                    }
                    nodes.Remove(node);
                }
            }
            finally
            {
                SelectionChanged += treeView_SelectionChanged;
            }
            // If no selection removed then the selection changed event did not change the user interface.
            return nodeSelectionRemoved;
        }

        /// <summary>
        /// Expand or Collapse is called only when the current state differs from the requested one.
        /// </summary>
        private static void ExpandTreeNode(TreeNode node, bool expand)
        {
            if (node.IsExpanded)
            {
                if (!expand)
                {
                    node.Collapse();
                }
            }
            else if (expand)
            {
                node.Expand();
            }
        }

        /// <summary>
        /// The "|" separator builds the hierarchical Name used by AddNode and RenameNode.
        /// </summary>
        private static string ParentedNodeName(string parentNodeName, string nodeName)
        {
            return parentNodeName + "|" + nodeName;
        }

        /// <summary>
        /// Creates a node whose tag carries type, text and optional information, attaches it under
        /// parentNode or at the top level when parentNode is null, and returns it.
        /// </summary>
        private TreeNode AddNode(TreeNode parentNode, TreeNodeType nodeType, string nodeText, object nodeInfo = null)
        {
            UI.Toolkit.Image image = null;
            // Queue nodes get a disabled or enabled image from their state flags only when
            // disabled queues are shown; every other node uses its type's default image.
            if ((nodeType == TreeNodeType.ConfiguredQueue) && _showDisabledQueues &&
                (nodeInfo != null) && (nodeInfo is Tuple<string, TreeNodeState>))
            {
                Tuple<string, TreeNodeState> configAndState = (Tuple<string, TreeNodeState>)nodeInfo;
                bool disabled = (configAndState.Item2 & TreeNodeState.Enabled) != TreeNodeState.Enabled;
                image = TreeNodeTag.GetNodeImage(nodeType, disabled);
            }
            TreeNode node = new TreeNode(this)
            {
                ForeColor = ColorBlack,
                Text = nodeText,
                Tag = new TreeNodeTag(nodeType, nodeText, nodeInfo),
                Image = image ?? TreeNodeTag.GetNodeImage(nodeType)
            };
            // Top-level nodes, and children of a parent with an empty Name, use their text as
            // Name; others prefix the parent's Name, so queues with the same name under different
            // clusters get distinct Names.
            if ((parentNode == null) || string.IsNullOrEmpty(parentNode.Name))
            {
                node.Name = nodeText;
            }
            else
            {
                // Ensure unique short names by appending parent's.
                node.Name = ParentedNodeName(parentNode.Name, nodeText);
            }
            if (parentNode == null)
            {
                Nodes.Add(node);
            }
            else
            {
                parentNode.Nodes.Add(node);
            }
            return node;
        }

        internal TreeNode GetSelectedNode()
        {
            return SelectedNodes.Count() != 1 ? null : SelectedNodes[0];
        }

        /// <summary>
        /// Null when there is no single selection or the node's tag is not a TreeNodeTag.
        /// </summary>
        internal TreeNodeTag GetSelectedNodeTag()
        {
            TreeNode selectedNode = GetSelectedNode();
            return selectedNode != null ? selectedNode.Tag as TreeNodeTag : null;
        }

        #endregion

        #region RMB Event Handlers

        /// <summary>
        /// Returns true when the credentials helper returns a non-null result; the status bar
        /// message is removed when the using block ends.
        /// </summary>
        internal static bool PromptForCredentials(string clusterConfig, UI.Toolkit.Window window, string msgPrefix)
        {
            string status = Locale.Message.Format("Credentials needed...");
            using (StatusBarManager.AddMessage(msgPrefix + "Credentials", status, false))
            {
                return CredentialsHelper.PromptForCredentials(clusterConfig, window) != null;
            }
        }

        /// <summary>
        /// Three outcomes: a failed validation leads to a credentials prompt and returns its
        /// result; validation with no error returns true; validation that reports an error shows it
        /// and returns false without prompting.
        /// </summary>
        internal static bool ValidateAndPromptForCredentialsIfNeeded(string clusterConfig, ClusterConfigurationPropertiesPanel panel,
            string msgPrefix, string statusMsg)
        {
            string error;
            if (!ValidateCredentials(clusterConfig, msgPrefix + "ValidatingCredentials", statusMsg, out error))
            {
                return PromptForCredentials(clusterConfig, panel.Parent, msgPrefix);
            }
            if (error == null) //  No errors.
            {
                return true;
            }
            string changeLine = "\n\n";
            string msg = Locale.Message.Format("Failed to validate credentials:") +
                         changeLine + error + changeLine +
                         Locale.Message.Format("Please resolve the error above before trying again.");
            UiHelper.ShowMessageBox(panel.Parent, msg, Locale.Message.Format("Error!"),
                UI.Toolkit.MessageBoxType.QuestionError, UI.Toolkit.MessageBoxButtons.OK);
            return false;
        }

        internal static bool ValidateAndPromptForCredentialsIfNeeded(string clusterConfig, ClusterConfigurationPropertiesPanel panel,
            string msgPrefix)
        {
            string status = Locale.Message.Format("Validating credentials") + " ...";
            return ValidateAndPromptForCredentialsIfNeeded(clusterConfig, panel, msgPrefix, status);
        }

        /// <summary>
        /// Returns the helper's validation result; when validation succeeds but
        /// ShouldValidateEnteredCredentials is false, any error text is discarded, so the caller
        /// treats it as no error.
        /// </summary>
        internal static bool ValidateCredentials(string clusterConfig,
            string msgKey, string statusMsg, out string error)
        {
            bool validated;
            using (StatusBarManager.AddMessage(msgKey, statusMsg, true))
            {
                validated = CredentialsHelper.ValidateCredentials(clusterConfig, out error);
                if (validated && !RsmAppHelper.ShouldValidateEnteredCredentials())
                {
                    error = null;
                }
            }
            return validated;
        }

        #endregion

        #region Configuration Generator

        /// <summary>
        /// Writes new or duplicated configurations straight to the store through
        /// AsyncConfigurationGetter and returns the saved name, or null after writing any exception
        /// to the console.
        /// </summary>
        private class ConfigurationGenerator
        {
            /// <summary>
            /// The new configuration starts with SubmitHost " ", an undefined cluster type, no file
            /// transfer and staging directory deletion on, and its information is saved with
            /// IsDuplicating set.
            /// </summary>
            public string CreateNewClusterConfiguration(ClusterConfigurationProxy proxy = null)
            {
                try
                {
                    string configName = DetermineConfigUniqueName(null, proxy);
                    ClusterConfiguration clusterConfiguration = new ClusterConfiguration(configName)
                    {
                        SubmitHost = " ",
                        ClusterType = ClusterType.Undefined,
                        FileTransferOption = FileTransferOption.None,
                        DeleteStagingDirectory = true
                    };
                    ClusterConfigurationInformation clusterInfo =
                        new ClusterConfigurationInformation(clusterConfiguration, null)
                        {
                            IsDuplicating = true
                        };
                    AsyncConfigurationGetter.Instance.SaveClusterConfiguration(clusterInfo);
                    return configName;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Creating new cluster configuration failed:\n" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Loads the source configuration, gives it a unique duplicate name, and points each
            /// queue at that name with its own unique queue name before saving it as a new entry.
            /// </summary>
            public string CreateDuplicateClusterConfiguration(string nameToDuplicate, ClusterConfigurationProxy proxy = null)
            {
                try
                {
                    AsyncConfigurationGetter configGetter = AsyncConfigurationGetter.Instance;
                    ClusterConfigurationInformation clusterInfo =
                        configGetter.GetClusterConfigurationInformation(nameToDuplicate);
                    clusterInfo.IsDuplicating = true;
                    string duplicateName = DetermineConfigUniqueName(nameToDuplicate);
                    clusterInfo.ClusterConfiguration.Name = duplicateName;
                    foreach (ConfiguredQueueInformation queueInfo in clusterInfo.ConfiguredQueues)
                    {
                        queueInfo.IsDuplicating = true;
                        queueInfo.ConfigurationQueue.ClusterConfigurationName = duplicateName;
                        queueInfo.ConfigurationQueue.Name = DetermineQueueUniqueName(queueInfo.OriginalName, proxy);
                    }
                    configGetter.SaveClusterConfiguration(clusterInfo);
                    return duplicateName;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Creating duplicated cluster configuration failed:\n" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Null asks for a fresh configuration name; a name asks for a unique duplicate of it.
            /// The name generator is disposed once the name is chosen.
            /// </summary>
            internal static string DetermineConfigUniqueName(string nameToDuplicate = null,
                ClusterConfigurationProxy configProxy = null)
            {
                using (ConfigurationUniqueNameGenerator nameGenerator = new ConfigurationUniqueNameGenerator(configProxy))
                {
                    return nameToDuplicate == null
                        ? nameGenerator.DetermineConfigurationUniqueNewName()
                        : nameGenerator.DetermineConfigurationUniqueDuplicateName(nameToDuplicate);
                }
            }

            /// <summary>
            /// Same choice for queue names: null gives a new unique queue name, otherwise a unique
            /// duplicate of the given name.
            /// </summary>
            internal static string DetermineQueueUniqueName(string nameToDuplicate = null,
                ClusterConfigurationProxy configProxy = null)
            {
                using (ConfigurationUniqueNameGenerator nameGenerator = new ConfigurationUniqueNameGenerator(configProxy))
                {
                    return nameToDuplicate == null
                        ? nameGenerator.DetermineQueueUniqueNewName()
                        : nameGenerator.DetermineQueueUniqueDuplicateName(nameToDuplicate);
                }
            }
        }

        #endregion
    }
}
