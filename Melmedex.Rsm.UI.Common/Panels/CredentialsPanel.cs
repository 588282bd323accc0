/*
 * Builds a two-pane credentials editor. The left pane lists machine-level accounts from the
 * credential cache, with add, change-password and delete actions reached through both buttons and
 * a right-click menu. The right pane holds a destination list that is told which account is
 * selected. The list box items and _accountIds are kept as parallel lists, and each add or removal
 * touches both. Construction sets the read-only state first, then builds the controls, then loads
 * the accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.UI.Toolkit;
using Menu = Melmedex.UI.Toolkit.Menu;
using MenuItem = Melmedex.UI.Toolkit.MenuItem;
using MessageBox = Melmedex.UI.Toolkit.MessageBox;
using Drawing = Melmedex.UI.Toolkit.Drawing;
using TextBox = Melmedex.UI.Toolkit.TextBox;

namespace Melmedex.Rsm.UI.Common.Panels
{
    internal class CredentialsPanel
    {
        private const int Padding = 4;
        private readonly string _actionImageSuffix;
        private readonly string _imageSuffix;
        private ListBox _accountsListBox;
        private DestinationCheckedListPanel _destinationList;
        private QuickHelpPanel _destinationsLabelPanel; 
        private ContextMenu _accountsContextMenu;
        private ActionButtonsPanel _actionButtonsPanel;
        private string _addActionName;
        private string _changeActionName;
        private string _deleteActionName;
        private string _addActionImage;
        private string _changeActionImage;
        private string _deleteActionImage;
        private MenuItem _addAccountMenuItem;
        private MenuItem _changePasswordMenuItem;
        private MenuItem _removeAccountMenuItem;
        private int _startColumn;
        private int _startRow;
        /// <summary>
        /// Cache account ids in the same order as the list box items, so an item's list box index
        /// is also its index here.
        /// </summary>
        private readonly List<Guid> _accountIds = new List<Guid>();
        public TableLayoutPanel Panel { get; private set; }
        internal Window ParentWindow { get; private set; }
        private bool ReadOnly { get; set; }
        /// <summary>
        /// Gives -1 unless exactly one item is selected, which covers both no selection and a
        /// multi-selection.
        /// </summary>
        private int SelectedIndex
        {
            get
            {
                return _accountsListBox.SelectedIndices.Count != 1 ? -1 : 
                    _accountsListBox.SelectedIndices[0];
            }
        }

        public  CredentialsPanel(Window parentWindow = null, string imageSuffix = "-16x16")
        {
            ParentWindow = parentWindow;
            _actionImageSuffix = SingleInstance.ActionImageSuffix;
            _imageSuffix = imageSuffix;
            // The status bar message stays up while the panel is built and the accounts are
            // loaded, and goes away when the using block disposes it.
            using (StatusBarManager.AddMessage("CredentialsPanel", Utilities.Locale.Message.Format("Querying Accounts..."), true))
            {
                // ReadOnly must be set before InitializeComponent, which passes it to the
                // destination list and uses it for the first button state.
                ReadOnly = !CanAlterAccounts();
                InitializeComponent();
                QueryAccounts();
            }
        }

        /// <summary>
        /// Lays out a 4-by-4 grid with padding rows and columns around two equal columns. In each
        /// column, a label row sized to the quick-help panel's minimum height sits above a row that
        /// fills the rest; accounts go on the left and destinations on the right.
        /// </summary>
        private void InitializeComponent()
        {
            var panel = new TableLayoutPanel();
            var accountsLabel = new Label(Utilities.Locale.Message.Format("Accounts")){Alignment = Alignment.MiddleLeft};
            var applyToLabel = new Label(ApplyToLabelText);
            _destinationsLabelPanel = new QuickHelpPanel(applyToLabel, ApplyToQuickHelpText);
            var labelsHeight = _destinationsLabelPanel.MinHeight;
            var accountsPanel = InitializeAccountsPanel();
            _destinationList = new DestinationCheckedListPanel(ReadOnly, ParentWindow);
            panel.Columns.Add(TableLayoutSizeType.Absolute, Padding);
            _startColumn = 1;
            panel.Columns.Add(TableLayoutSizeType.Percent, 50);
            panel.Columns.Add(TableLayoutSizeType.Percent, 50);
            panel.Columns.Add(TableLayoutSizeType.Absolute, Padding);
            panel.Rows.Add(TableLayoutSizeType.Absolute, Padding);
            _startRow = 1;
            panel.Rows.Add(TableLayoutSizeType.Absolute,labelsHeight);
            panel.Rows.Add(TableLayoutSizeType.Percent, 100);
            panel.Rows.Add(TableLayoutSizeType.Absolute, Padding);
            panel.Controls.Add(accountsLabel, _startRow, _startColumn);
            panel.Controls.Add(accountsPanel, _startRow+1, _startColumn );
            panel.Controls.Add(_destinationsLabelPanel, _startRow, _startColumn + 1);
            panel.Controls.Add(_destinationList.Panel, _startRow + 1, _startColumn + 1);
            Panel = panel;
        }

        /// <summary>
        /// InitializeActionButtonsPanel must run before InitializeAccountListBox, because building
        /// the button pairs is what sets the action names and image base names that the menu items
        /// read.
        /// </summary>
        private TableLayoutPanel InitializeAccountsPanel()
        {
            InitializeActionButtonsPanel();
            InitializeAccountListBox();
            var panel = new TableLayoutPanel {BorderStyle = BorderStyle.OneWayBoth};
            panel.Columns.Add(TableLayoutSizeType.Percent, 100);
            panel.Rows.Add(TableLayoutSizeType.Absolute, _actionButtonsPanel.PanelSize.Height);
            panel.Rows.Add(TableLayoutSizeType.Percent, 100);
            panel.Controls.Add(_actionButtonsPanel.Panel, 0, 0);
            panel.Controls.Add(_accountsListBox, 1, 0);
            return panel;
        }

        private void InitializeAccountListBox()
        {
            _accountsListBox = new ListBox {IsMultiSelectable = false, DrawFocusBorderOnFocusedItem = false};
            _accountsListBox.SelectionChanged += AccountsListBox_SelectionChanged;
            _accountsListBox.MouseDown += ListBox_MouseDown;
                
               // The menu mirrors the three buttons with the same action names, but its images use
               // _imageSuffix instead of the action image suffix, for example RSM-AddAccount plus
               // the default -16x16.
               _accountsContextMenu = new ContextMenu();
               _addAccountMenuItem = new MenuItem(_addActionName)
                                    {
                                        Image = SingleInstance.GetImage(_addActionImage + _imageSuffix)
                                    };
               _addAccountMenuItem.Clicked += AddAccount;
               _accountsContextMenu.Items.Add(_addAccountMenuItem);
                _changePasswordMenuItem = new MenuItem(_changeActionName){
                                            Image = SingleInstance.GetImage(_changeActionImage + _imageSuffix),
                                            Enabled = false};
               _changePasswordMenuItem.Clicked += ChangeAccountPassword;
               _accountsContextMenu.Items.Add(_changePasswordMenuItem);
               _removeAccountMenuItem = new MenuItem(_deleteActionName){
                                            Image = SingleInstance.GetImage(_deleteActionImage + _imageSuffix),
                                            Enabled = false};
               _removeAccountMenuItem.Clicked += RemoveAccount;
               _accountsContextMenu.Items.Add(_removeAccountMenuItem);
           
        }

        private void UpdateActionButtonsState(bool hasSelection)
        {
            bool enablePerSelection = ReadOnly ? false : hasSelection;
            _actionButtonsPanel.EnableActionButtonByName(_addActionName, !ReadOnly);
            _actionButtonsPanel.EnableActionButtonByName(_changeActionName, enablePerSelection);
            _actionButtonsPanel.EnableActionButtonByName(_deleteActionName, enablePerSelection);
        }

        private void InitializeActionButtonsPanel()
        {
            _actionButtonsPanel = new ActionButtonsPanel(GetActionNameAndImagePairs(), InvokeActionByName);
            // Starts with no selection, so only add can be enabled until QueryAccounts or the user
            // selects an account.
            UpdateActionButtonsState(false);
        }

        /// <summary>
        /// Each getter also stores its localized name and image base name in fields that
        /// InvokeActionByName and the context menu rely on.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetActionNameAndImagePairs()
        {
            return new List<Tuple<string, string>>
                       {
                           GetAddActionNameAndImagePair(),
                           GetChangeActionNameAndImagePair(),
                           GetDeleteActionNameAndImagePair()
                       };
        }

        private Tuple<string, string> GetAddActionNameAndImagePair()
        {
            _addActionName = Utilities.Locale.Message.Format("Add Account...");
            _addActionImage = "RSM-AddAccount";
            return new Tuple<string, string>(_addActionName, _addActionImage + _actionImageSuffix);
        }

        private Tuple<string, string> GetChangeActionNameAndImagePair()
        {
            _changeActionName = Utilities.Locale.Message.Format("Change Password...");
            _changeActionImage = "RSM-ChangePassword";
            return new Tuple<string, string>(_changeActionName, _changeActionImage + _actionImageSuffix);
        }

        private Tuple<string, string> GetDeleteActionNameAndImagePair()
        {
            _deleteActionName = Utilities.Locale.Message.Format("Delete Account...");
            _deleteActionImage = "RSM-DeleteAccount";
            return new Tuple<string, string>(_deleteActionName, _deleteActionImage + _actionImageSuffix);
        }

        /// <summary>
        /// Called by the button strip with the clicked button's Tag. Names are matched ordinally
        /// against the same localized strings the buttons were built from, and an unmatched name
        /// does nothing. In read-only mode, each click only shows a warning.
        /// </summary>
        private void InvokeActionByName(string actionName)
        {
            if (ReadOnly)
            {
                string message = Utilities.Locale.Message.Format("You do not have permission to alter the credentials database." +
                                         "  The action you requested will not be executed.");
                string caption = Utilities.Locale.Message.Format("Warning");
                UiHelper.ShowMessageBox(ParentWindow, message, caption, MessageBoxType.Warning);
                return;
            }
            if (_addActionName.Equals(actionName, StringComparison.Ordinal))
            {
                AddNewAccount();
            }
            else if (_changeActionName.Equals(actionName, StringComparison.Ordinal))
            {
                ChangeSelectedAccountPassword();
            }
            else if (_deleteActionName.Equals(actionName, StringComparison.Ordinal))
            {
                DeleteSelectedAccount();
            }
        }

        private void AddNewAccount()
        {
            // Prompting with an empty id and no user name asks for a new account; a null result
            // leaves everything unchanged.
            var newUserName = CredentialsHelper.PromptForCredentials(Guid.Empty, null, ParentWindow);
            if (newUserName == null)
            {
                return;
            }
            int existingAccountIndex;
            // An empty id means the cache has no entry for this name that the panel does not
            // already list, so the prompt is treated as having updated an existing account's
            // password.
            Guid newAccountId = QueryNewAccountId(newUserName, out existingAccountIndex);
            if (newAccountId == Guid.Empty)
            {
                string message = Utilities.Locale.Message.Format("Account for user name '{0}' already existed.  Its password has been updated successfully.", newUserName);
                MessageBox.Show(ParentWindow, message, Utilities.Locale.Message.Format("Password cached"), MessageBoxType.Info);
            }
            else
            {
                // The new account is appended to both parallel lists; with three accounts listed,
                // it gets index 3, which is then selected.
                existingAccountIndex = _accountsListBox.Items.Count;
                _accountsListBox.Items.Add(newUserName);
                _accountIds.Add(newAccountId);
            }
            // This stays -1 when the name matched zero or several cache entries or is not in the
            // list, and the selection is then left as it was.
            if (existingAccountIndex < 0) { return; }
            _accountsListBox.Refresh();
            _accountsListBox.SelectIndices(new[] {existingAccountIndex});
        }

        private void ChangeSelectedAccountPassword()
        {
            // Only the password changes: the listed name and id stay as they are, and the prompt's
            // result is not used.
            var index = SelectedIndex;
            if (index == -1) { return; }
            string userName = _accountsListBox.Items[index].Text;
            CredentialsHelper.PromptForCredentials(_accountIds[index], userName, ParentWindow);
        }

        private void DeleteSelectedAccount()
        {
            var index = SelectedIndex;
            if (index == -1) { return; }
            // The cache entry is removed first; if that throws, the error goes to the console and
            // both lists stay untouched.
            try
            {
                IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
                cache.RemovePasswordEntry(_accountIds[index]);
            }
            catch (Exception e)
            {
                Console.WriteLine("Removal of Account '{0} failed: {1}", _accountsListBox.Items[index], e.Message);
                return;
            }
            // Detaching the handler keeps any SelectionChanged raised by the removal from reading
            // _accountIds while it still holds the removed id at a shifted index.
            _accountsListBox.SelectionChanged -= AccountsListBox_SelectionChanged;
            _accountsListBox.Items.RemoveAt(index);
            _accountsListBox.SelectionChanged += AccountsListBox_SelectionChanged;
            _accountIds.RemoveAt(index);
            // Afterwards the first account is selected. With none left, the destination list is
            // cleared and change and delete are disabled.
            if (_accountsListBox.Items.Count > 0)
            {
                _accountsListBox.SelectIndices(new int[] {0});
            }
            else
            {
                _destinationList.SetSelectedAccount(Guid.Empty, null);
                UpdateActionButtonsState(false);
            }
        }

        /// <summary>
        /// Right-clicking an item makes it the selection unless it is already the first selected
        /// item; right-clicking empty space keeps the current selection. The menu items are then
        /// enabled from ReadOnly and the selection count before the menu opens at the pointer.
        /// </summary>
        private void ListBox_MouseDown(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButton.Secondary)
            {
                return;
            }
            int index = _accountsListBox.GetIndexFromPoint(args.Location);
            if (index >= 0)
            {
                var items = _accountsListBox.SelectedIndices;
                if (items.Count == 0 || items[0] != index)
                {
                    _accountsListBox.SelectIndices(new []{index});
                }
            }
            var enabled = !ReadOnly && _accountsListBox.SelectedItems.Count == 1;
            _addAccountMenuItem.Enabled = !ReadOnly;
            _changePasswordMenuItem.Enabled = enabled;
            _removeAccountMenuItem.Enabled = enabled;
            _accountsContextMenu.Show(args.GlobalLocation);
        }

        /// <summary>
        /// Keeps the buttons and the destination list in step with the selection; anything other
        /// than exactly one selected item clears the destination list with an empty id.
        /// </summary>
        private void AccountsListBox_SelectionChanged(object sender, ListBoxSelectionChangedEventArgs args)
        {
            var index = SelectedIndex;
            if (index >= 0)
            {
                UpdateActionButtonsState(true);
                string userName = _accountsListBox.Items[index].Text;
                _destinationList.SetSelectedAccount(_accountIds[index], userName);
            }
            else
            {
                UpdateActionButtonsState(false);
                _destinationList.SetSelectedAccount(Guid.Empty, null);
            }
        }

        private void AddAccount(object sender, MenuItemClickEventArgs args)
        {
            AddNewAccount();
        }

        private void ChangeAccountPassword(object sender, MenuItemClickEventArgs args)
        {
            ChangeSelectedAccountPassword();
        }

        private void RemoveAccount(object sender, MenuItemClickEventArgs args)
        {
            DeleteSelectedAccount();
        }

        private bool CanAlterAccounts()
        {
            return true;
        }

        /// <summary>
        /// Fills both parallel lists in cache order and selects the first account; on failure the
        /// error is written to the console and the panel is still built.
        /// </summary>
        private void QueryAccounts()
        {
            try
            {
                IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
                var passwordEntries = cache.GetAllMachineLevelPasswordEntries();
                foreach (PasswordEntry account in passwordEntries)
                {
                    _accountIds.Add(account.AccountId);
                    _accountsListBox.Items.Add(account.GetUserNameForThisPlatform());
                }
                if (_accountsListBox.Items.Count > 0)
                {
                    _accountsListBox.SelectIndices(new int[] { 0 });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Querying credentials database failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first cache entry for the user name whose id is not yet listed. Otherwise it
        /// returns an empty id, and when exactly one entry matches, it sets existingAccountIndex to
        /// that name's list position. For example, one cache entry for an already listed name gives
        /// an empty id plus that item's index.
        /// </summary>
        private Guid QueryNewAccountId(string userName, out int existingAccountIndex)
        {
            existingAccountIndex = -1;
            try
            {
                IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
                var matchingAccounts = cache.GetPasswordEntriesForAccount(userName);
                foreach (var account in matchingAccounts.Where(account => !_accountIds.Contains(account.AccountId)))
                {
                    return account.AccountId;
                }
                if (matchingAccounts.Count == 1)
                {
                    existingAccountIndex = _accountsListBox.Items.IndexOf(userName);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Querying credntials database for user-name '{0}' failed: {1}", userName, e.Message);
            }
            return Guid.Empty;
        }

        private static readonly string ApplyToLabelText = Utilities.Locale.Message.Format("Apply to:");
        private static readonly string ApplyToQuickHelpText = Utilities.Locale.Message.Format("For each user account listed in the left pane, select the cluster configuration(s) to which the account should be applied. This will enable the account to log in to the cluster.");
    }
}
