using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.Panels;

using Toolkit = Melmedex.UI.Toolkit;
using Drawing = Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Core.Panels
{
    /// <summary>
    /// MELMEDEX RSM wizard panel.
    /// </summary>
    public class WizardPanel
    {
        #region Constructors

        /// <summary>
        /// Initialize this instance of a MELMEDEX RSM wizard panel using the
        /// specified as the wizard header panel.
        /// </summary>
        /// <param name="navigationHeaderTooltipPairs">
        ///   The text corresponding to the wizard's pages.
        /// </param>
        /// <param name="includeCancel">
        ///   True to include cancel button.
        ///   False otherwise.
        /// </param>
        public WizardPanel( IEnumerable<Tuple<string, string>> navigationHeaderTooltipPairs = null,
                            bool includeCancel = false )
        {
            WizardPages = new List<WizardPage>();
            ActiveWizardPage = null;
            InitializeComponents( navigationHeaderTooltipPairs, includeCancel );
        }

        #endregion

        #region Public fields, properties, indexers etc...

        /// <summary>
        /// Panel containing the whole layout of the wizard.
        /// </summary>
        public TableLayoutPanel MainPanel { get; private set; }
        public bool SaveButtonEnabled
        {
            set
            {
                if( _applyButton != null )
                    _applyButton.SetEnabled( value );
                else if( _showSaveButton )
                    _saveButtonPanel.SetEnabled( value );
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Reset the index of the first page showing on the wizard panel.
        /// </summary>
        /// <param name="pageIndex">
        ///   The index of the page being shown on the Wizard panel (0 if none selected).
        /// </param>
        public static void ResetStartPage( int pageIndex = 0 )
        {
            // This index is static, so it is shared by all wizard panels and remembered across
            // them. SetActivePage also overwrites it.
            _activePageIndex = pageIndex;
        }

        #endregion

        #region Protected fields, properties, indexers etc...

        /// <summary>
        /// Panel containing the page body of the current wizard page.
        /// </summary>
        private TableLayoutPanel PageArea { get; set; }

        /// <summary>
        /// True if the save button is shown.
        /// </summary>
        private readonly bool _showSaveButton;

        /// <summary>
        /// The apply button (only when navigation headers are used).
        /// </summary>
        private AttentionButton _applyButton;

        private Toolkit.Button _backButton;

        private Toolkit.Button _nextButton;

        private Toolkit.Button _exitButton;

        private Toolkit.Button _helpButton;

        private Toolkit.Button _cancelButton;

        private SaveButtonPanel _saveButtonPanel;

        /// <summary>
        /// Panel holding the wizard buttons.
        /// </summary>
        private TableLayoutPanel _buttonPanel;

        /// <summary>
        /// The list of headers that appear on the wizard panel.
        /// </summary>
        private readonly List<NavigationPanel> _navigationHeaders =
                     new List<NavigationPanel>();

        /// <summary>
        /// True if the wizard buttons are always visible, false if buttons
        /// have a visible or hidden property.
        /// </summary>
        private bool _buttonsAlwaysVisible = true;

        /// <summary>
        /// True (the default) if help button is visible when the associated page is displayed.
        /// </summary>
        private bool _isHelpButtonVisible = true;

        /// <summary>
        /// The minimal preferred width of the UI.
        /// </summary>
        private int _preferredPageWidth = 480;

        /// <summary>
        /// The minimal preferred height of the UI.
        /// </summary>
        private int _preferredPageHeight = 240;

        /// <summary>
        /// List of wizard pages sequentially visited.
        /// User can traverse this stack to back navigate to wizard pages 
        /// which were previously visited without passing through none
        /// applicable wizard pages.
        /// User can not forward navigate through this stack.
        /// </summary>
        private readonly List<int> _wizardPagesStack = new List<int>();

        /// <summary>
        /// The index associated with the last wizard page (the wizard page on the 
        /// top of the stack).
        /// </summary>
        private int _wizardPagesStackTop = -1;

        /// <summary>
        /// List of wizard pages in the same order they can be selected by the
        /// use via the sidebar.
        /// </summary>
        private readonly List<int> _wizardPagesSidebar = new List<int>();

        /// <summary>
        /// The mappings from wizard page names to their unique indices.  
        /// </summary>
        private readonly Dictionary<string, int> _pageNameIndexMap = new Dictionary<string, int>();

        /// <summary>
        /// The mappings from wizard buttons to their display labels. 
        /// </summary>
        private readonly Dictionary<WizardButtons, string> _buttonLabels =
                     new Dictionary<WizardButtons, string>();


        /// <summary>
        /// Width of the button panel.
        /// </summary>
        private int _buttonPanelWidth = 300;

        /// <summary>
        /// Height of the button panel.
        /// </summary>
        private int _buttonPanelHeight = 36;

        /// <summary>
        /// Width of each of the navigation button.
        /// </summary>
        private int _buttonWidth = 80;

        /// <summary>
        /// Height of each of the navigation button.
        /// </summary>
        private int _buttonHeight = 28;

        /// <summary>
        /// Distance in pixels between the edges of the table layout panel and it containing panels.
        /// </summary>
        private const int Padding = 8;


        /// <summary>
        /// The active wizard page shown on the panel when the wizard starts. 
        /// </summary>
        private static int _activePageIndex;
        #endregion

        #region Private methods

        private void SetPageBody( Control pageBody )
        {
            PageArea.Controls.Add( pageBody );
        }

        /// <summary>
        /// Initialize all components to empty elements.
        /// </summary>
        /// <param name="navigationHeaderTooltipPairs">
        ///   Assumed to be a non-empty list of header and tooltip 
        ///   pairs.  The length of the list is required to be
        ///   greater than zero.  The header indicates the navigation 
        ///   component text displayed on the wizard.  The tooltip is set
        ///   to the associated text displayed as the component's tooltip. 
        /// </param>
        /// <param name="includeCancelButton">
        ///   True to include cancel button.
        ///   False otherwise.
        /// </param>
        private void InitializeComponents(
            IEnumerable<Tuple<string, string>> navigationHeaderTooltipPairs, 
            bool includeCancelButton )
        {
            InitializeNavigationHeaders( navigationHeaderTooltipPairs );
            InitializeButtonLabels();

            MainPanel = new TableLayoutPanel();
            MainPanel.Columns.Add( TableLayoutSizeType.Percent, 100 );

            // With headers the wizard uses the single Apply button layout. Without headers it uses
            // the Back/Next layout. This choice decides which button fields exist, and
            // SetWizardButtons and EnableWizardButtons branch on _applyButton for the same reason.
            int numHeaders = _navigationHeaders.Count;

            // Starting at -1 and pre-incrementing places the header row, page area and button row
            // at consecutive positions 0, 1 and 2, or 0 and 1 without headers.
            int panelIndex = -1;
            if( numHeaders > 0 )
            {

                var headerPanel = new TableLayoutPanel();
                // The last header's height sizes the whole header row. The main panel adds 4
                // pixels to that height.
                var headerSize = _navigationHeaders[ numHeaders - 1 ].PanelSize.Height;

                headerPanel.Rows.Add( TableLayoutSizeType.AutoSize, headerSize );

                for( int index = 0; index < numHeaders; ++index )
                {
                    headerPanel.Columns.Add( TableLayoutSizeType.Percent, 10 );
                    headerPanel.Controls.Add( 
                         _navigationHeaders[ index ].Panel, 0, index );
                }

                MainPanel.Rows.Add( TableLayoutSizeType.AutoSize, headerSize + 4);
                MainPanel.Controls.Add( headerPanel, ++panelIndex, 0 );

                InitializeApplyButtonPanel();
            }
            else
            {
                InitializeButtons( includeCancelButton );
            }

            // The page area fills all remaining height. The button row below it is sized from
            // _buttonPanelHeight, which the button initializers set before this point.
            PageArea = new TableLayoutPanel { BorderStyle = Toolkit.BorderStyle.Fixed3D };
            PageArea.Columns.Add( TableLayoutSizeType.Percent, 100 );
            PageArea.Rows.Add( TableLayoutSizeType.Percent, 100 );
            MainPanel.Rows.Add( TableLayoutSizeType.Percent, 100 );
            MainPanel.Controls.Add( PageArea, ++panelIndex, 0 );

            MainPanel.Rows.Add( TableLayoutSizeType.AutoSize, _buttonPanelHeight );
            MainPanel.Controls.Add( _buttonPanel, ++panelIndex, 0 );
        }


        /// <summary>
        /// Initialize the mapping of buttons to their labels. 
        /// </summary>
        private void InitializeButtonLabels()
        {
            _buttonLabels[ WizardButtons.Back ] = Message.Format( "Back" );
            _buttonLabels[ WizardButtons.Next ] = Message.Format( "Next" );
            _buttonLabels[ WizardButtons.Help ] = Message.Format( "&Help" );
            _buttonLabels[ WizardButtons.Exit ] = Message.Format( "Exit" );
            _buttonLabels[ WizardButtons.Finish ] = Message.Format( "Finish" );
            _buttonLabels[ WizardButtons.Cancel ] = Message.Format( "Cancel" );
            _buttonLabels[ WizardButtons.Apply ] = Message.Format( "Apply" );
        }


        /// <summary>
        /// Initialize the apply a single-button panel.
        /// </summary>
        private void InitializeApplyButtonPanel()
        {
            var buttonPanel = new AttentionButtonPanel( 
                _buttonLabels[ WizardButtons.Apply ], ProcessApplyButtonClick );

            _applyButton = buttonPanel.AttentionButton;
            _buttonPanel = buttonPanel;

            _buttonPanelHeight = buttonPanel.PanelSize.Height;
            // The width allows for three button-panel widths plus four paddings. Example: a
            // 100-pixel panel gives 3*100+4*8 = 332, and the preferred page width grows to at
            // least that.
            _buttonPanelWidth = 3 * buttonPanel.PanelSize.Width + 4 * Padding;
            if( PreferredPageWidth < _buttonPanelWidth )
                PreferredPageWidth = _buttonPanelWidth;
        }


        /// <summary>
        /// Initialize the components related to wizard buttons.
        /// </summary>
        /// <param name="includeCancelButton">
        ///   True to include cancel button.
        ///   False otherwise.
        /// </param>
        private void InitializeButtons( bool includeCancelButton )
        {
            // The longest label is picked so that every button can share one width and fit any
            // label.
            string longestLabel = "";
            foreach( var label in _buttonLabels.Values )
                if( longestLabel.Length < label.Length )
                    longestLabel = label;

            _backButton = new Toolkit.Button( _buttonLabels[ WizardButtons.Back ] );
            _backButton.Click += backButton_Click;

            _nextButton = new Toolkit.Button( _buttonLabels[ WizardButtons.Next ] );
            _nextButton.Click += nextButton_Click;

            _helpButton = new Toolkit.Button( _buttonLabels[ WizardButtons.Help ] );
            _helpButton.Click += helpButton_Click;

            if( includeCancelButton )
            {
                _cancelButton = new Toolkit.Button( _buttonLabels[ WizardButtons.Cancel ] );
                _cancelButton.Click += cancelButton_Click;
            }


            var saveButtonPanelSize = InitializeSaveButtonPanel();

            var longestLabelSize = Drawing.Graphics.MeasureStringWithNonspecificGraphics( longestLabel, _backButton.Font );
            // 16 pixels are added to the measured text width, with the default of 80 as the floor.
            // Example: text 50.7 wide becomes 66, so the width stays 80.
            int longestLabelWidth = ( int ) longestLabelSize.Width + 16;
            if( _buttonWidth < longestLabelWidth )
                _buttonWidth = longestLabelWidth;

            // The height gets 8 pixels over the text height and is also raised to the save panel's
            // height, so all buttons share one row height.
            int longestLabelHeight = ( int ) longestLabelSize.Height + 8;
            if( _buttonHeight < longestLabelHeight )
                _buttonHeight = longestLabelHeight;

            if( _buttonHeight < saveButtonPanelSize.Height )
                _buttonHeight = saveButtonPanelSize.Height;

            int column = 0;
            _buttonPanel = new TableLayoutPanel();
            // The two 50% columns around the button columns keep Back and Next centred. A final
            // column of Padding width sits at the right edge.
            _buttonPanel.Columns.Add( TableLayoutSizeType.Percent, 50 );
            _buttonPanel.Columns.Add( TableLayoutSizeType.AutoSize, _buttonWidth );
            ++column;

            _buttonPanel.Columns.Add( TableLayoutSizeType.AutoSize, _buttonWidth );
            ++column;

            if( _cancelButton != null )
            {
                _buttonPanel.Columns.Add( TableLayoutSizeType.AutoSize, _buttonWidth );
                ++column;
            }

            _buttonPanel.Columns.Add( TableLayoutSizeType.Percent, 50 );

            if( _showSaveButton )
                _buttonPanel.Columns.Add( TableLayoutSizeType.AutoSize, saveButtonPanelSize.Width );
            

            _buttonPanel.Columns.Add( TableLayoutSizeType.AutoSize, Padding );
            _buttonPanel.Rows.Add( TableLayoutSizeType.Percent, 50 );
            _buttonPanel.Rows.Add( TableLayoutSizeType.Absolute, _buttonHeight );

            // Now add the buttons to the panel.
            int buttonColumn = 0;
            _buttonPanel.Controls.Add( _backButton, 1, ++buttonColumn );
            _buttonPanel.Controls.Add( _nextButton, 1, ++buttonColumn );
            if( _cancelButton != null )
                _buttonPanel.Controls.Add( _cancelButton, 1, ++buttonColumn );
            _buttonPanel.Rows.Add( TableLayoutSizeType.Percent, 50 );

            if( _showSaveButton )
                _buttonPanel.Controls.Add( _saveButtonPanel.Panel, 0, buttonColumn + 2, 3, 1 );


            // Example: with column = 2, 80-pixel buttons and no save panel, this gives
            // (2+2)*80+0+8+32 = 360. It raises the preferred page width if needed.
            _buttonPanelWidth = ( column + 2 ) * _buttonWidth
                                + saveButtonPanelSize.Width + Padding + 4 * Padding;
            _buttonPanelHeight = _buttonHeight + Padding;
            if( PreferredPageWidth < _buttonPanelWidth )
                PreferredPageWidth = _buttonPanelWidth;
        }


        /// <summary>
        /// Initialize the save button panel.
        /// </summary>
        private Drawing.Size InitializeSaveButtonPanel()
        {
            // When the save button is not shown, an empty size is returned so the width and height
            // calculations add nothing for it.
            if( !_showSaveButton )
                return new Drawing.Size();

            _saveButtonPanel = new SaveButtonPanel( SaveConfiguration,
                                                    Message.Format( "Save Configuration..." ) );

            return _saveButtonPanel.PanelSize;
        }


        /// <summary>
        ///   Process the saved configuration button.
        /// </summary>
        private void SaveConfiguration()
        {
            // A derived wizard that handles the save itself returns true, and the page's finish
            // handler is then skipped.
            var processed = ProcessSave();
            if( processed )
                return;

            var args = new WizardPageEventArgs();
            ActiveWizardPage.OnWizardFinish( args );
        }

        /// <summary>
        /// True if buttons are always visible on the wizard, hidden and visible otherwise.
        /// </summary>
        public bool AreButtonsAlwaysVisible
        {
            get { return _buttonsAlwaysVisible; }
            set { _buttonsAlwaysVisible = value; }
        }


        /// <summary>
        /// True if help button is visible when the associated page is displayed.
        /// </summary>
        public bool IsHelpButtonVisible
        {
            get { return _isHelpButtonVisible; }
            set
            {
                _isHelpButtonVisible = value;
                if( _helpButton != null )
                    _helpButton.Visible = _isHelpButtonVisible;
            }
        }


        /// <summary>
        /// The minimal preferred width of the UI.
        /// </summary>
        public int PreferredPageWidth
        {
            get { return _preferredPageWidth; }
            set { _preferredPageWidth = value; }
        }

        /// <summary>
        /// The minimal preferred height of the UI.
        /// </summary>
        public int PreferredPageHeight
        {
            get { return _preferredPageHeight; }
            set { _preferredPageHeight = value; }
        }


        /// <summary>
        /// Get the index of the first page displayed on the wizard.
        /// </summary>
        /// <returns>
        /// The index of the first wizard page to display.
        /// </returns>
        public int GetStartPage()
        {
            // A stored index of zero or below always starts at the first page.
            if( _activePageIndex <= 0 )
                return 0;

            // Check if this page is indeed accessible (all previous pages must be complete)
            for( int index = 0; index < _activePageIndex; ++index )
            {
                // The start page is pulled back to the first earlier step whose header is not
                // complete. Example: with stored index 3 and header 1 incomplete, the wizard
                // starts at 1. Indices with no header are not checked.
                var panel = GetNavigationPanel( index );
                if( panel != null && !panel.IsComplete )
                    return index;
            }

            return _activePageIndex;
        }

        /// <summary>
        /// Set the active page to the page at the given page index.
        /// If the page index is out of range, the active page is not changed
        /// and the wizard buttons are cleared.
        /// </summary>
        /// <param name="pageIndex">
        /// Page index of the new active wizard page.
        /// </param>
        public void SetActivePage( int pageIndex )
        {
            if( pageIndex < 0 || pageIndex >= WizardPages.Count )
            {
                SetWizardButtons( WizardButtons.None );
                return;
            }

            var newPage = WizardPages[ pageIndex ];
            SetActivePage( newPage );
        }

        /// <summary>
        /// Set the active page to the page with the given name.
        /// If the page is not found, the active page is not changed
        /// and the wizard buttons are cleared.
        /// </summary>
        /// <param name="pageName">
        /// Name of the new active wizard page.
        /// </param>
        public void SetActivePage( string pageName )
        {
            var newPage = FindPage( pageName );
            if( newPage == null )
            {
                SetWizardButtons( WizardButtons.None );
                return;
            }
            SetActivePage( newPage );
        }

        /// <summary>
        /// Set the selected page from the sidebar to activate.
        /// </summary>
        public void SetSelectedPage( int selectedIndex )
        {
            var pageIndex = -1;
            if( selectedIndex >= 0 && selectedIndex < _wizardPagesSidebar.Count )
                pageIndex = _wizardPagesSidebar[ selectedIndex ];
            SetActivePage( pageIndex );
        }

        /// <summary>
        /// Add a unique name to the given wizard page.
        /// Should durring design phase not add a page with the
        /// same name.  If by mistake done (with the name argument)
        /// the Index of the wizard page used to create a unique name.
        /// </summary>
        /// <param name="wizardPage">
        /// The wizard page.  Can not be null.
        /// </param>
        /// <param name="uniquePageName">
        /// Not empty string defining a unique name.
        /// </param>
        public string AddWizardPage( WizardPage wizardPage, string uniquePageName )
        {
            // The page's index is its position in WizardPages, taken before it is added.
            var pageIndex = WizardPages.Count;

            // Set the unique name if necessary
            if( FindPage( uniquePageName ) != null )
                uniquePageName += string.Format( " (PageIndex={0})", pageIndex );

            // Add the wizard page to the springboard and return the unique name
            WizardPages.Add( wizardPage );
            // Name lookups go through this map, so FindPage(string) returns the page only while
            // the map and WizardPages stay in step. CleanWizardPages clears both together.
            _pageNameIndexMap[ uniquePageName ] = pageIndex;
            wizardPage.SetName( uniquePageName );

            return uniquePageName;
        }


        /// <summary>
        /// Get a read-only list of headers that appear on the wizard panel.
        /// </summary>
        /// <returns>
        /// A read-only list of headers that appear on the wizard panel.
        /// </returns>
        public ReadOnlyCollection<NavigationPanel> GetNavigationHeaders()
        {
            return _navigationHeaders.AsReadOnly();
        }


        /// <summary>
        /// Get the navigation panel associated with the given page name.
        /// </summary>
        /// <param name="pageName">
        /// The name of a wizard page.
        /// </param>
        /// <returns>
        /// The navigation panel associated with the given page name.  
        /// Null if the given index is out of the valid range.
        /// </returns>
        public NavigationPanel GetNavigationPanel( string pageName )
        {
            return GetNavigationPanel( GetPageIndex( pageName ) );
        }


        /// <summary>
        /// Get the navigation panel associated with the given page index.
        /// </summary>
        /// <param name="pageIndex">
        /// The index of the page we are to return its corresponding navigation panel.
        /// </param>
        /// <returns>
        /// The navigation panel associated with the given page index.  
        /// Null if the given index is out of the valid range.
        /// </returns>
        public NavigationPanel GetNavigationPanel( int pageIndex )
        {
            if( pageIndex < 0 || pageIndex >= _navigationHeaders.Count )
                return null;

            return _navigationHeaders[ pageIndex ];
        }

        /// <summary>
        /// Remove all associated wizard pages.  Necessary during 
        /// design phase that can require rebuilding order of wizard pages
        /// displayed on the wizard springboard. 
        /// </summary>
        public void CleanWizardPages()
        {
            // The history, the name map and the page list are cleared together so that no stale
            // index remains. Headers go back to enabled, and Apply is disabled until a page is
            // shown again.
            _wizardPagesStackTop = -1;
            _wizardPagesStack.Clear();
            _pageNameIndexMap.Clear();
            WizardPages.Clear();
            ActiveWizardPage = null;
            foreach( var navigationPanel in _navigationHeaders )
            {
                // Every header is set back to its complete, enabled state, matching how the
                // headers are first created.
                navigationPanel.SetCompleteStatus( true, false );
                navigationPanel.SetEnabledStatus( true );
            }

            if( _applyButton != null )
                _applyButton.SetEnabled( false );
        }


        /// <summary>
        /// Return the index of the given page.
        /// </summary>
        /// <param name="pageName">
        /// Name of the unique wizard page.
        /// </param>
        /// <returns>
        /// The index of the given page.
        /// </returns>
        public int GetPageIndex( string pageName )
        {
            int result;
            return _pageNameIndexMap.TryGetValue( pageName, out result ) ? result : -1;
        }


        /// <summary>
        /// Find the wizard page for the given page name.
        /// </summary>
        /// <param name="pageName">
        /// Name of the unique wizard page.
        /// </param>
        /// <returns>
        /// The wizard page assocated with the given name.
        /// </returns>
        public WizardPage FindPage( string pageName )
        {
            var pageIndex = GetPageIndex( pageName );
            // An unknown name maps to -1, which gives null.
            return pageIndex >= 0 ? WizardPages[ pageIndex ] : null;
        }

        /// <summary>
        /// Find the wizard page for the given page index.
        /// </summary>
        /// <param name="pageIndex">
        /// The index of a unique wizard page.
        /// </param>
        /// <returns>
        /// The wizard page at the given index.
        /// Null if given index is out of page range.
        /// </returns>
        public WizardPage FindPage( int pageIndex )
        {
            return pageIndex >= 0 && pageIndex < WizardPages.Count 
                 ? WizardPages[ pageIndex ] : null;
        }

        #region Wizard-specific UI methods (to be overriden)

        /// <summary>
        /// Called when Save button is clicked.
        /// </summary>
        /// <returns>
        /// True if wizard overrides the default save action to be taken on clicking save button.
        /// </returns>
        public virtual bool ProcessSave()
        {
            return false;
        }

        /// <summary>
        /// Show help corresponding to the string argument.
        /// </summary>
        /// <param name="helpId">
        /// The string identifier of the help to show.
        /// </param>
        public virtual void ShowHelp( string helpId )
        {
        }

        /// <summary>
        /// Quit help.
        /// </summary>
        public virtual void QuitHelp()
        {
        }

        #endregion

        /// <summary>
        /// The preferred size of the wizard panel.
        /// </summary>
        /// <returns>
        /// The preferred size of the wizard panel.
        /// </returns>
        protected virtual Drawing.Size PreferredWizardSize()
        {   
            var preferredWidth = _preferredPageWidth;
            // A fixed 60 pixels is added to the page height to allow for the navigation header.
            var navigationPanelHeight = 60;
            var preferredHeight = _preferredPageHeight + navigationPanelHeight;

            return new Drawing.Size( preferredWidth, preferredHeight );
        }


        /// <summary>
        /// The active wizard page being shown the Wizard panel.
        /// </summary>
        protected WizardPage ActiveWizardPage { get; private set; }

        /// <summary>
        /// The list of wizard pages displayed on the wizard panel.
        /// </summary>
        protected List<WizardPage> WizardPages { get; private set; }


        #region Cue to change the set of wizard pages displayed.

        /// <summary>
        /// Set the active page to be the first page.
        /// </summary>
        protected virtual void SetFirstPage()
        {
            SetActivePage( 0 );
        }

        /// <summary>
        /// Return the index of the next active wizard page.
        /// </summary>
        /// <param name="wizardPage">
        /// Wizard page being called for next.
        /// Null means that the wizard is at the end of the wizard page sequence. 
        /// Or this is the first wizard page being used.
        /// </param>
        /// <returns>
        /// The index of the next wizard page shown.  Defaults to the next
        /// wizard page after the given wizard page.
        /// </returns>
        /// <remarks>
        /// The most common use is to overload this method in the derived wizard class. 
        /// </remarks>
        protected virtual int GetNextPageIndex( WizardPage wizardPage )
        {
            // By default the next page is the one after the given page, or the first page when
            // none is given.
            return wizardPage != null ? wizardPage.Index + 1 : 0;
        }


        #endregion

        /// <summary>
        /// Return the index of the currently active index.
        /// </summary>
        /// <returns>
        /// Return the index of the currently active index.
        /// </returns>
        protected int GetActiveIndex()
        {
            // Check the active wizard page and its stored index
            if( ActiveWizardPage != null )
            {
                // The page's own Index is trusted when it is in range. Otherwise the page is
                // searched for by reference, because the list may have been rebuilt after the page
                // was created.
                var pageIndex = ActiveWizardPage.Index;

                // Check the stored index
                if( pageIndex >= 0 && pageIndex < WizardPages.Count )
                    return pageIndex;

                // Now account for the possibility that the page is in different
                // position which can happen at design phase where new wizard
                // pages can be added after the wizard panel was intialized first time around.
                for( int index = 0; index < WizardPages.Count; ++index )
                {
                    if( ActiveWizardPage == WizardPages[ index ] )
                        return index;
                }
            }

            // Value of -1 indicates that active index is not available
            return -1;
        }


        /// <summary>
        /// The given wizard page will be the active wizard page after this operation.
        /// </summary>
        /// <param name="newPage">
        /// The wizard page shown on the UI. Can not be null.
        /// </param>
        protected void SetActivePage( WizardPage newPage )
        {
            // Re-activating the page that is already shown returns at once, so no OnSetActive or
            // OnSetInactive is raised and the history stack is left as it is.
            if( newPage == ActiveWizardPage )
                return;

            var oldActivePage = ActiveWizardPage;
            var pageIndex = newPage.Index;

            var args = new WizardPageEventArgs { PageName = newPage.Name, PageIndex = pageIndex, Cancel = false };

            if( oldActivePage != null )
                args.ActiveIndex = oldActivePage.Index;

            // The new page is told first and can veto the switch by setting Cancel. On a veto the
            // active page, the history stack, the static start index and the page body all stay
            // unchanged.
            newPage.OnSetActive( args );

            if( args.Cancel )
                return;

            // The history is updated before ActiveWizardPage changes. A page index below zero
            // leaves the stack untouched.
            SetWizardPagesStackTop( pageIndex );
            ActiveWizardPage = newPage;
            // This also updates the static start index shared by every wizard panel, so a later
            // GetStartPage on any instance starts from here.
            _activePageIndex = pageIndex;
            SetPageBody( ActiveWizardPage.PageBody );

            // In header mode Apply is enabled only while the newly shown page reports itself
            // incomplete.
            if( _applyButton != null )
                _applyButton.SetEnabled( !ActiveWizardPage.IsComplete() );

            // On the first activation there is no previous page to notify.
            if( oldActivePage == null )
                return;

            // The same args object is reused for the old page, with its name and index swapped in
            // and ActiveIndex pointing at the new page. Any Cancel set here has no effect because
            // the switch is already done.
            args.PageName = oldActivePage.Name;
            args.PageIndex = oldActivePage.Index;
            args.ActiveIndex = ActiveWizardPage.Index;
            oldActivePage.OnSetInactive( args );
        }


        /// <summary>
        /// Set the stack top of the wizard panel.
        /// </summary>
        /// <param name="pageIndex">
        /// The new wizard page index being activated.
        /// </param>
        private void SetWizardPagesStackTop( int pageIndex )
        {
            // Do nothing about an invalid index
            if( pageIndex < 0 )
                return;

            // The history keeps indices in visit order, and only entries up to
            // _wizardPagesStackTop count. The scan walks down from the top. If the page is already
            // in the history, the top just moves back to it. Otherwise the history is cut back to
            // the last entry with a lower index, and the page is written just above that entry.
            // Example: history [0,2,5] with top 2, then activate 3. Entry 5 is neither equal to 3
            // nor lower; entry 2 is lower, so top becomes 1 and then 2, giving [0,2,3]. Activating
            // 2 instead would only move the top to 1.
            for( int stackIndex = _wizardPagesStackTop; stackIndex >= 0; --stackIndex )
            {
                if( _wizardPagesStack[ stackIndex ] == pageIndex )
                {
                    _wizardPagesStackTop = stackIndex;
                    return;
                }

                // Have we already pass the wizard page index in the stack? 
                if( _wizardPagesStack[ stackIndex ] < pageIndex )
                {
                    _wizardPagesStackTop = stackIndex;
                    break;
                }

                _wizardPagesStackTop = stackIndex - 1;
            }

            // When the scan finds no lower entry, top ends at -1 and the page goes into slot 0.
            // Slots above the top are overwritten rather than removed, so the list can hold stale
            // entries beyond the top.
            _wizardPagesStackTop++;
            if( _wizardPagesStackTop >= _wizardPagesStack.Count )
                _wizardPagesStack.Add( pageIndex );
            else _wizardPagesStack[ _wizardPagesStackTop ] = pageIndex;
        }


        /// <summary>
        /// Backup to one of the previous visited wizard pages.
        /// </summary>
        /// <param name="pageIndex">
        /// The wizard page accessible from the previous visited wizard pages.
        /// </param>
        /// <returns>
        /// True if wizard pages stack has a previous wizard page index.
        /// False otherwise.
        /// </returns>
        private bool BackToVisited( int pageIndex )
        {
            // This moves the top back to the most recent occurrence of the page at or below the
            // current top. Entries above it are kept but no longer count.
            for( int stackIndex = _wizardPagesStackTop; stackIndex >= 0; --stackIndex )
            {
                if( _wizardPagesStack[ stackIndex ] != pageIndex )
                    continue;

                _wizardPagesStackTop = stackIndex;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Set the visibile/enabled states of the wizard buttons.
        /// </summary>
        /// <param name="buttons">
        /// Specification of wizard button combination.
        /// </param>
        internal void SetWizardButtons( WizardButtons buttons )
        {
            // In header mode only the Apply flag matters, and it controls visibility rather than
            // the enabled state.
            if( _applyButton != null )
            {
                _applyButton.Visible = ( buttons & WizardButtons.Apply ) != 0;
            }
            else
            {
                // When buttons are always visible, the flags set Enabled. The help button is
                // hidden only by IsHelpButtonVisible and is never made visible here. Otherwise the
                // flags set Visible directly.
                if (_buttonsAlwaysVisible)
                {
                    _backButton.Enabled = ( buttons & WizardButtons.Back ) != 0;
                    _nextButton.Enabled = ( buttons & WizardButtons.Next ) != 0;
                    _helpButton.Enabled = ( buttons & WizardButtons.Help ) != 0;
                    _helpButton.Visible = _helpButton.Visible && IsHelpButtonVisible;
                }
                else
                {
                    _backButton.Visible = ( buttons & WizardButtons.Back ) != 0;
                    _nextButton.Visible = ( buttons & WizardButtons.Next ) != 0;
                    _helpButton.Visible = ( buttons & WizardButtons.Help ) != 0 && IsHelpButtonVisible;
                }
                // Finish can only turn saving on here. Clearing the flag does not disable it
                // again.
                if( ( buttons & WizardButtons.Finish ) != 0 )
                    SaveButtonEnabled = true;
                if( _cancelButton != null )
                    _cancelButton.Enabled = ( buttons & WizardButtons.Cancel ) != 0;
            }
        }


        /// <summary>
        /// Enable the given combination of wizard buttons.
        /// </summary>
        /// <param name="buttons">
        /// Specification of wizard button combination.
        /// </param>
        /// <param name="enable">
        /// True enables the given buttons.
        /// False disables the given buttons.
        /// </param>
        internal void EnableWizardButtons( WizardButtons buttons, bool enable )
        {
            // In header mode every flag except Apply is ignored.
            if( _applyButton != null )
            {
                if( ( buttons & WizardButtons.Apply ) != 0 )
                    _applyButton.SetEnabled( enable );
                return;
            }

            if( ( buttons & WizardButtons.Back ) != 0 )
                _backButton.Enabled = enable;

            if( ( buttons & WizardButtons.Next ) != 0 )
                _nextButton.Enabled = enable;
            if( ( buttons & WizardButtons.Finish ) != 0 )
                SaveButtonEnabled = enable;
            if( _cancelButton != null && ( buttons & WizardButtons.Cancel ) != 0 )
                _cancelButton.Enabled = enable;
        }

        private void ProcessApplyButtonClick()
        {
            if( ActiveWizardPage == null )
                return;

            var navigationPanel = GetNavigationPanel( ActiveWizardPage.Index );

            string invalidReason;
            // If the page's fields are invalid, its header is marked invalid and Apply stays
            // enabled. The reason is passed back to the page only when one is given.
            if( !ActiveWizardPage.AreFieldsValid( out invalidReason, true ) )
            {
                if( navigationPanel != null )
                    navigationPanel.SetInvalidStatus();

                if( invalidReason != null )
                    ActiveWizardPage.InvokeAfterFieldsValidation( invalidReason );

                return;
            }

            // Apply is disabled only after a save that reports success, so a failed save can be
            // retried.
            var saved = ProcessSave();
            if( !saved )
                return;

            _applyButton.SetEnabled( false );
        }

        /// <summary>
        /// Back button click event handler.
        /// </summary>
        /// <param name="sender">
        /// Object reference that raised the event.
        /// </param>
        /// <param name="e">
        /// Event data.
        /// </param>
        private void backButton_Click( object sender, Melmedex.UI.Toolkit.EventArgs e )
        {
            // Back normally goes to the entry just under the top of the history, so pages skipped
            // on the way forward are skipped again. With one or no entries it falls back to the
            // active index minus one, which is -1 when no page is active.
            var pageIndex = -1;
            if( _wizardPagesStackTop > 0 )
                pageIndex = _wizardPagesStack[ _wizardPagesStackTop - 1 ];
            else pageIndex = GetActiveIndex() - 1;

            var args = new WizardPageEventArgs { PageIndex = pageIndex };
            // The page may veto Back or redirect it by changing PageIndex. A negative result means
            // there is nowhere to go, and nothing happens.
            ActiveWizardPage.OnWizardBack( args );

            if( args.Cancel || args.PageIndex < 0 )
                return;

            SetActivePage( args.PageIndex );
        }


        /// <summary>
        /// Next button click event handler.
        /// </summary>
        /// <param name="sender">
        /// Object reference that raised the event.
        /// </param>
        /// <param name="e">
        /// Event data.
        /// </param>
        private void nextButton_Click( object sender, Melmedex.UI.Toolkit.EventArgs e )
        {
            // A derived wizard picks the next page through GetNextPageIndex. The page can then
            // override that in OnWizardNext or veto it.
            var pageIndex = GetNextPageIndex( ActiveWizardPage );

            var args = new WizardPageEventArgs { PageIndex = pageIndex };
            ActiveWizardPage.OnWizardNext( args );

            if( args.Cancel )
                return;

            // A non-negative index wins over PageName. A name is used only when the index is
            // negative. If neither is usable, the wizard stays on the current page.
            if( args.PageIndex >= 0 )
            {
                SetActivePage( args.PageIndex );
                return;
            }

            // An unknown name clears the wizard buttons and does not change pages.
            if( !string.IsNullOrEmpty( args.PageName ) )
                SetActivePage( args.PageName );
        }


        /// <summary>
        /// Help button click event handler.
        /// </summary>
        /// <param name="sender">
        /// Object reference that raised the event.
        /// </param>
        /// <param name="e">
        /// Event data.
        /// </param>
        private void helpButton_Click( object sender, Melmedex.UI.Toolkit.EventArgs e )
        {
            if( ActiveWizardPage == null )
                return;

            var args = new WizardPageEventArgs { PageName = ActiveWizardPage.Name,
                                                 PageIndex = ActiveWizardPage.Index };
            ActiveWizardPage.OnWizardHelp( args );

            if( args.Cancel )
                return;

            // Help is shown only when the page supplies an id and does not cancel.
            if( args.HelpId != null )
                ShowHelp( args.HelpId );
        }


        /// <summary>
        /// Exit button click handler.
        /// </summary>
        /// <param name="sender">
        /// Object reference that raised the event.
        /// </param>
        /// <param name="e">
        /// Event data.
        /// </param>
        private void exitButton_Click( object sender, Melmedex.UI.Toolkit.EventArgs e )
        {
            var args = new WizardPageEventArgs();

            // One button serves as both Exit and Finish. Which handler runs depends on whether its
            // current text equals the Exit label.
            if( _exitButton.Text == _buttonLabels[ WizardButtons.Exit ] )
                ActiveWizardPage.OnWizardExit( args );
            else
                ActiveWizardPage.OnWizardFinish( args );
        }


        /// <summary>
        /// Cancel button click handler.
        /// </summary>
        /// <param name="sender">
        /// Object reference that raised the event.
        /// </param>
        /// <param name="e">
        /// Event data.
        /// </param>
        private void cancelButton_Click( object sender, Melmedex.UI.Toolkit.EventArgs e )
        {
            var args = new WizardPageEventArgs();
            ActiveWizardPage.OnWizardCancel( args );
        }


        #region For initializing the navigation panel.

        /// <summary>
        /// Initialize the navigation header with the configuration given the
        /// user and with the given action on the button press.
        /// </summary>
        /// <param name="navigationHeaderTooltipPairs">
        ///   List of pairs of text strings corresponding to the wizard's pages.
        /// </param>
        private void InitializeNavigationHeaders(
                     IEnumerable<Tuple<string, string>> navigationHeaderTooltipPairs )
        {
            // Return early because user is not using navigation
            if( navigationHeaderTooltipPairs == null )
                return;

            // First create the first navigation panel ...
            var wizardStepId = -1;
            // Only the first header starts as Active. The headers after it are created enabled and
            // complete but not active.
            var status = NavigationPanelStatus.Enabled |
                         NavigationPanelStatus.Complete |
                         NavigationPanelStatus.Active;

            foreach( var headerAndTooltipPair in navigationHeaderTooltipPairs )
            {
                // Step ids are the zero-based header positions. Clicking a header activates the
                // page with that same index, so headers and pages are expected to line up one to
                // one.
                _navigationHeaders.Add( CreateNavigationPanel( headerAndTooltipPair, ++wizardStepId, status ) );
                status = NavigationPanelStatus.Enabled | NavigationPanelStatus.Complete;
            }
        }


        /// <summary>
        /// Create the navigation header from the given header and tooltip pair.
        /// </summary>
        /// <param name="headerAndTooltipPair">
        ///   String and tooltip pair for the navigation panel to be created.
        /// </param>
        /// <param name="wizardStepId">
        ///   The id of the navigation panel wizard step id.
        /// </param>
        /// <param name="navStatus">
        ///   The navigation panel status to be used in creation.
        /// </param>
        /// <returns>
        ///   The navigation panel with the given attributes.
        /// </returns>
        private NavigationPanel CreateNavigationPanel(Tuple<string, string> headerAndTooltipPair, 
                               int wizardStepId, NavigationPanelStatus navStatus)
        {
            return new NavigationPanel(
                        headerAndTooltipPair.Item1,         // navigation panel text
                        wizardStepId,                       // wizard step id
                        NavigationPanelIdSelected,          // action when nav button clicked
                        headerAndTooltipPair.Item2,         // navigation panel tooltip text
                        navStatus );                        // navigation panel wizard status
        }


        /// <summary>
        /// Action to take when the navigation panel header with the given wizard step is
        /// clicked.
        /// </summary>
        /// <param name="wizardStepId">
        ///    The Id corresponding to the wizard page being requested.
        /// </param>
        private void NavigationPanelIdSelected( int wizardStepId )
        {
            SetActivePage( wizardStepId );
        }


        #endregion

        #endregion
    }
}
