/*
 * Hosts settings categories as tabs above an Apply button and saves the selected category on
 * request. Each category is a SettingsCategoryPanel subclass; AddTab appends it to _categories and
 * its control to the tab list in the same order, so a tab's index finds its category. A category
 * reports edits through SetDirty, which turns the Apply button on or off, and switching tabs sets
 * the button from the new category's Dirty flag. Applying calls the selected category's Save, and
 * PromptSaveIfNeeded offers that save before the user leaves.
 */
using System.Collections.Generic;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Core.Panels
{
    internal class SettingsPanel
    {
        /// <summary>
        /// Kept in tab order; SelectedTabChanged indexes it with the selected tab's index.
        /// </summary>
        private readonly List<SettingsCategoryPanel> _categories = new List<SettingsCategoryPanel>();
        private SettingsCategoryPanel _selectedCategory;
        private TableLayoutPanel _mainPanel;
        private TabControl2 _tabControl;
        private AttentionButton _applyButton;
        private TableLayoutPanel _buttonPanel;

        public SettingsPanel(MainWindow parentForm)
        {
            ParentForm = parentForm;
            InitializeComponent();
        }

        public MainWindow ParentForm { get; private set; }

        public Control Control { get { return _mainPanel; } }

        #region Apply and Save

        // Called before moving to another part of the UI
        public void PromptSaveIfNeeded(bool showError = true)
        {
            // There is nothing to ask when no tab is selected yet or the selected category has no
            // unapplied changes. Answering No leaves the category dirty, and a failed save shows
            // its message only when showError is true.
            if (_selectedCategory == null || !_selectedCategory.Dirty)
                return;

            var categoryHeader = _selectedCategory.Header;
            var result = MessageBox.Show(ParentForm,
                Message.Format("Recent changes to '{0}' have not been applied.\n\nDo you want to save these changes?", categoryHeader),
                Message.Format("Warning!"), MessageBoxType.Question, MessageBoxButtons.YesNo);

            if (result != DialogResult.Yes)
                return;

            var error = DoApplySettings();
            if (showError && error != null)
                ShowLocalizedErrorMessage(error);
        }

        #endregion

        public void ShowHelp(string helpId)
        {
            if (ParentForm != null)
                ParentForm.ShowHelp(helpId);
        }

        protected void ShowLocalizedErrorMessage(string localizedMessage)
        {
            ShowLocalizedErrorMessage(localizedMessage, Message.Format("Error!"));
        }

        protected void ShowLocalizedErrorMessage(string localizedMessage, string localizedCaption)
        {
            MessageBox.Show(ParentForm, localizedMessage, localizedCaption, MessageBoxType.Error, MessageBoxButtons.OK);
        }

        /// <summary>
        /// The button panel is built first because its height fixes the second row; the tab control
        /// fills row 0 and the button panel row 1. The tab-change handler is attached before
        /// InitializeCategoryPanels selects the first tab.
        /// </summary>
        private void InitializeComponent()
        {
            var height = InitializeButtonsPanel(false);

            _tabControl = new TabControl2();
            _tabControl.SelectedTabChanged += SelectedTabChanged;

            _mainPanel = new TableLayoutPanel();
            _mainPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 100);
            _mainPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 100);
            _mainPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, height);
            _mainPanel.Controls.Add(_tabControl, 0, 0);
            _mainPanel.Controls.Add(_buttonPanel, 1, 0);

            InitializeCategoryPanels();
        }

        private int InitializeApplyButtonPanel()
        {
            // The panel's own button calls ApplySettings; its AttentionButton is kept so
            // SetApplyEnabled can toggle it.
            var panel = new Melmedex.Rsm.UI.Common.Panels.AttentionButtonPanel(Message.Format("Apply"), ApplySettings);
            _applyButton = panel.AttentionButton;
            _buttonPanel = panel;

            return panel.PanelSize.Height;
        }

        /// <summary>
        /// Returns the height that the main panel's button row needs. Without the help flag it uses
        /// the AttentionButtonPanel; with it, the Apply button is centered in a 3x3 grid and the
        /// result is text height plus 16, so a height of 20 gives a 28-pixel middle row and 36 in
        /// all.
        /// </summary>
        private int InitializeButtonsPanel(bool includeHelpButton = false)
        {
            if (!includeHelpButton)
                return InitializeApplyButtonPanel();

            var buttonSize = InitializeApplyButton();
            const int middleCol = 1;

            _buttonPanel = new TableLayoutPanel();
            _buttonPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 50);
            _buttonPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, buttonSize.Width);
            _buttonPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 50);
            _buttonPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 50);    // empty row that adjusts
            _buttonPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, buttonSize.Height + 8);    // height of button + pad
            _buttonPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Percent, 50);    // empty row that adjusts
            _buttonPanel.Controls.Add(_applyButton, middleCol, 1);

            return buttonSize.Height + 16;
        }

        private Size InitializeApplyButton()
        {
            _applyButton = new AttentionButton(Message.Format("Apply"));
            _applyButton.Click += applyButton_Click;
            return UiHelper.TextSize(_applyButton.Text, _applyButton.Font);
        }

        /// <summary>
        /// Only one category is added; selecting index 0 makes it the current category.
        /// </summary>
        private void InitializeCategoryPanels()
        {
            var jobMgmtSettings = new Settings.JobManagementSettings(this);
            AddTab(jobMgmtSettings);
            _tabControl.SelectedIndex = 0;
        }

        private void AddTab(SettingsCategoryPanel category)
        {
            var tab = new Tab2(category.Header) { Control = category.Control };
            _categories.Add(category);
            _tabControl.Tabs.Add(tab);
        }

        private void HelpButtonClick(object sender, EventArgs args)
        {
            ShowHelp(_selectedCategory.HelpId);
        }

        #region Category changed

        private void SelectedTabChanged(object sender, SelectedTabChangedEventArgs args)
        {
            // Relies on _categories and the tab list sharing the same order.
            _selectedCategory = _categories[_tabControl.SelectedTab.Index];
            SetApplyEnabled(_selectedCategory.Dirty);
        }

        #endregion

        #region Apply button

        // Save settings when Apply button clicked
        private void applyButton_Click(object sender, EventArgs e)
        {
            ApplySettings();
        }

        private void ApplySettings()
        {
            var error = DoApplySettings();
            if (error != null)
                ShowLocalizedErrorMessage(error);
        }

        // Save settings for current category
        private string DoApplySettings()
        {
            // Needs a selected category. On success the category already clears Dirty, which
            // disables Apply through SetDirty, and the call below does the same; a non-null result
            // is the error text to show.
            var error = _selectedCategory.ApplySettings();
            if (error == null)
            {
                SetApplyEnabled(false);
                return null;
            }

            return error;
        }

        private void SetApplyEnabled(bool enable)
        {
            _applyButton.SetEnabled(enable);
        }

        #endregion

        #region Item Changed in some category

        /// <summary>
        /// Base class for one settings tab. Subclasses set Header and Control in their constructor,
        /// because AddTab reads both. They implement Save to return null on success or an error
        /// message, and SetDirty lets them turn the owner's Apply button on or off.
        /// </summary>
        internal abstract class SettingsCategoryPanel
        {
            protected SettingsCategoryPanel(SettingsPanel owner)
            {
                Owner = owner;
                Control = null;
                Dirty = false;
                HelpId = "WB2:wb_rsm_settings"; // entire settings help
            }

            public Control Control { get; protected set; }

            public string Header { get; protected set; }

            public bool Dirty { get; protected set; }

            public string HelpId { get; protected set; }

            protected SettingsPanel Owner { get; private set; }

            /// <summary>
            /// Clears Dirty only when Save succeeds; a failed save leaves Dirty and the Apply
            /// button as they were.
            /// </summary>
            public string ApplySettings()
            {
                var error = Save();
                if (error == null)
                    SetDirty(false);

                return error;
            }

            protected abstract string Save();

            protected void SetDirty(bool dirty)
            {
                Dirty = dirty;
                Owner.SetApplyEnabled(dirty);
            }
        }
        #endregion

    }
}
