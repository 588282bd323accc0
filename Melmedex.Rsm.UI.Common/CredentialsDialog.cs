/*
 * A modal dialog that collects a user name and password, caches them in the credential store for
 * one or more destinations, and can then validate them asynchronously while showing progress. The
 * three constructors pick a mode by setting _destinationText, _headerText, _accountId and
 * _userName: a named cluster configuration or queue, a configuration chosen from a combo box, or
 * an account id for adding an account or changing a password. InitializeComponent builds the
 * widgets and layout from those fields. Pressing OK runs ValidateFields and then
 * TryCacheCredentials. When validation is on, a CredentialsValidator reports back through
 * credentialValidation_ProgressChanged, which moves to the UI thread, and ProcessProgressChanged
 * then either closes the dialog with OK or shows the error and details. Progress, error and
 * details display share state fields such as _progressBarAdded, _detailsShown and _detailsRow,
 * which the layout methods set and the handlers read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Security.Principal;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Manages credential information such as user name, password, and domain.
    /// </summary>
    public class CredentialsDialog : RsmDialog
    {
        /// <summary>
        /// Names a cluster configuration directly: Destination and the shown text are both the
        /// given name, and the header asks for that configuration's credentials. ProgressEnabled is
        /// cleared before InitializeComponent; callers can turn it on afterwards through the public
        /// setter.
        /// </summary>
        internal CredentialsDialog(string destination)
        {
            ProgressEnabled = false;
            Destination = _destinationText = destination;
            _headerText = Message.Format("Enter credentials for Cluster Configuration \"{0}\":", _destinationText);
            InitializeComponent();
        }

        /// <summary>
        /// A definition that names a queue sets Destination to the cluster configuration that
        /// AsyncConfigurationGetter maps that queue to, while the header shows the queue name. If
        /// that lookup returns null, _destinationText and _headerText stay null and
        /// InitializeComponent lays the dialog out as in add-account mode. Without a queue, the
        /// definition's cluster configuration is used for both. A null definition sets
        /// _destinationText to "", which selects the combo box mode where the user picks a
        /// configuration.
        /// </summary>
        internal CredentialsDialog(JobDestinationDefinition destination = null)
        {
            ProgressEnabled = false;
            Destination = null;

            if (destination != null)
            {
                if (destination.ConfiguredQueue != null)
                {
                    var asyncConfigurationGetter = AsyncConfigurationGetter.Instance;
                    Destination = asyncConfigurationGetter.GetClusterConfigurationName(destination.ConfiguredQueue);
                    if (Destination != null)
                    {
                        _destinationText = destination.ConfiguredQueue;
                        _headerText = Message.Format("Enter credentials for RSM Queue \"{0}\":", _destinationText);
                    }
                }
                else
                {
                    Destination = _destinationText = destination.ClusterConfiguration;
                    _headerText = Message.Format("Enter credentials for Cluster Configuration \"{0}\":",
                        _destinationText);
                }
            }
            else
            {
                _destinationText = "";
            }

            InitializeComponent();
        }

        /// <summary>
        /// Account mode: _destinationText stays null, so no destination widgets are created and a
        /// Verify Password row is added. A given user name is shown disabled and only a new
        /// password is asked for; without one, the user enters a whole new account.
        /// </summary>
        internal CredentialsDialog(Guid accountId, string userName = null)
        {
            ProgressEnabled = false;
            Destination = null;

            _accountId = accountId;
            if (userName != null)
            {
                _userName = userName;
                _headerText = Message.Format("Enter new password for user \"{0}\":", _userName);
            }
            else
            {
                _headerText = Message.Format("Enter new account information:");
            }

            InitializeComponent();
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string UserName
        {
            // Reads the text box through IdentityHelper.NormalizeIdentity, so the value used for
            // caching and in GetApplicableDestinations can differ from the raw text that
            // ValidateFields checks.
            get { return IdentityHelper.NormalizeIdentity(_userNameTextBox.Text); }
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password
        {
            // Returns "" until ValidateFields has set _isValid, so the password text is handed out
            // only after the fields passed their checks.
            get { return _isValid ? _passwordTextBox.Text : ""; }
        }

        /// <summary>
        /// Gets the destination to which the entered credentials will be associated with.
        /// </summary>
        public string Destination { get; private set; }

        /// <summary>
        /// Enables/Disables progress during cache validation.
        /// </summary>
        public bool ProgressEnabled { get; set; }

        private string CurrentIdentity
        {
            // Fetched from IdentityHelper on first use and kept in _currentIdentity for later
            // reads.
            get { return _currentIdentity ?? (_currentIdentity = IdentityHelper.CurrentIdentity); }
        }

        #region Progress

        /// <summary>
        /// Shows the progress bar at 10 percent. The bar is re-added to the buttons panel only
        /// after UpdateDetails has put the details button into its cell and cleared
        /// _progressBarAdded. Does nothing while ProgressEnabled is false, as do StopProgress and
        /// UpdateProgress.
        /// </summary>
        private void StartProgress()
        {
            if (!ProgressEnabled)
                return;
            if (!_progressBarAdded)
            {
                _progressBarAdded = true;
                _buttonsPanel.Controls.Add(_progressBar, _progressBarRow, 0, 1, 2);
            }
            _progressBar.Value = 10;
            _progressBar.Visible = true;
            if (ValidateEnabled)
            {
                // First progress step when credentials validation enabled
                UpdateProgressLabel(LocalProgressAssociateCredentials + " ...");
            }
            else
            {
                if (!UsingQt)
                    Refresh();
            }
        }

        /// <summary>
        /// This method causes to delay by certain milliseconds so that UI message box will look smooth!
        /// As per UI team, time delay is important for a good user experience!!!
        /// </summary>
        private void StopProgress()
        {
            // Sets 100 percent and blocks the calling thread for ProgressRefreshMs before hiding
            // the bar, so the full bar stays on screen for that long. The label is cleared only
            // when validation is enabled, matching the label StartProgress set.
            if (!ProgressEnabled)
                return;
            _progressBar.Value = 100;
            if (!UsingQt)
                Refresh();
            System.Threading.Thread.Sleep(ProgressRefreshMs);
            if (ValidateEnabled)
                UpdateProgressLabel("");
            _progressBar.Visible = false;
        }

        /// <summary>
        /// Sets the bar and, if a message is given, the label, then blocks the calling thread for
        /// ProgressRefreshMs (200 ms under Qt, 400 ms otherwise). With progress enabled, the
        /// non-validating success path of TryCacheCredentials calls this four times and then
        /// StopProgress, holding the UI thread for five such pauses, about 2 seconds at 400 ms.
        /// </summary>
        private void UpdateProgress(int progressValue, string progressMessage = null)
        {
            if (!ProgressEnabled)
                return;
            _progressBar.Value = progressValue;
            if (progressMessage != null)
            {
                UpdateProgressLabel(progressMessage);
            }
            else
            {
                if (!UsingQt)
                    Refresh();
            }
            System.Threading.Thread.Sleep(ProgressRefreshMs);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Handles the Shown event.
        /// </summary>
        protected override void OnShown(EventArgs args)
        {
            base.OnShown(args);
            // Focus goes to the user name only when it is freely editable, meaning no account id
            // and no fixed user name; otherwise the user name is known and focus starts on the
            // password.
            if ((_accountId == Guid.Empty) && (_userName == null))
            {
                _userNameTextBox.Focus();
            }
            else
            {
                _passwordTextBox.Focus();
            }
        }

        /// <summary>
        /// Returns null, so InitializeUserInformation sets no tooltip on the user name widgets.
        /// </summary>
        private string GetUserNameTooltip()
        {
            return null;
        }

        private string GetKeepDestinationsCheckBoxTooltip()
        {
            return
                Message.Format(
                    "If checked, the entered credentials will also apply to other destinations that might have been already associated with the provided User Name.");
        }

        /// <summary>
        /// Uses only the exception's message; the caller clears the details text separately.
        /// </summary>
        private static string ComposeSetPasswordErrorMessage(Exception ex)
        {
            return Message.Format("Error caching password: {0}", ex.Message);
        }

        /// <summary>
        /// Caches the entered credentials and reports whether the dialog can close now. It returns
        /// true only when caching succeeds and validation is off. It returns false on a caching
        /// error, with _errorText set and _validator null, and also after starting asynchronous
        /// validation, with _validator set; okButton_Click tells the two apart by _validator.
        /// Inputs stay disabled from SetEnabled(false) until caching fails, finishes without
        /// validation, or ProcessProgressChanged handles the validation result.
        /// </summary>
        private bool TryCacheCredentials()
        {
            SetEnabled(false);
            StartProgress();
            // The wrapper is disposed at the end of this block, after the credentials have been
            // handed to the configuration service.
            using (var password = new SecureStringWrapper(false))
            {
                try
                {
                    // Create a SecureString and fill it with Password characters
                    foreach (var ch in Password)
                    {
                        // The Password getter is non-empty here because okButton_Click calls this
                        // method only after ValidateFields succeeded.
                        password.AppendChar(ch);
                    }

                    // Make password ready to use
                    password.MakeReadOnly();

                    UpdateProgress(20);
                    // Collected before caching, so the service receives in one call every
                    // destination the credentials should be associated with.
                    var applicableDestinations = GetApplicableDestinations();
                    UpdateProgress(ValidateEnabled ? 30 : 60); // Skip progress step 30 if credentials validation

                    var newService =
                        Melmedex.Rsm.Client.Core.ConfigurationServices.CreateAuto(RequirementsAdvanced.CreateNative()) as
                            IConfigurationServicesAdvanced;
                    // Associates the user name and secure password with all collected
                    // destinations; an exception thrown anywhere in the try block lands in the
                    // catch below.
                    newService.CacheCredentialsWithClusterConfigurations(applicableDestinations, UserName, password);
                }
                catch (Exception ex)
                {
                    // The error is displayed later by okButton_Click through UpdateDetails, since
                    // _validator is still null; a caching error has no details text.
                    UpdateProgress(90);
                    _errorText = ComposeSetPasswordErrorMessage(ex);
                    _detailsText = null;
                    SetEnabled(true);
                    return false;
                }
            }

            // Without validation the credentials are already cached, so the method finishes the
            // progress run and reports success.
            if (!ValidateEnabled)
            {
                // Nothing else to do
                _errorText = null;
                _detailsText = null;
                UpdateProgress(90);
                UpdateProgress(99);
                StopProgress();
                SetEnabled(true);
                return true;
            }

            // Validation starts at 40 percent with three dots; ProcessProgressChanged advances
            // these fields on each progress tick.
            _validationProgressMessage = LocalProgressValidateCredentials + " ...";
            _validationProgressMessageDots = 3;
            _validationProgressValue = 40;
            UpdateProgress(_validationProgressValue, _validationProgressMessage);

            // Now, performs the  validation
            _validator = new CredentialsValidator();
            // The validator reports progress and its final result through
            // credentialValidation_ProgressChanged, possibly from another thread. Returning false
            // keeps the dialog open until that result arrives.
            _validator.ValidateAsyncWithProgress(credentialValidation_ProgressChanged, Destination);
            return false;
        }

        /// <summary>
        /// Builds the list of destinations that receive the credentials. When the keep-destinations
        /// box exists and is checked, it includes the destinations of the matching cached password
        /// entry: the entry for _accountId when one is set, otherwise the first machine-level entry
        /// whose platform user name equals UserName. Lookup errors are written to the console and
        /// treated as no entry. Destination is then appended unless it is empty or already present,
        /// so with an entry holding A and B, Destination B gives [A, B] and Destination C gives [A,
        /// B, C].
        /// </summary>
        private IEnumerable<string> GetApplicableDestinations()
        {
            var destinations = new List<string>();
            var userName = UserName; // Store user name from Text boxes, which might be not the current user!
            if ((_keepDestinationsCheckBox != null) && _keepDestinationsCheckBox.IsChecked)
            {
                // "Keep destinations": let's ask native layer for associated destinations with this user name
                PasswordEntry passwordEntry = null;
                try
                {
                    var cache = CredentialCacheFactory.GetCredentialCache();
                    if (_accountId != Guid.Empty)
                    {
                        passwordEntry = cache.GetPasswordEntry(_accountId);
                    }
                    else
                    {
                        var allPasswordEntries = cache.GetAllMachineLevelPasswordEntries();
                        // Only the first match is used; later entries with the same user name are
                        // ignored.
                        foreach (var pwdEntry in allPasswordEntries.Where(pswd => pswd.GetUserNameForThisPlatform() == userName))
                        {
                            passwordEntry = pwdEntry;
                            break;
                        }
                    }
                }
                catch (Exception x)
                {
                    Console.WriteLine("Querying account '{0}' failed: {1}", userName, x.Message);
                }
                if (passwordEntry != null)
                {
                    destinations.AddRange(passwordEntry.Destinations);
                }
            }

            // A null or empty Destination adds nothing, so in account mode without kept
            // destinations the list is empty.
            if (!string.IsNullOrEmpty(Destination) && !destinations.Contains(Destination))
            {
                destinations.Add(Destination);
            }

            return destinations;
        }

        /// <summary>
        /// Picks the initial user name text. The user name of the entry cached for Destination
        /// comes first. Failing that, the current identity is offered unless some machine-level
        /// entry already uses it, in which case the box starts empty. For example, with no entry
        /// for the destination and the current identity not cached, the current identity is
        /// prefilled; if that identity already has a cached account, "" is returned.
        /// </summary>
        private string DeterminePrefilledUserName()
        {
            string userName = null;
            // In account mode and add-account mode _destinationText is null and no lookup is made.
            // The combo box mode ("") queries with the first configuration, which the combo box
            // has already preselected as Destination at this point.
            if (_destinationText != null)
            {
                try
                {
                    var passwordEntry = CredentialCacheFactory.GetCredentialCache().GetPasswordEntry(Destination);
                    if (passwordEntry != null)
                    {
                        userName = passwordEntry.GetUserNameForThisPlatform();
                    }
                }
                catch (Exception x)
                {
                    Console.WriteLine("Querying account for destination '{0}' failed: {1}", _destinationText, x.Message);
                }
            }
            return userName ??
                   (!IsAccountCached(CurrentIdentity) ? CurrentIdentity : "");
        }

        /// <summary>
        /// True when any machine-level password entry has this user name for the current platform,
        /// compared exactly as given. A failing cache query is logged to the console and reported
        /// as false, so the caller treats the account as not cached.
        /// </summary>
        private bool IsAccountCached(string userName)
        {
            try
            {
                var allPasswordEntries = CredentialCacheFactory.GetCredentialCache().GetAllMachineLevelPasswordEntries();
                if (allPasswordEntries.Any(pswd => pswd.GetUserNameForThisPlatform() == userName))
                {
                    return true;
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Querying account '{0}' failed: {1}", userName, x.Message);
            }
            return false;
        }

        #endregion

        #region Initialization

        private bool ValidateEnabled
        {
            // Validation runs only when the shared flag is on and the validate check box was
            // created; the box exists only with a non-empty destination text and when RsmAppHelper
            // allows validation.
            get { return _validateEnteredCredentials && (_validateCheckBox != null); }
        }

        /// <summary>
        /// For the title, an account id means changing a password, a null destination text means
        /// adding an account, and anything else means entering credentials. The init calls must run
        /// in this order: the buttons panel and user fields fix sizes, the check boxes may raise
        /// _rowHeight, InitializeLayout uses the final _labelColumnWidth and _rowHeight for every
        /// row, and AdjustDialogSize needs all widget and panel sizes already computed.
        /// </summary>
        private void InitializeComponent()
        {
            Text = (_accountId != Guid.Empty) ? LocalChangingCredentials :
                   (_destinationText == null) ? LocalAddingAccount : LocalEnterCredentials;
            MinimizeBox = false;
            MaximizeBox = false;

            InitializeButtonsPanel();
            InitializeUserInformation();
            InitializeValidateCheckBox();
            InitializeKeepDestinationsCheckBox();
            InitializeLayout();
            AdjustDialogSize();
        }

        #region Buttons panel

        /// <summary>
        /// Builds the panel holding the progress label, the progress bar, and OK and Cancel. Its
        /// row height is the tallest of the button height, the details button height and the
        /// progress label height. The panel size estimate is column1Width * 3 + column3Width * 2
        /// wide and two rows plus 4 high; a 100 px details button and 80 px buttons give 150 + 160
        /// = 310 px, a figure that InitializeLayout and AdjustDialogSize use.
        /// </summary>
        private void InitializeButtonsPanel()
        {
            InitializeDetailsButton();
            InitializeButtons();
            InitializeProgress();

            var buttonsPanelHeight = _buttonSize.Height;
            if (buttonsPanelHeight < _detailsButtonSize.Height)
                buttonsPanelHeight = _detailsButtonSize.Height;
            if (buttonsPanelHeight < _progressLabelHeight)
                buttonsPanelHeight = _progressLabelHeight;

            var column3Width = _buttonSize.Width;
            // Half the details button width; column 0 gets twice this, the full details button
            // width, so the details button can later take that cell.
            var column1Width = _detailsButtonSize.Width/2;
            var progressLabelRowSpan = 4; // Progress label spans all rows
            /*
             * Buttons Panel Layout:
             *   Row 0: progress label + margin
             *   Row 1: margin
             *   Row 2: (details button)
             *   Row 3: Details Button + (OK + Cancel buttons) OR Progress bar
             *   Row 4: margin
             */
            if (DeatilsButtonAbove)
            {
                // Buttons Panel Layout:
                //   Row 0: (progress label)
                //   Row 1: margin
                //   Row 2: Details Button
                //   Row 3: OK + Cancel buttons OR Progress bar
                //   Row 4: margin
                if (column3Width < column1Width)
                    column3Width = column1Width;
                progressLabelRowSpan = 2;
            }

            // Rows are added between control placements: percent row 0, absolute row 1, then
            // absolute row 2 holding the progress bar across columns 0 and 1 with OK and Cancel in
            // columns 2 and 3, and a closing percent row; the two 50 percent rows split any spare
            // height equally above and below.
            _buttonsPanel = new TableLayoutPanel();
            _buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, column1Width * 2);
            _buttonsPanel.Columns.Add(TableLayoutSizeType.Percent, 100); // Progress bar/label
            _buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, column3Width);
            _buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, column3Width);
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Absolute, buttonsPanelHeight);
            if (_progressLabel != null)
                _buttonsPanel.Controls.Add(_progressLabel, 1, 0, 1, progressLabelRowSpan);
            if (DeatilsButtonAbove)
                _buttonsPanel.Controls.Add(_detailsButton, 1, 2, 1, 2);
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Absolute, buttonsPanelHeight);
            // _progressBarRow records the row shared by the progress bar, OK, Cancel and, later,
            // the details button; _progressBarAdded set to true marks that the bar currently owns
            // column 0 of that row.
            _progressBarRow = 2;
            _progressBarAdded = true;
            _buttonsPanel.Controls.Add(_progressBar, _progressBarRow, 0, 1, 2);
            _buttonsPanel.Controls.Add(_okButton, _progressBarRow, 2);
            _buttonsPanel.Controls.Add(_cancelButton, _progressBarRow, 3);
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _buttonsPanelSize = new Size(
                column1Width * 3 + column3Width * 2,
                buttonsPanelHeight * 2 + 4);
        }

        private void InitializeButtons()
        {
            var buttonTexts = new[] { LocalOk, LocalCancel };
            // Both buttons are sized from the longer of the two captions, so they get equal width.
            _okButton = new Button(buttonTexts[0]);
            _okButton.Click += okButton_Click;
            _cancelButton = new Button(buttonTexts[1]);
            _cancelButton.Click += cancelButton_Click;
            var longestText = buttonTexts[IndexToLongest(buttonTexts)];
            _buttonSize = UiHelper.ButtonSize(longestText, _okButton.Font);
        }

        private void InitializeDetailsButton()
        {
            // The button is sized for the longer of its two captions, since ExpandDetailsTextBox
            // and ColapseDetailsTextBox swap between them.
            _detailsButton = new Button(LocalShowDetails);
            if (DeatilsButtonAbove)
                _detailsButton.Visible = false;
            _detailsButton.Click += detailsButton_Click;
            var longestText = (LocalShowDetails.Length > LocalHideDetails.Length) ? LocalShowDetails : LocalHideDetails;
            _detailsButtonSize = UiHelper.ButtonSize(longestText, _detailsButton.Font);
        }

        private void InitializeProgress()
        {
            // The 0 to 100 range matches the percent values passed by StartProgress,
            // UpdateProgress and StopProgress.
            _progressBar = new ProgressBar { Visible = false, Minimum = 0, Maximum = 100 };
            _progressLabel = new Label { Alignment = Alignment.CenterLeft };
            var font = _progressLabel.Font;
            // The progress label font is one point smaller than the default, and its height,
            // measured on a short sample string, feeds into the buttons panel row height.
            _progressLabel.Font = new Font(font.FamilyName, font.PointSize - 1);
            _progressLabelHeight = UiHelper.DetermineTextSize("yX", _progressLabel.Font).Height;
        }

        #endregion

        #region User Information panel

        /// <summary>
        /// Creates the header or destination widgets, then the user name and password fields,
        /// growing _labelColumnWidth and _rowHeight to fit each measured text (width + 16, height +
        /// 8). With a header text the destination appears only in the header. With no header and an
        /// empty destination text, a combo box of the available cluster configurations is built
        /// instead. The Verify Password field is created only when _destinationText is null, that
        /// is in account modes.
        /// </summary>
        private void InitializeUserInformation()
        {
            string[] fieldLabels = null;

            // Build the header/destination panel...
            if (_headerText != null)
            {
                InitializeHeaderPanel();
            }
            else
            {
                if (_destinationText != null)
                {
                    // Create destination widgets
                    _destinationLabel = new Label(LocalDestination) { Alignment = Alignment.CenterLeft };

                    var lableSize = Graphics.MeasureStringWithNonspecificGraphics(LocalDestination, _destinationLabel.Font);
                    int w = (int)lableSize.Width + 16;
                    if (_labelColumnWidth < w)
                        _labelColumnWidth = w;
                    int h = (int)lableSize.Height + 8;
                    if (_rowHeight < h)
                        _rowHeight = h;

                    // A non-empty destination text is shown in a disabled text box, and only two
                    // field labels are used, so no verify-password row follows.
                    if (!string.IsNullOrEmpty(_destinationText))
                    {
                        fieldLabels = new[] { LocalUserName, LocalPassword };

                        _destinationTextBox = new TextBox(_destinationText);
                        _destinationTextBox.Enabled = false;
                    }
                    else
                    {
                        _destinationComboBox = new ComboBox();
                        foreach (var clusterConfigurationName in AsyncConfigurationGetter.Instance.AvailableClusterConfigurationListCopy)
                        {
                            _destinationComboBox.AddItem(clusterConfigurationName);
                        }
                        lableSize = Graphics.MeasureStringWithNonspecificGraphics("yXXXXXXXXXXX", _destinationComboBox.Font);
                        h = (int)lableSize.Height + 8;
                        if (_rowHeight < h)
                            _rowHeight = h;
                        // The combo box is assumed to have at least one configuration. The first
                        // one is selected before the handler is attached, so Destination is set
                        // from it here.
                        _destinationComboBox.SelectedIndex = 0;
                        _destinationComboBox.SelectionChanged += DestinationComboBox_SelectionChanged;
                        Destination = _destinationComboBox.SelectedText;
                    }
                }
            }

            // Three labels are prepared by default; the third is used only when the re-enter
            // widgets are created below.
            if (fieldLabels == null)
                fieldLabels = new[] { LocalUserName, LocalPassword, LocalVerifyPassword };

            _userNameLabel = new Label(fieldLabels[0]) { Alignment = Alignment.CenterLeft };
            SizeF lableSize1;
            {
                // The label column is sized on whichever field label text is longest.
                var longestText = fieldLabels[IndexToLongest(fieldLabels)];
                lableSize1 = Graphics.MeasureStringWithNonspecificGraphics(longestText, _userNameLabel.Font);
                int w = (int)lableSize1.Width + 16;
                if (_labelColumnWidth < w)
                    _labelColumnWidth = w;
                int h = (int)lableSize1.Height + 8;
                if (_rowHeight < h)
                    _rowHeight = h;
            }

            // Let's build the 'user name' widget
            if (_userName != null)
            {
                // A fixed user name, given through the account constructor, is shown but cannot be
                // edited.
                _userNameTextBox = new TextBox(_userName);
                _userNameTextBox.Enabled = false;
            }
            else
            {
                // Prefilling queries the credential cache, so in combo box mode it relies on
                // Destination having been set above from the preselected item.
                var prefilledUserName = DeterminePrefilledUserName();
                _userNameTextBox = new TextBox(prefilledUserName);

                var userNameTooltip = GetUserNameTooltip();
                if (!string.IsNullOrEmpty(userNameTooltip))
                {
                    _userNameLabel.ToolTipText = userNameTooltip;
                    _userNameTextBox.ToolTipText = userNameTooltip;
                }
            }
            // The text box row height is measured on a sample string in the box's own font.
            lableSize1 = Graphics.MeasureStringWithNonspecificGraphics("yXXXXXXXXXXX", _userNameTextBox.Font);
            {
                var h = (int)lableSize1.Height + 8;
                if (_rowHeight < h)
                    _rowHeight = h;
            }

            // Let's build the 'password' widget
            _passwordLabel = new Label(fieldLabels[1]) { Alignment = Alignment.CenterLeft };
            _passwordTextBox = new TextBox("") { PasswordMask = true };
            // Only account modes, where _destinationText is null, ask for the password twice;
            // ValidateFields compares the two entries.
            if (_destinationText == null)
            {
                // Let's build the 're-enter password' widgets
                _reenterPasswordLabel = new Label(fieldLabels[2]) { Alignment = Alignment.CenterLeft };
                _reenterPasswordTextBox = new TextBox { PasswordMask = true };
            }

            // The Enter key handlers below are attached only under Qt; other toolkits route Enter
            // through OnKeyDown.
            if (!UsingQt)
                return;

            // This seems to be a bug in Qt...
            _passwordTextBox.KeyDown += KeyDownDelegate;
            if (_reenterPasswordTextBox != null)
                _reenterPasswordTextBox.KeyDown += KeyDownDelegate;
        }

        /// <summary>
        /// Builds the header shown above the fields: the header text in bold, plus the mode's image
        /// when DetermineHeaderImage returns one. The reserved width is text width + 16 + 40, plus
        /// the image size when there is an image. Without an image the label itself is the header,
        /// with a height of text height + 16. With an image, both controls sit in a middle row of
        /// height max(image size, text height + 2), and the header height is that row plus 16.
        /// </summary>
        private void InitializeHeaderPanel()
        {
            // First, determine label size to create header panel
            var headerLabel = new Label(_headerText) { Alignment = Alignment.CenterLeft };
            var boldFont = new Font(headerLabel.Font, FontStyle.Bold);
            headerLabel.Font = boldFont;
            var size = Graphics.MeasureStringWithNonspecificGraphics(_headerText, boldFont);
            _headerWidthWithPadding = (int)size.Width + 16 + 40; // 40=margin to compose the cell
            const int heightMargin = 2;
            var headerHeight = (int)size.Height + heightMargin;

            // Now let's determine the header image size
            var image = DetermineHeaderImage();
            if (image == null)
            {
                _headerPanelHeight = (int)size.Height + 16;
                _headerPanel = headerLabel;
                return;
            }

            int imageDim;
            var imageLabel = UiHelper.CreateImageLabel(image, out imageDim, 28);
            _headerWidthWithPadding += imageDim;
            // Example: a 24 px image beside text 18 px high keeps a 24 px row, while 30 px text
            // raises the row to 32 px.
            if (imageDim < headerHeight)
                imageDim = headerHeight; // 'imageDim' drives 'headerPanel' height

            // Creates header panel (Image on top of label)
            var headerPanel = new TableLayoutPanel();
            headerPanel.Columns.Add(TableLayoutSizeType.Absolute, imageDim);
            headerPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            headerPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
            headerPanel.Rows.Add(TableLayoutSizeType.Absolute, imageDim);
            headerPanel.Controls.Add(imageLabel, 1, 0);
            headerPanel.Controls.Add(headerLabel, 1, 1);
            headerPanel.Rows.Add(TableLayoutSizeType.Percent, 100);

            _headerPanelHeight = imageDim + 16;
            _headerPanel = headerPanel;
        }

        #endregion

        #region Validate checkbox

        /// <summary>
        /// Builds the validate check box panel. It is skipped when the destination text is null or
        /// empty (account and combo box modes) or when RsmAppHelper says entered credentials should
        /// not be validated; either way ValidateEnabled stays false. The box starts from the static
        /// _validateEnteredCredentials, so its state carries over to later dialogs in the process.
        /// </summary>
        private void InitializeValidateCheckBox()
        {
            // No "Validate" in destinationless mode
            if (string.IsNullOrEmpty(_destinationText))
                return;

            // Should never validate cloud credentials (in reality, Azure calls will show subscription to be invalid)
            if (!RsmAppHelper.ShouldValidateEnteredCredentials())
                return;

            var text = Message.Format("Validate entered credentials");
            _validateCheckBox = new CheckBox(text)
            {
                CheckState = _validateEnteredCredentials ? CheckState.Checked : CheckState.Unchecked
            };
            _validateCheckBox.CheckStateChanged += validateCheckBox_CheckStateChanged;

            // Now, determines checkbox label size to create validate checkbox panel
            var size = Graphics.MeasureStringWithNonspecificGraphics(text, _validateCheckBox.Font);
            // Panel sizes start from the shared label column width and row height and grow to fit
            // the check box text (width + 24, height + 8). A taller row also raises _rowHeight,
            // which every field row uses in InitializeLayout.
            var columnWidth = _labelColumnWidth;
            var rowHeight = _rowHeight;
            var w = (int)size.Width + 24;
            if (columnWidth < w)
                columnWidth = w;
            var h = (int)size.Height + 8;
            if (rowHeight < h)
                rowHeight = h;
            if (_rowHeight < rowHeight)
                _rowHeight = rowHeight;

            // The check box sits in the middle row, between two percent rows that share the
            // leftover height equally.
            _validateCheckBoxPanel = new TableLayoutPanel();
            _validateCheckBoxPanel.Columns.Add(TableLayoutSizeType.Absolute, columnWidth + rowHeight);
            _validateCheckBoxPanel.Columns.Add(TableLayoutSizeType.Percent, 100); // Filler
            _validateCheckBoxPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _validateCheckBoxPanel.Rows.Add(TableLayoutSizeType.Fill, rowHeight);
            _validateCheckBoxPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _validateCheckBoxPanel.Controls.Add(_validateCheckBox, 1, 0);
        }

        #endregion


        #region "Keep Destinations" checkbox

        /// <summary>
        /// Builds the keep-destinations check box, checked by default, only when
        /// _allowKeepDestinationsCheckBox is set and a destination text exists. Otherwise
        /// _keepDestinationsCheckBox stays null and GetApplicableDestinations skips the cached
        /// destinations. It is sized the same way as the validate check box.
        /// </summary>
        private void InitializeKeepDestinationsCheckBox()
        {
            // Only valid when providing credentials for a destinations
            if (!_allowKeepDestinationsCheckBox || _destinationText == null)
                return;

            var text = Message.Format("Keep destinations already associated with this User Name");
            _keepDestinationsCheckBox = new CheckBox(text) { CheckState = CheckState.Checked };

            // Now, determines checkbox label size to create keep destinations checkbox panel
            var size = Graphics.MeasureStringWithNonspecificGraphics(text, _keepDestinationsCheckBox.Font);
            var columnWidth = _labelColumnWidth;
            var rowHeight = _rowHeight;
            var w = (int)size.Width + 24;
            if (columnWidth < w)
                columnWidth = w;
            var h = (int)size.Height + 8;
            if (rowHeight < h)
                rowHeight = h;
            if (_rowHeight < rowHeight) // So we respect the taller of the two (keep vs. validate)
                _rowHeight = rowHeight;

            _keepDestinationsCheckBoxPanel = new TableLayoutPanel();
            _keepDestinationsCheckBoxPanel.Columns.Add(TableLayoutSizeType.Absolute, columnWidth + rowHeight);
            _keepDestinationsCheckBoxPanel.Columns.Add(TableLayoutSizeType.Percent, 100); // Filler
            _keepDestinationsCheckBoxPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _keepDestinationsCheckBoxPanel.Rows.Add(TableLayoutSizeType.Fill, rowHeight);
            _keepDestinationsCheckBoxPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _keepDestinationsCheckBoxPanel.Controls.Add(_keepDestinationsCheckBox, 1, 0);
            _keepDestinationsCheckBox.ToolTipText = GetKeepDestinationsCheckBoxTooltip();
        }

        #endregion

        #region Layout

        /// <summary>
        /// Lays out the main table: margins, an optional header or destination row, the field rows,
        /// optional check box rows with spacers, a 16 px spacer, the error label, a filler, the
        /// buttons panel and a final 8 px margin. element is the index of the next row, so each
        /// Rows.Add must pair with the controls placed at that index. For a header with the
        /// validate box and no verify field, the header is row 1, user name 3, password 4, validate
        /// 6, error 8, buttons 10 and _detailsRow 11. _errorLabelRow and _detailsRow keep these
        /// indexes for UpdateErrorLabel and the details panel.
        /// </summary>
        private void InitializeLayout()
        {
            _tableLayout = new TableLayoutPanel();
            _tableLayout.SuspendLayout();

            int element = 1;

            // Columns: 8 px margin, labels, fill, 8 px margin
            _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, 8);
            _tableLayout.Columns.Add(TableLayoutSizeType.Fill, _labelColumnWidth);
            _tableLayout.Columns.Add(TableLayoutSizeType.Percent, 100);
            _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, 8);
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);
            // A blank label spanning both content columns fills the top margin row.
            _tableLayout.Controls.Add(new Label(), 0, 1, 1, 2);

            if (_headerPanel != null)
            {
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, _headerPanelHeight);
                _tableLayout.Controls.Add(_headerPanel, element, 1, 1, 2);
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 4);
                _tableLayout.Controls.Add(new Label(), element + 1, 1, 1, 2);
                element += 2;
            }
            else
            {
                if (_destinationLabel != null)
                {
                    _tableLayout.Rows.Add(TableLayoutSizeType.Fill, _rowHeight);
                    _tableLayout.Controls.Add(_destinationLabel, element, 1);
                    if (_destinationComboBox != null)
                        _tableLayout.Controls.Add(_destinationComboBox, element, 2);
                    else if (_destinationTextBox != null)
                        _tableLayout.Controls.Add(_destinationTextBox, element, 2);
                    _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 4);
                    _tableLayout.Controls.Add(new Label(), element + 1, 1, 1, 2);
                    element += 2;
                }
            }
            _tableLayout.Rows.Add(TableLayoutSizeType.Fill, _rowHeight);
            _tableLayout.Controls.Add(_userNameLabel, element, 1);
            _tableLayout.Controls.Add(_userNameTextBox, element, 2);
            element++;
            _tableLayout.Rows.Add(TableLayoutSizeType.Fill, _rowHeight);
            _tableLayout.Controls.Add(_passwordLabel, element, 1);
            _tableLayout.Controls.Add(_passwordTextBox, element, 2);
            element++;
            if (_reenterPasswordTextBox != null)
            {
                _tableLayout.Rows.Add(TableLayoutSizeType.Fill, _rowHeight);
                _tableLayout.Controls.Add(_reenterPasswordLabel, element, 1);
                _tableLayout.Controls.Add(_reenterPasswordTextBox, element, 2);
                element++;
            }
            if (_validateCheckBoxPanel != null)
            {
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);
                _tableLayout.Controls.Add(new Label(), element, 1, 1, 2);
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, _rowHeight + 4);
                _tableLayout.Controls.Add(_validateCheckBoxPanel, ++element, 1, 1, 2);
                element++;
            }
            if (_keepDestinationsCheckBox != null)
            {
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);
                _tableLayout.Controls.Add(new Label(), element, 1, 1, 2);
                _tableLayout.Rows.Add(TableLayoutSizeType.Fill, _rowHeight + 4);
                _tableLayout.Controls.Add(_keepDestinationsCheckBoxPanel, ++element, 1, 1, 2);
                element++;
            }
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 16);
            _tableLayout.Controls.Add(new Label(), element, 1, 1, 2);
            element++;

            // The error row reserves four field rows of height. Its text comes from _errorText,
            // which is null on first layout, and UpdateErrorLabel rewrites it later.
            _tableLayout.Rows.Add(TableLayoutSizeType.Fill, 4 * _rowHeight);
            _errorLabel = CreateErrorLabel(_errorText);
            _errorLabelRow = element;
            _tableLayout.Controls.Add(_errorLabel, element, 1, 1, 2);
            element++;

            _tableLayout.Rows.Add(TableLayoutSizeType.Percent, 10);
            _tableLayout.Controls.Add(new Label(), element, 1, 1, 2);
            element++;

            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, _buttonsPanelSize.Height);
            _tableLayout.Controls.Add(_buttonsPanel, element, 1, 1, 2);

            // This last 8 px margin row is the one ExpandDetailsTextBox replaces with the details
            // panel and ColapseDetailsTextBox restores, so it must stay the final row.
            _detailsRow = element + 1;
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);

            SetControl(_tableLayout);
            _tableLayout.ResumeLayout();
        }

        /// <summary>
        /// Replaces the current table with a three-column, margin-only layout. When absoluteSize is
        /// positive, a row of that height plus a margin is added, and _detailsRow 3 receives the
        /// details text box that CreateOrUpdateDetailsTextBox creates or refreshes.
        /// </summary>
        private void _InitializeLayout(int absoluteSize = 0)
        {
            if (_tableLayout != null)
            {
                _tableLayout.Visible = false;
                SetControl(new TableLayoutPanel { Visible = false });
            }

            _tableLayout = new TableLayoutPanel();
            _tableLayout.SuspendLayout();

            // Columns: 8 px margin, fill, 8 px margin
            _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, 8);
            _tableLayout.Columns.Add(TableLayoutSizeType.Percent, 100);
            _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, 8);

            // Rows: 8 px margin, fill, absoluteSize, 8 px margin
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);
            if (absoluteSize > 0)
            {
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, absoluteSize);
                _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);
            }
            _tableLayout.Rows.Add(TableLayoutSizeType.Percent, 100);

            _tableLayout.Controls.Add(_tableLayout, 1, 1);
            _detailsRow = 3;

            if (absoluteSize > 0)
            {
                CreateOrUpdateDetailsTextBox();
                _tableLayout.Controls.Add(_detailsTextBox, _detailsRow, 1);
            }
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);

            SetControl(_tableLayout);
            _tableLayout.ResumeLayout();
        }

        private static Label CreateErrorLabel(string text)
        {
            return new Label(text) { ForeColor = Palette.Red };
        }

        private void UpdateErrorLabel(string text)
        {
            // Null clears the label; outside Qt the label is added again to its recorded row after
            // the text changes.
            _errorLabel.Text = text ?? "";
            if (!UsingQt)
                _tableLayout.Controls.Add(_errorLabel, _errorLabelRow, 1, 1, 2);
        }

        private void UpdateProgressLabel(string text)
        {
            // No progress label if no validate
            if (_progressLabel == null)
                return;
            // Outside Qt the dialog is refreshed right after the text is set.
            _progressLabel.Text = text;
            if (!UsingQt)
                Refresh();
        }

        /// <summary>
        /// Shows the current error and details after caching or validation fails. If the details
        /// panel is open, its text is replaced. Otherwise, with DeatilsButtonAbove false, the
        /// details button takes the progress bar's cell on the button row once details text exists,
        /// and _progressBarAdded is cleared so StartProgress puts the bar back on the next attempt.
        /// The error label is updated in every case.
        /// </summary>
        private void UpdateDetails()
        {
            if (_detailsShown)
                UpdateDetailsTextBox(_detailsText);
            else
            {
                // Details button shown only if there are details
                if (DeatilsButtonAbove)
                {
                    _detailsButton.Visible = !string.IsNullOrEmpty(_detailsText);
                }
                else
                {
                    if (!string.IsNullOrEmpty(_detailsText) && _progressBarAdded)
                    {
                        _progressBarAdded = false;
                        _buttonsPanel.Controls.Add(_detailsButton, _progressBarRow, 0);
                    }
                }
            }
            // Happens even if error text not shown: error is auto-removed when Details tables are shown
            UpdateErrorLabel(_errorText);
        }

        private void UpdateDetailsTextBox(string detailsText)
        {
            // Read-only is lifted only while the text is replaced, so the box stays read-only to
            // the user; null becomes empty.
            _detailsTextBox.IsReadOnly = false;
            _detailsTextBox.Text = detailsText ?? "";
            _detailsTextBox.IsReadOnly = true;
        }

        /// <summary>
        /// Creates the box with the current details, or refreshes an existing one only when
        /// _detailsTextOutdated is set. The flag is then cleared, so later calls leave the text
        /// alone until the flag is set again.
        /// </summary>
        private void CreateOrUpdateDetailsTextBox()
        {
            var detailsText = _detailsText ?? "";
            if (_detailsTextBox == null)
            {
                _detailsTextBox = new RichTextBox
                {
                    Text = detailsText,
                    IsReadOnly = true,
                    WordWrapEnabled = false,
                    SelectionStart = 0  // Makes sure text starts from the beginning
                };
            }
            else
            {
                if (_detailsTextOutdated)
                {
                    UpdateDetailsTextBox(detailsText);
                }
            }
            _detailsTextOutdated = false;
        }

        /// <summary>
        /// Builds a new details text box and panel on each expand, so the text is always the
        /// current _detailsText. The box height is NumberOfLinesToShow rows of _rowHeight; with 20
        /// px rows and 4 lines, h is 80 and _detailsPanelHeight is 80 + 16 + 2 = 98.
        /// ExpandDetailsTextBox and ColapseDetailsTextBox add that height to the dialog and remove
        /// it again.
        /// </summary>
        private void CreateDetailsPanel()
        {
            var detailsText = _detailsText ?? "";
            _detailsTextBox = new RichTextBox
            {
                Text = detailsText,
                IsReadOnly = true,
                WordWrapEnabled = false,
                SelectionStart = 0   // Makes sure text starts from the beginning
            };

            var lines = NumberOfLinesToShow(_detailsText);
            var h = lines * _rowHeight;
            _detailsPanel = new TableLayoutPanel();
            _detailsPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            _detailsPanel.Rows.Add(TableLayoutSizeType.Absolute, 6);
            _detailsPanel.Rows.Add(TableLayoutSizeType.Absolute, h);
            _detailsPanel.Rows.Add(TableLayoutSizeType.Absolute, 8);
            _detailsPanel.Controls.Add(_detailsTextBox, 1, 0);
            _detailsPanelHeight = h + 16 + 2;
        }

        /// <summary>
        /// Sets the initial dialog size from the computed parts. Width is the wider left column
        /// (1.5 details button widths, or the label column) plus a buttons area of at least 300 px
        /// plus 16, and at least the padded header width. Height starts at 16 + rows + 8, with 2
        /// rows under Qt and 5 otherwise. It then adds a row for each optional widget, three rows
        /// when validating and the buttons panel height, with 200 px as the floor. For example, a
        /// 100 px details button, a 100 px label column and 80 px buttons give 150 + 300 + 16 = 466
        /// px of width.
        /// </summary>
        private void AdjustDialogSize()
        {
            var buttonsWidth = _buttonSize.Width * 2 + 16;
            if (buttonsWidth < MinFieldColumnWidth)
                buttonsWidth = MinFieldColumnWidth;

            var leftColumnWidth = 3 * (_detailsButtonSize.Width / 2);
            if (leftColumnWidth < _labelColumnWidth)
                leftColumnWidth = _labelColumnWidth;

            var w = leftColumnWidth + buttonsWidth + 16;
            if (w < MinFieldColumnWidth)
                w = MinFieldColumnWidth;
            if (w < _headerWidthWithPadding)
                w = _headerWidthWithPadding;

            int totalRows = UsingQt ? 2 :5; // Row for progress/Error label in non-Qt
            var rowsHeight = 16 + (totalRows * _rowHeight) + 8;
            if (_destinationLabel != null)
                rowsHeight += _rowHeight;
            if (_headerPanel != null)
                rowsHeight += _headerPanelHeight;
            if (_reenterPasswordTextBox != null)
                rowsHeight += _rowHeight + 4;
            if (_validateCheckBox != null)
                rowsHeight += _rowHeight + 4;
            if (_keepDestinationsCheckBox != null)
                rowsHeight += _rowHeight + 12;
            if (ValidateEnabled)
                rowsHeight += 3*_rowHeight; // row for progress/error/details

            rowsHeight += _buttonsPanelSize.Height;
            if (rowsHeight < 200)
                rowsHeight = 200;

            Size = new Size(w, rowsHeight);
        }
        private Image DetermineHeaderImage()
        {
            // The credential image is used when a destination text exists; otherwise the
            // add-account or change-password image is chosen, depending on whether a fixed user
            // name was given.
            if (_destinationText != null)
                return SingleInstance.GetImage("RSM-Credential" + ImageSuffix);
            return (_userName == null)
                ? SingleInstance.GetImage("RSM-AddAccount" + ImageSuffix)
                : SingleInstance.GetImage("RSM-ChangePassword" + ImageSuffix);
        }

        /// <summary>
        /// Turns the inputs, OK and details buttons off during caching and validation and back on
        /// afterwards. Cancel is not touched here, so it stays usable and can cancel a running
        /// validation.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            _okButton.Enabled = enabled;
            _detailsButton.Enabled = enabled;
            _userNameTextBox.Enabled = enabled;
            _passwordTextBox.Enabled = enabled;
            if (_reenterPasswordTextBox != null)
                _reenterPasswordTextBox.Enabled = enabled;
            if (!UsingQt)
                Refresh();
        }

        /// <summary>
        /// Checks the fields in order and stops at the first failure, showing a message box and
        /// focusing the offending field; _isValid ends true only if every check passes. The user
        /// name must be non-empty and contain at most one backslash. In add-account mode (no
        /// account id, null destination text) it must also not match an existing machine-level
        /// account. The password must be non-empty: if it is empty but the verify box is not, the
        /// mismatch check below rejects it, so an empty password never passes.
        /// </summary>
        private void ValidateFields()
        {
            _isValid = false;

            var userName = _userNameTextBox.Text;
            if (string.IsNullOrEmpty(userName))
            {
                MessageBox.Show(this, LocalNoUsername, LocalAccountError,
                    MessageBoxType.Error, MessageBoxButtons.Ok);
                _userNameTextBox.Focus();
                return;
            }
            if (!IsIdentityValid(userName))
            {
                MessageBox.Show(this, LocalUsernameInvalid, LocalAccountError,
                    MessageBoxType.Error, MessageBoxButtons.Ok);
                _userNameTextBox.Focus();
                return;
            }
            // The duplicate check uses the raw text box value, not the normalized UserName.
            if ((_accountId == Guid.Empty) && (_destinationText == null) && IsAccountCached(userName))
            {
                var errMsg = Message.Format("The account for the User Name '{0}' already exists.  If it requires a new password," +
                    " please close this dialog, select that account, and choose 'Change Password' action.", userName);
                MessageBox.Show(this, errMsg, LocalAccountError, MessageBoxType.Error, MessageBoxButtons.Ok);
                _userNameTextBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(_passwordTextBox.Text))
            {
                if ((_reenterPasswordTextBox == null) || string.IsNullOrEmpty(_reenterPasswordTextBox.Text))
                {
                    MessageBox.Show(this, LocalNoPassword, LocalPasswordError,
                        MessageBoxType.Error, MessageBoxButtons.Ok);
                    _passwordTextBox.Focus();
                    return;
                }
            }
            if ((_reenterPasswordTextBox != null) && (_passwordTextBox.Text != _reenterPasswordTextBox.Text))
            {
                MessageBox.Show(this, LocalUnmatchedPasswords, LocalPasswordError,
                    MessageBoxType.Error, MessageBoxButtons.Ok);
                // Both password boxes are cleared after a mismatch so the user retypes both.
                _passwordTextBox.Text = "";
                _reenterPasswordTextBox.Text = "";
                _passwordTextBox.Focus();
                return;
            }

            _isValid = true; // Diaog can close
        }

        #endregion

        #endregion


        #region Event handlers

        private void DestinationComboBox_SelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            // Combo box changes update Destination. Until the user picks, Destination keeps
            // the initially selected configuration.
            Destination = _destinationComboBox.SelectedText;
        }

        private void validateCheckBox_CheckStateChanged(object sender, EventArgs e)
        {
            // Writes the static flag, so the choice applies both to this dialog's next OK and to
            // dialogs created later.
            _validateEnteredCredentials = _validateCheckBox.IsChecked;
        }

        /// <summary>
        /// Closes the dialog with OK only when TryCacheCredentials returns true. A false return
        /// with _validator null means caching failed, so the error is shown now. With _validator
        /// set, validation is running and ProcessProgressChanged decides later.
        /// </summary>
        private void okButton_Click(object sender, EventArgs args)
        {
            ValidateFields();
            if (!_isValid)
                return;

            // Clears earlier error text and any open details panel before the new attempt.
            ResetErrorInfo();

            // Let's cache entered credentials and optionally validate :
            // a) Cache credentials + b) Validate + c) Error and Details or Caching Error and Details
            // Validate set to false OR in destination-less mode:
            // a) Cache credentials + c) Caching Error and Details
            if (!TryCacheCredentials())
            {
                if (_validator == null)
                    UpdateDetails();
                return;
            }
            DialogResult = DialogResult.Ok;
        }

        /// <summary>
        /// Receives validator reports, possibly off the UI thread. Only a report at 100 percent
        /// carries a result: its fields are copied into a new CredentialsValidationResult, or, if
        /// the user state is not one, a failure result with a generic message is built. Any other
        /// percentage passes null, which ProcessProgressChanged treats as a progress tick. The call
        /// is moved to the UI thread with BeginInvoke when needed.
        /// </summary>
        private void credentialValidation_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CredentialsValidationResult result = null;
            if (e.ProgressPercentage == 100)
            {
                var validatorResult = e.UserState as CredentialsValidationResult;
                if (validatorResult != null)
                {
                    var dialogResult = new CredentialsValidationResult();
                    dialogResult.Valid = validatorResult.Valid;
                    dialogResult.ErrorText = validatorResult.ErrorText;
                    dialogResult.DetailsText = validatorResult.DetailsText;
                    result = dialogResult;
                }
                else
                {
                    result =
                        new CredentialsValidationResult
                        {
                            Valid = false,
                            ErrorText = Message.Format("Credential validation could not be performed"),
                            DetailsText = null
                        };
                }
            }

            if (InvokeRequired)
            {
                BeginInvoke(new ProgressChangedDelegate(ProcessProgressChanged), new object[] {result});
                return;
            }

            ProcessProgressChanged(result);
        }

        /// <summary>
        /// For a tick (null), the bar climbs by 5 from 40 to 70. After that, each tick adds a dot
        /// to the label up to 12 dots and then falls back to 3, so a long validation keeps moving
        /// without passing 70. For a result, _validator is cleared so Cancel closes the dialog
        /// again, the error and details are stored, the bar runs to 100 and the inputs are
        /// re-enabled.
        /// </summary>
        private void ProcessProgressChanged(CredentialsValidationResult result)
        {
            if (result == null)
            {
                // Processing progress in UI
                if (_validationProgressValue < 70)
                {
                    _validationProgressValue += 5;
                }
                else
                {
                    if (_validationProgressMessageDots < 12)
                    {
                        _validationProgressMessageDots++;
                        _validationProgressMessage += ".";
                    }
                    else
                    {
                        _validationProgressMessageDots = 3;
                        _validationProgressMessage = LocalProgressValidateCredentials + " ...";
                    }
                }
                UpdateProgress(_validationProgressValue, _validationProgressMessage);
            }
            else
            {
                // Processing result in UI
                _validator = null;
                _errorText = result.ErrorText;
                _detailsText = result.DetailsText;

                // 75% is Unassociate step (beginning of caching)
                if (result.Valid && (_errorText == null))
                {
                    UpdateProgress(80);
                }
                else
                {
                    // Let's increment progress to get smootly to 100%
                    UpdateProgress(75, LocalProgressUnassociateCredentials + " ...");
                }
                // Both outcomes then continue from 80 to 99 before StopProgress sets 100.
                UpdateProgress(80);
                UpdateProgress(99);
                StopProgress();
                SetEnabled(true); // Validation finished, let's give control back to user
                // Only the error text decides: a result with null error text closes the dialog
                // with OK, and any other result goes to UpdateDetails.
                if (_errorText != null)
                {
                    UpdateDetails();
                }
                else
                {
                    DialogResult = DialogResult.Ok;
                }
            }
        }

        private void ResetErrorInfo()
        {
            // Collapses any open details panel and blanks the error label before a new OK attempt.
            if (DeatilsButtonAbove)
                _detailsButton.Visible = false; // Will show next time if Details found

            // This colapse procedure is only valid in 'DeatilsButtonAbove' mode 
            if (_detailsShown)
                ColapseDetailsTextBox();
            UpdateErrorLabel(""); // Clears error message
        }

        private void cancelButton_Click(object sender, EventArgs args)
        {
            // While a validation runs, Cancel only asks the validator to stop, and the dialog
            // stays open until the result reaches ProcessProgressChanged; otherwise Cancel closes
            // the dialog.
            if (_validator != null)
            {
                _validator.Cancel();
                // Do nothing else; this will cause the validator to complete asynchronously.
            }
            else
            {
                DialogResult = DialogResult.Cancel;   // closes dialog
            }
        }

        private void detailsButton_Click(object sender, EventArgs args)
        {
            if (_detailsShown)
                ColapseDetailsTextBox();
            else
                ExpandDetailsTextBox();
        }

        /// <summary>
        /// Replaces the final 8 px margin row at _detailsRow with a row holding a freshly built
        /// details panel, and grows the dialog by the panel height minus that margin; a 98 px panel
        /// makes the dialog 90 px taller. The guard makes a second call a no-op.
        /// </summary>
        private void ExpandDetailsTextBox()
        {
            if (_detailsShown)
                return;

            var h = Height;

            _tableLayout.SuspendLayout();
            _detailsShown = true;
            _detailsButton.Text = LocalHideDetails;
            CreateDetailsPanel();
            _tableLayout.Rows.RemoveAt(_detailsRow);   // Removes 8 px margin (auto-added in InitializeLayout())
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, _detailsPanelHeight);
            _tableLayout.Controls.Add(_detailsPanel, _detailsRow, 1, 1, 2);

            Height = h + _detailsPanelHeight - 8;
            _tableLayout.ResumeLayout();
            if (!UsingQt)
                Refresh();
        }

        /// <summary>
        /// Reverses ExpandDetailsTextBox: it removes the panel, puts the 8 px margin back at
        /// _detailsRow and shrinks the dialog by the same _detailsPanelHeight minus 8, returning it
        /// to its height before the expand.
        /// </summary>
        private void ColapseDetailsTextBox(bool checkIfDetailsButtonNeeded = true)
        {
            if (!_detailsShown)
                return;

            var height = Height;
            _tableLayout.SuspendLayout();

            _detailsShown = false;
            _detailsButton.Text = LocalShowDetails;

            if (_detailsPanel != null)
            {
                _tableLayout.Controls.Remove(_detailsPanel);
                _detailsPanel = null;
            }
            _tableLayout.Rows.RemoveAt(_detailsRow);
            _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, 8);  // Re-adds 8 px margin (auto-added in InitializeLayout())

            Height = height - _detailsPanelHeight + 8;
            _tableLayout.ResumeLayout();
            if (!UsingQt)
                Refresh();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Outside Qt, Enter anywhere in the dialog triggers OK through KeyDownDelegate before
            // the base handling; under Qt the handler is attached to the password boxes instead.
            if (!UsingQt && (e.KeyCode == Keys.Enter))
                KeyDownDelegate(null, e);
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Runs the same path as clicking OK, field checks included, for the Enter key only; other
        /// keys are ignored.
        /// </summary>
        void KeyDownDelegate(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                okButton_Click(sender, new EventArgs());
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Returns the index of the first longest string; ties keep the earlier index. The array
        /// must hold at least one element, since element 0 is read unconditionally. For ["OK",
        /// "Cancel"] it returns 1.
        /// </summary>
        private static int IndexToLongest(string[] stringList)
        {
            var count = stringList.Length;
            var longestString = stringList[0].Length;
            var index = 0;
            for (var n = 1; n < count; n++)
            {
                if (longestString < stringList[n].Length)
                {
                    longestString = stringList[n].Length;
                    index = n;
                }
            }
            return index;
        }

        /// <summary>
        /// Clamps the number of newline-separated lines to the range 3 to 7, counting null as 3; a
        /// text with three newlines gives 4, and a ten-line text gives 7.
        /// </summary>
        private static int NumberOfLinesToShow(string text)
        {
            if (text == null)
                return 3;

            var lines = text.Split('\n').Length;
            if (lines < 3)
                return 3;
            if (lines > 7)
                return 7;  // To avoid 'clipping'
            return lines;
        }

        #endregion

        /// <summary>
        /// Determines whether the provided identity is in domain-qualified or non-domain-qualified form.
        /// </summary>
        private static bool IsIdentityValid(string identityName)
        {
            if (string.IsNullOrEmpty(identityName))
                return false;
            const char separator = '\\';  // Windows identity separator
            var idParts = identityName.Split(separator);
            return (idParts.Length == 2) || // Domain-qualified identity
                   (idParts.Length == 1); // Non-domain-qualified identity
        }

        #region IDisposable members

        /// <summary>
        /// Disposes of the resources (other than memory) used by the <see cref="CredentialsDialog">CredentialsDialog</see>. 
        /// </summary>
        public override void Dispose()
        {
            // Be sure to get rid of passwords right away
            if (_passwordTextBox != null)
            {
                _passwordTextBox.Text = ""; // Remove it from text box
                _passwordTextBox.Dispose();
            }
            if (_reenterPasswordTextBox != null)
            {
                _reenterPasswordTextBox.Text = ""; // Remove it from text box
                _reenterPasswordTextBox.Dispose();
            }
            if (_userNameTextBox != null)
            {
                _userNameTextBox.Text = ""; // No need to keep it here
                _userNameTextBox.Dispose();
            }
            base.Dispose();
        }

        #endregion

        #region Members
        /// <summary>
        /// Signature used to send a validation result, or null for a progress tick, to the UI
        /// thread.
        /// </summary>
        private delegate void ProgressChangedDelegate(CredentialsValidationResult result);

        /// <summary>
        /// The localized strings are formatted once, when the type is initialized.
        /// </summary>
        private static readonly string LocalDestination = Message.Format("Destination");
        private static readonly string LocalEnterCredentials = Message.Format("Enter Credentials");
        private static readonly string LocalAddingAccount = Message.Format("Adding Account");
        private static readonly string LocalChangingCredentials = Message.Format("Changing Password");
        private static readonly string LocalUserName = Message.Format("User Name");
        private static readonly string LocalPassword = Message.Format("Password");
        private static readonly string LocalVerifyPassword = Message.Format("Verify Password");
        private static readonly string LocalOk = Message.Format("OK");
        private static readonly string LocalCancel = Message.Format("Cancel");
        private static readonly string LocalAccountError = Message.Format("Account Error");
        private static readonly string LocalPasswordError = Message.Format("Password Error");
        private static readonly string LocalNoUsername = Message.Format("User name must be provided.");
        private static readonly string LocalUsernameInvalid = Message.Format("User name is invalid.");
        private static readonly string LocalNoPassword = Message.Format("User password must be provided.");
        private static readonly string LocalUnmatchedPasswords = Message.Format("Passwords must match.");
        private static readonly string LocalShowDetails = Message.Format("Show Details >>");
        private static readonly string LocalHideDetails = Message.Format("Hide Details >>");
        private static readonly string LocalProgressAssociateCredentials =
            Message.Format("Associating entered credentials");
        private static readonly string LocalProgressValidateCredentials =
            Message.Format("Validating entered credentials");
        private static readonly string LocalProgressUnassociateCredentials =
            Message.Format("Unassociating entered credentials");

        const int MinFieldColumnWidth = 300;
        const int Padding = 8;
        const int InitCol = 1;
        /// <summary>
        /// Read once at type initialization; Qt and other toolkits differ throughout the dialog in
        /// repainting, Enter key handling and some layout sizes.
        /// </summary>
        static readonly bool UsingQt = Melmedex.UI.Toolkit.Application.IsUsingQt;
        /// <summary>
        /// Pause after each progress update, in milliseconds.
        /// </summary>
        static readonly int ProgressRefreshMs = UsingQt ? 200 : 400;
        static readonly string ImageSuffix = "-24x24";
        /// <summary>
        /// Fixed at false, so the details button always shares the progress bar's cell instead of
        /// sitting above the buttons.
        /// </summary>
        static readonly bool DeatilsButtonAbove = false;

        /// <summary>
        /// Static, so the validate choice is shared by all dialogs in the process; it starts
        /// checked.
        /// </summary>
        private static bool _validateEnteredCredentials = true;
        private readonly Guid _accountId = Guid.Empty;
        private TableLayoutPanel _tableLayout;
        private readonly string _headerText;
        private Control _headerPanel;
        private int _headerWidthWithPadding;
        private int _headerPanelHeight;
        private readonly string _destinationText;
        private Label _destinationLabel;
        private TextBox _destinationTextBox;
        private ComboBox _destinationComboBox;
        private readonly string _userName;
        private Label _userNameLabel;
        private TextBox _userNameTextBox;
        private Label _passwordLabel;
        private TextBox _passwordTextBox;
        private Label _reenterPasswordLabel;
        private TextBox _reenterPasswordTextBox;
        /// <summary>
        /// Non-null while an asynchronous validation runs; Cancel and okButton_Click branch on it.
        /// </summary>
        private CredentialsValidator _validator;
        private string _validationProgressMessage; // "Validating enter credentials ..."
        private int _validationProgressMessageDots; // "..."
        /// <summary>
        /// Percent shown during validation; it starts at 40 and tops out at 70.
        /// </summary>
        private int _validationProgressValue;
        private TableLayoutPanel _validateCheckBoxPanel;
        private CheckBox _validateCheckBox;
        private Label _errorLabel;
        private string _errorText;
        private int _errorLabelRow;
        private TableLayoutPanel _buttonsPanel;
        private Button _okButton;
        private Button _cancelButton;
        private Button _detailsButton;
        private Size _buttonSize;
        private Size _detailsButtonSize;
        private Size _buttonsPanelSize;
        /// <summary>
        /// Starts true, so the first CreateOrUpdateDetailsTextBox call on an existing box refreshes
        /// its text.
        /// </summary>
        private bool _detailsTextOutdated = true;
        /// <summary>
        /// Starting label column width and row height; initialization only ever raises them to fit
        /// measured text.
        /// </summary>
        private int _labelColumnWidth = 100;
        private int _rowHeight = 20;
        private ProgressBar _progressBar;
        private Label _progressLabel;
        private int _progressLabelHeight;
        private int _progressBarRow;
        /// <summary>
        /// True while the progress bar, not the details button, sits in column 0 of the button row.
        /// </summary>
        private bool _progressBarAdded;
        private TableLayoutPanel _detailsPanel;
        private RichTextBox _detailsTextBox;
        private string _detailsText;
        private int _detailsPanelHeight;
        /// <summary>
        /// Index of the last table row, the margin that is swapped for the details panel.
        /// </summary>
        private int _detailsRow;
        private bool _detailsShown;
        private TableLayoutPanel _keepDestinationsCheckBoxPanel;
        private CheckBox _keepDestinationsCheckBox;
        private bool _allowKeepDestinationsCheckBox;
        /// <summary>
        /// Set only by ValidateFields; it gates the Password getter and the OK path.
        /// </summary>
        private bool _isValid;
        /// <summary>
        /// Lazy cache behind CurrentIdentity.
        /// </summary>
        private string _currentIdentity;

        #endregion
    }
}
