/*
 * Lists every configured cluster destination as a check box and keeps those check states matching
 * the destination list stored for one account in the credential cache. An owner calls
 * SetSelectedAccount, which loads the account's destinations from the cache and checks the
 * matching items. A check by the user, Select All or Unselect All rewrites the account's whole
 * destination list from _associatedDestinations. When a destination belongs to another account,
 * the user is asked before it is moved. Code that sets check states detaches the ItemChecked
 * handler first, so loading or resetting states does not write back to the cache. A tri-state
 * action button shows whether none, some or all items are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Melmedex.UI.Toolkit;

using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;

using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;

using Melmedex.Utilities;

using Melmedex.Rsm.Client;

using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.UI.Common.Panels
{
    internal class DestinationCheckedListPanel
    {
        #region Constructors and Initialize

        /// <summary>
        /// The panel starts disabled and stays so until SetSelectedAccount receives a non-empty
        /// account id. The select-all button panel is built before InitializeComponent because the
        /// layout reserves a row for it only when it exists.
        /// </summary>
        public DestinationCheckedListPanel(Boolean readOnly = false,Melmedex.UI.Toolkit.Window parent = null)
        {
            ReadOnly = readOnly;
            _parentWindow = parent;

            Panel = new Melmedex.UI.Toolkit.TableLayoutPanel {BorderStyle = Melmedex.UI.Toolkit.BorderStyle.DoubleLine};

            _selectAllCheckBoxButtonPanel = InitializeSelectAllCheckBoxButtonPanel();

            _destinationCheckedListBoxPanel = InitializeDestinationCheckedListBoxPanel();

            SetEnabled(false);
            InitializeComponent();
        }

        /// <summary>
        /// This chains with no window, so message boxes are shown over the dialog: ShowMessage and
        /// InvokeActionByName use the dialog whenever it is set.
        /// </summary>
        public DestinationCheckedListPanel(Melmedex.UI.Toolkit.Dialog parent,Boolean readOnly = false) : this(readOnly)
        {
            _parentDialog = parent;
        }

        /// <summary>
        /// Row 0 holds the select-all button panel when it was created, and the list goes in the
        /// next row. If that panel is null, the list moves up to row 0.
        /// </summary>
        void InitializeComponent()
        {
            Panel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent,100);

            int selectAllProperyCheckBoxPanelRowOffset = 0;
            if (_selectAllCheckBoxButtonPanel != null)
            {
                Panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute,_selectAllCheckBoxButtonPanel.PanelSize.Height);
                Panel.Controls.Add(_selectAllCheckBoxButtonPanel.Panel);
                selectAllProperyCheckBoxPanelRowOffset = 1;
            }

            Panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent,100);
            if (_destinationCheckedListBoxPanel != null)
            {
                Panel.Controls.Add(_destinationCheckedListBoxPanel, selectAllProperyCheckBoxPanelRowOffset,0);
            }
            else
            {
                Panel.Controls.Add(_destinationCheckedListBox, selectAllProperyCheckBoxPanelRowOffset, 0);
            }

            _destinationCheckedListBox.ItemChecked += DestinationListBox_ItemChecked;

            _destinationCheckedListBox.SelectionChanged += DestinationListBox_SelectionChanged;
        }

        /// <summary>
        /// The 1-pixel column and the 2-pixel row in front of the list cell act as a margin inside
        /// the bordered frame. The frame takes the list's back colour so the margin matches it.
        /// </summary>
        Melmedex.UI.Toolkit.TableLayoutPanel InitializeDestinationCheckedListBoxPanel()
        {
            _destinationCheckedListBox = InitializeDestinationCheckedListBox();

            var panel = new Melmedex.UI.Toolkit.TableLayoutPanel
            {
                BorderStyle = Melmedex.UI.Toolkit.BorderStyle.DoubleLine,

                BackColor = _destinationCheckedListBox.BackColor
            };

            panel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, 1);
            panel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 100);

            panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, 2);
            panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 100);
            // Row 1 and column 1 are the percent-sized cells that follow the margin row and margin
            // column.
            panel.Controls.Add(_destinationCheckedListBox, 1, 1);

            return panel;
        }

        Melmedex.UI.Toolkit.CheckedListBox InitializeDestinationCheckedListBox()
        {
            var checkedListBox = new Melmedex.UI.Toolkit.CheckedListBox
            {
                BorderStyle = Melmedex.UI.Toolkit.BorderStyle.None
            };

            // The items are filled only here, from a copy of the configuration names taken when
            // the panel is built.
            List<String> clusterConfigNames = AsyncConfigurationGetter.Instance.AvailableClusterConfigurationListCopy;
            foreach (string destination in clusterConfigNames)
                checkedListBox.Items.Add(destination);

            return checkedListBox;
        }

        /// <summary>
        /// On any failure the exception is written to the console and null is returned, and the
        /// panel is then laid out without a select-all row. All three state images are loaded here
        /// so that UpdateSelectAllActionButton can swap them later.
        /// </summary>
        ActionButtonsPanel InitializeSelectAllCheckBoxButtonPanel()
        {
            try
            {
                String iconSizeSuffix = "-16x16";
                _selectAllActionName = Message.Format("Select All Destinations...");
                _allUncheckedImageName = "RSM-UncheckedState" + iconSizeSuffix;
                _allUncheckedActionImage = SingleInstance.GetImage(_allUncheckedImageName);

                _unselectAllActionName = Message.Format("Unselect All Destinations...");
                _allCheckedActionImage = SingleInstance.GetImage("RSM-CheckedState" + iconSizeSuffix);
                _someCheckedActionImage = SingleInstance.GetImage("RSM-SomeCheckedState" + iconSizeSuffix);

                var selectDeselectAllActionNameImagePairs = new List<Tuple<String, String>>
                {
                    new Tuple<String, String>(_selectAllActionName, _allUncheckedImageName),
                };

                return new ActionButtonsPanel(selectDeselectAllActionNameImagePairs, InvokeActionByName, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception initalizing ActionButtonsPanel: " + e.Message);
            }

            return null;
        }

        #endregion

        #region Action oeprations

        /// <summary>
        /// Read-only mode is checked before the missing-account case, so a read-only panel always
        /// shows the permission warning. Each warning returns without running the action.
        /// </summary>
        void InvokeActionByName(String actionName)
        {
            String warningMessage = null;

            if (ReadOnly)
                warningMessage = Message.Format(
                    "You do not have permission to alter the credentials database.  The action you requested will not be executed.");
            else if (_selectedAccountId == Guid.Empty)
                warningMessage = Message.Format(
                    "No account selected for destinations to be applied to.  The action you requested will not be executed.");

            if (warningMessage != null)
            {
                var caption = Message.Format("Warning");
                if (_parentDialog != null)
                    UiHelper.ShowMessageBox(_parentDialog,warningMessage, caption, MessageBoxType.Warning);
                else
                    UiHelper.ShowMessageBox(_parentWindow, warningMessage, caption, MessageBoxType.Warning);
                return;
            }

            if (!_selectAllActionName.Equals(actionName,StringComparison.Ordinal)) return;

            // Any checked item, even one out of five, makes the button clear everything. Only a
            // fully unchecked list selects all.
            if (_numChecked > 0)
                UnselectAll();
            else
                SelectAll();
        }

        #endregion Action oeprations

        #region Associated destination check state operations

        /// <summary>
        /// _numChecked caches the last count, so an unchanged count skips the button update. For
        /// example, with 5 items, a count of 0 shows the unchecked image, a count of 5 shows the
        /// checked image, and a count of 3 shows the partial image. Both nonzero cases change the
        /// label to the unselect text, while the button keeps its select-all name as its key.
        /// </summary>
        void UpdateSelectAllActionButton(int numChecked)
        {
            if (_numChecked == numChecked) return;

            if (numChecked == 0)
                _selectAllCheckBoxButtonPanel.UpdateActionButtonByName(_selectAllActionName, _allUncheckedActionImage,
                    _selectAllActionName);
            else if (numChecked == _destinationCheckedListBox.Items.Count)
                _selectAllCheckBoxButtonPanel.UpdateActionButtonByName(_selectAllActionName, _allCheckedActionImage,
                    _unselectAllActionName);
            else
                _selectAllCheckBoxButtonPanel.UpdateActionButtonByName(_selectAllActionName, _someCheckedActionImage,
                    _unselectAllActionName);

            _numChecked = numChecked;
        }

        /// <summary>
        /// Replaces the account's whole destination list with _associatedDestinations; on a failure
        /// it is logged, the check boxes are reloaded from the cache and false is returned.
        /// </summary>
        bool UpdateSelectedAccountDestinations()
        {
            // The status bar message is disposed when the using block ends, and that happens
            // before the reload that follows a failure.
            string waitMessage = Message.Format("Updating destinations for User Name '{0}", _selectedUserName);
            using (var statusBarMsg = StatusBarManager.AddMessage("Credentials_UpdateSelectedAccountDestinations", waitMessage, true))
            {
                try
                {
                    IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
                    cache.ModifyDestinationList(_selectedAccountId, _associatedDestinations);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Updating destinations failed: " + e.Message);
                }
            }
            // This point is reached only when the cache write threw. Reloading from the cache
            // undoes the change to the check boxes.
            UpdateCheckStates();
            return false;
        }

        /// <summary>
        /// Returns the user name of the account that owns the destination when that account is not
        /// the selected one. It returns null when no entry exists, when the selected account owns
        /// the destination, or when the lookup throws.
        /// </summary>
        string OtherAssociatedAccount(String destination)
        {
            try
            {
                IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
                PasswordEntry passwordEntry = cache.GetPasswordEntry(destination);

                return passwordEntry != null && passwordEntry.AccountId != _selectedAccountId
                    ? passwordEntry.GetUserNameForThisPlatform()
                    : null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception retreiving credentials for destination '{0}': {1}", destination,
                    e.Message);
            }

            return null;
        }

        void SelectAll()
        {
            // Only the first unchecked destination that another account owns raises the prompt, so
            // the user is asked once for all of them. Yes leaves the scan and goes on, and No
            // returns before anything is changed.
            for (int i = _destinationCheckedListBox.Items.Count - 1; i >= 0; --i)
            {
                if (_destinationCheckedListBox.GetItemCheckedState(i) == Melmedex.UI.Toolkit.CheckState.Unchecked &&
                    OtherAssociatedAccount(_destinationCheckedListBox.Items[i].Text) != null)
                {
                    var msg = Message.Format("One or more destinations are already associated with other accounts.  Do you want to associate them with the currently selected account instead?");
                    var caption = Message.Format("Altering Account Association");

                    Melmedex.UI.Toolkit.DialogResult result = ShowMessage(msg, caption, MessageBoxType.Question,
                        MessageBoxButtons.YesNo);

                    if (result == Melmedex.UI.Toolkit.DialogResult.Yes) break;

                    return;
                }
            }

            // The whole list is replaced with every item. The check boxes change only after the
            // cache write succeeds.
            _associatedDestinations.Clear();
            _associatedDestinations.AddRange(_destinationCheckedListBox.Items.Select(item => item.Text));

            if (UpdateSelectedAccountDestinations())
                UpdateAllCheckStates(Melmedex.UI.Toolkit.CheckState.Checked);
        }

        void UnselectAll()
        {
            _associatedDestinations.Clear();
            if (UpdateSelectedAccountDestinations())
                UpdateAllCheckStates(Melmedex.UI.Toolkit.CheckState.Unchecked);
        }

        /// <summary>
        /// The handler is detached while states are set so that these changes do not each trigger
        /// the per-item cache write and prompt.
        /// </summary>
        void UpdateAllCheckStates(Melmedex.UI.Toolkit.CheckState checkState)
        {
            _destinationCheckedListBox.ItemChecked -= DestinationListBox_ItemChecked;

            for (int i = _destinationCheckedListBox.Items.Count - 1; i >= 0; --i)
                _destinationCheckedListBox.SetItemCheckState(i, checkState);

            _destinationCheckedListBox.ItemChecked += DestinationListBox_ItemChecked;

            _destinationCheckedListBox.Refresh();

            int numChecked = checkState == Melmedex.UI.Toolkit.CheckState.Checked
                ? _destinationCheckedListBox.Items.Count
                : 0;

            UpdateSelectAllActionButton(numChecked);
        }

        void DestinationListBox_SelectionChanged(object sender, Melmedex.UI.Toolkit.ListBoxSelectionChangedEventArgs args)
        {
        }

        /// <summary>
        /// CurrentValue holds the new state, so Checked means the destination is being added to the
        /// account.
        /// </summary>
        void DestinationListBox_ItemChecked(object sender, Melmedex.UI.Toolkit.CheckedListBoxItemCheckedEventArgs args)
        {
            int index = args.Index;

            string destination = _destinationCheckedListBox.Items[index].Text;

            // Adding destination - check to see if it is associated with other accounts first.
            if (args.CurrentValue == Melmedex.UI.Toolkit.CheckState.Checked)
            {
                string otherAccountUserName = OtherAssociatedAccount(destination);

                if (otherAccountUserName != null)
                {
                    var msg = Message.Format(
                        "The destination '{0}' is already associated with the existing account '{1}'.  Do you want to associate this destination with the currently selected account instead?",
                        destination, otherAccountUserName);

                    var caption = Message.Format("Altering Account Association");

                    Melmedex.UI.Toolkit.DialogResult result = ShowMessage(msg, caption, MessageBoxType.Question,
                        MessageBoxButtons.YesNo);

                    // When the user declines, the box is unchecked again and the method returns
                    // before anything is written to the cache.
                    if (result != Melmedex.UI.Toolkit.DialogResult.Yes)
                    {
                        _destinationCheckedListBox.SetItemCheckState(index, Melmedex.UI.Toolkit.CheckState.Unchecked);
                        _destinationCheckedListBox.Refresh();
                        return;
                    }
                }

                _associatedDestinations.Add(destination);
            }
            else
            {
                _associatedDestinations.Remove(destination);
            }

            // The whole list is written even for a change to one item. A failed write reloads the
            // check states from the cache inside UpdateSelectedAccountDestinations.
            UpdateSelectedAccountDestinations();
            UpdateSelectAllActionButton(_associatedDestinations.Count);
        }

        #endregion Associated destination state operations

        #region External API

        /// <summary>
        /// Passing the current id does nothing, so a new userName for the same account is ignored.
        /// Guid.Empty clears and disables the list, and any other id enables it and loads its
        /// destinations.
        /// </summary>
        public void SetSelectedAccount(Guid accountId, string userName = null)
        {
            if (_selectedAccountId == accountId) return;

            _selectedAccountId = accountId;
            _selectedUserName = userName;

            if (accountId == Guid.Empty)
            {
                ResetCheckStates();
                SetEnabled(false);
            }
            else
            {
                SetEnabled(true);
                UpdateCheckStates();
            }
        }

        #endregion External API

        #region Check states

        /// <summary>
        /// The outer frame is enabled or disabled when it exists; otherwise the bare list is.
        /// </summary>
        void SetEnabled(Boolean enabled)
        {
            if (_destinationCheckedListBoxPanel != null)
            {
                _destinationCheckedListBoxPanel.Enabled = enabled;
            }
            else
            {
                _destinationCheckedListBox.Enabled = enabled;
            }
        }

        void ResetCheckStates()
        {
            _destinationCheckedListBox.ItemChecked -= DestinationListBox_ItemChecked;

            _destinationCheckedListBox.ClearSelectedItems();

            for (int i = _destinationCheckedListBox.Items.Count - 1; i >= 0; --i)
                _destinationCheckedListBox.SetItemCheckState(i, Melmedex.UI.Toolkit.CheckState.Unchecked);

            _destinationCheckedListBox.ItemChecked += DestinationListBox_ItemChecked;

            UpdateSelectAllActionButton(0);

            _destinationCheckedListBox.Refresh();
        }

        /// <summary>
        /// A cache failure leaves _associatedDestinations empty, so the list is fully unchecked,
        /// the same as an account with no destinations.
        /// </summary>
        void UpdateCheckStates()
        {
            _associatedDestinations.Clear();

            try
            {
                IAdvancedCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
                PasswordEntry entry = cache.GetPasswordEntry(_selectedAccountId);

                if (entry != null)
                    _associatedDestinations.AddRange(entry.Destinations);
            }
            catch (Exception e)
            {
                Console.WriteLine("Querying credentials failed: " + e.Message);
            }

            if (_associatedDestinations.Count == 0)
            {
                ResetCheckStates();
                return;
            }

            _destinationCheckedListBox.ItemChecked -= DestinationListBox_ItemChecked;

            _destinationCheckedListBox.ClearSelectedItems();

            // An item is checked when its text exactly matches an associated destination. The
            // button count is then taken from the cached list, not from the checked items.
            for (int i = _destinationCheckedListBox.Items.Count - 1; i >= 0; --i)
            {
                Melmedex.UI.Toolkit.CheckState checkState =
                    _associatedDestinations.Contains(_destinationCheckedListBox.Items[i].Text)
                        ? Melmedex.UI.Toolkit.CheckState.Checked
                        : Melmedex.UI.Toolkit.CheckState.Unchecked;

                _destinationCheckedListBox.SetItemCheckState(i, checkState);
            }

            _destinationCheckedListBox.ItemChecked += DestinationListBox_ItemChecked;

            UpdateSelectAllActionButton(_associatedDestinations.Count);

            _destinationCheckedListBox.Refresh();
        }

        Melmedex.UI.Toolkit.DialogResult ShowMessage(string msg, string header, MessageBoxType type,
            MessageBoxButtons buttons)
        {
            return _parentDialog != null
                ? MessageBox.Show(_parentDialog, msg, header, type, buttons)
                : MessageBox.Show(_parentWindow, msg, header, type, buttons);
        }

        #endregion

        #region Fields

        private readonly Melmedex.UI.Toolkit.Window _parentWindow;
        private readonly Melmedex.UI.Toolkit.Dialog _parentDialog;

        readonly ActionButtonsPanel _selectAllCheckBoxButtonPanel;
        readonly Melmedex.UI.Toolkit.TableLayoutPanel _destinationCheckedListBoxPanel;
        private Melmedex.UI.Toolkit.CheckedListBox _destinationCheckedListBox;

        String _selectAllActionName;
        String _unselectAllActionName;

        String _allUncheckedImageName;

        Melmedex.UI.Toolkit.Image _allUncheckedActionImage;
        Melmedex.UI.Toolkit.Image _allCheckedActionImage;
        Melmedex.UI.Toolkit.Image _someCheckedActionImage;

        /// <summary>
        /// This starts at 0 to match the unchecked image the button is created with.
        /// </summary>
        int _numChecked;

        Boolean ReadOnly { get; set; }

        /// <summary>
        /// This holds the selected account's destinations in memory. Its contents are replaced in
        /// place and the whole list is sent to the cache on each change.
        /// </summary>
        readonly List<string> _associatedDestinations = new List<string>();

        Guid _selectedAccountId = Guid.Empty;
        string _selectedUserName;

        #endregion Fields

        #region Properties

        public Melmedex.UI.Toolkit.TableLayoutPanel Panel { get; private set; }

        #endregion Properties
    }
}
