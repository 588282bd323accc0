#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Window = Melmedex.UI.Toolkit.Window;

#endregion

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
    internal class ClusterConfigurationPropertiesPanel : WizardPanel
    {
        #region Private Members

        /// <summary>
        /// The order of this list sets the step numbers and the navigation order. It must match the
        /// three headers built in CreateInstance.
        /// </summary>
        private readonly List<ClusterConfigurationPropertiesPage> _configurationPages =
            new List<ClusterConfigurationPropertiesPage>();

        private readonly ConfigMainWindow _helpHandler;

        /// <summary>
        /// Gets a value indicating whether this configuration is read-only.
        /// This means we cannot make any changes to it and we cannot change which queue gets validated.
        /// </summary>
        /// <value><c>true</c> if this configuration is configuration is read only; otherwise, <c>false</c>.</value>
        private readonly bool _readOnlyConfiguration;

        #endregion

        #region Construction

        /// <summary>
        /// Creates an instance of this Panel using standard configuration pages.
        /// </summary>
        /// <returns>ClusterConfigurationPropertiesPanel.</returns>
        public static ClusterConfigurationPropertiesPanel CreateInstance(ConfigMainWindow helpHandler)
        {
            // setting 'UseRadioGroupBox' to false switches the configuration settings page to the alternate page,
            // which is expected on linux - this variable is not set until after the clientControl's are set, so shouldn't be set in the constructor 
            UseRadioGroupBox = false;

            // this is a deliberate, one time only call to determine this, since we cannot move off the machine we are running on
            HostNameAliases = new List<string>(NetworkUtilities.GetAllNamesAndIPAddressesForLocalMachine(true));

            var clusterLocHeader = Message.Format("Cluster");
            var fileMgmtHeader = Message.Format("File Management");
            var queuesHeader = Message.Format("Queues");
            // Each header text is also used as its own tooltip. There are three pairs, one for
            // each page added in InitializeConfigurationPages.
            var navigationHeaderTooltipPairs = new List<Tuple<string, string>>
                                                   {
                                                       new Tuple<string, string>(clusterLocHeader, clusterLocHeader),
                                                       new Tuple<string, string>(fileMgmtHeader, fileMgmtHeader),
                                                       new Tuple<string, string>(queuesHeader, queuesHeader)
                                                   };
            return new ClusterConfigurationPropertiesPanel(helpHandler, navigationHeaderTooltipPairs);
        }

        /// <summary>
        /// Constructor of ConfigurationPropertiesPanel.
        /// </summary>
        public ClusterConfigurationPropertiesPanel(ConfigMainWindow helpHandler,
            IEnumerable<Tuple<string, string>> navigationHeaderTooltipPairs = null)
            : base(navigationHeaderTooltipPairs, false)
        {
            // The proxy stays null until InitializeConfigurationPages runs. Saving or generating
            // names through the proxy before then has nothing to work with.
            ClusterProxy = null;
            UseClusterProxyInDuplicateCheck = true;
            _helpHandler = helpHandler;

            // Read-only is decided once here. Save stays disabled for the life of this panel, even
            // if the state changes later.
            _readOnlyConfiguration = AsyncConfigurationGetter.Instance.IsConfigurationReadOnly();
            SaveButtonEnabled = !_readOnlyConfiguration;
            DetermineMonitorLaunchEnabled();
        }

        public static string SaveClusterProxy(ClusterConfigurationProxy clusterProxy, ConfigMainWindow parent)
        {
            string errorMessage = null;
            string originalConfigurationName = null;
            using (parent.AddStatusBarMessage("SaveClusterProxyConfiguration", Message.Format("Saving Configuration...")))
            {
                var confGetter = AsyncConfigurationGetter.Instance;
                // Because of the else-if, a dirty cluster takes this branch and the dirty-queue
                // branch is skipped. Queues are saved on their own only when the cluster is not
                // dirty.
                if (clusterProxy.DirtyCluster)
                {
                    originalConfigurationName = clusterProxy.ClusterConfigurationInfo.OriginalName;
                    // The ?? only saves when apply-and-validate returns null. A validation message
                    // is returned as the error, and nothing is written.
                    errorMessage = clusterProxy.ApplyAndValidateClusterConfigurationSettings() ??
                                   confGetter.SaveClusterConfiguration(clusterProxy.ClusterConfigurationInfo);
                }
                else if (clusterProxy.DirtyQueue)
                {
                    errorMessage = confGetter.SaveCofiguredQueues(clusterProxy.GetQueues(allQueues: true));
                }
            }

            // Dirty is cleared only after a save with no error, so a failed save keeps the pending
            // changes.
            if (errorMessage == null)
            {
                clusterProxy.Dirty = false;

                // we need to remove testers, just in case the connection settings have changed
                // this can be done in the ClusterConfigurationPropertiesPage_ConfigurationChanged method, but this way
                // other threads that refresh GUI like the runtime, are not blocked/blocking
                // At the same time, the testers will be recreated, as needed.
                // NB - this will also handle duplicated configurations - previously-used testers will be discarded
                if (originalConfigurationName != null)
                {
                    ConfigurationTestManager.Instance.RemoveConfigurationTesters(originalConfigurationName);
                }
            }
            return errorMessage;
        }

        public static bool IsLocalMachine(string machineNameOrIpAddress)
        {
            // HostNameAliases is filled only by CreateInstance, so that must run before this is
            // called. The match ignores case, so "MYHOST" and "myhost" both count as local.
            return HostNameAliases.Any(alias => alias.Equals(machineNameOrIpAddress, System.StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Public Properties

        public static bool UseRadioGroupBox { get; set; }

        public int EstimatedMaxWidth
        {
            // This is a fixed value, not measured from the pages.
            get { return 800; }
        }

        public bool IsReadOnlyConfiguration
        {
            get { return _readOnlyConfiguration; }
        }

        private static IList<string> HostNameAliases { get; set; }

        public ConfigMainWindow Parent
        {
            get { return _helpHandler; }
        }

        public bool MonitorLaunchEnabled { get; private set; }

        #endregion

        #region Private Methods

        private void DetermineMonitorLaunchEnabled()
        {
            MonitorLaunchEnabled = RsmAppHelper.IsNativeJobMonitorEnabled(true);
        }

        #endregion

        #region Public Methods

        public override bool ProcessSave()
        {
            string error = SaveClusterProxy(ClusterProxy, Parent);
            if (error == null)
            {
                ActiveWizardPage.NotifyApplied();
                Parent.RefreshForm(RefreshFormOption.OnConfigurationChange);
                return true;
            }
            UiHelper.ShowMessageBox(Parent, error, Message.Format("Error!"), MessageBoxType.Error, MessageBoxButtons.OK);
            return true;
        }

        public override void ShowHelp(string helpId)
        {
            // With no help handler, the request is ignored.
            if (_helpHandler != null) _helpHandler.ShowHelp(helpId);
        }

        public void ShowQuickHelp(string helpText, Control anchorControl = null)
        {
            // Without an anchor, the help is centred on the main panel.
            if (anchorControl == null)
                anchorControl = MainPanel;
            Point p = anchorControl.Bounds.CenterPoint;
            QuickHelp.Show(helpText, anchorControl, p);
        }

        public void ShowGenericQuickHelp(string insertMessage, Control anchorControl = null)
        {
            ShowQuickHelp(QuickHelp.CreateHelpParagraph(null, insertMessage), anchorControl);
        }

        #endregion

        #region Initialization Methods

        public void InitializeConfigurationPages(string clusterConfigurationName, string configuredQueueName = null)
        {
            var configurationGetter = AsyncConfigurationGetter.Instance;

            if (configuredQueueName != null)
            {
                // when editing configured queues, we use a different dictionary of pages
                // Since we get pages based on cluster configuration name, just get that first
                clusterConfigurationName = configurationGetter.GetClusterConfigurationName(configuredQueueName);
                // Editing a configured queue starts the wizard on the queues page. That is the
                // third page added below, and 2 is its index when counting from zero.
                ResetStartPage(2);
            }

            ClusterConfigurationInformation clusterConfigurationInformation = null;
            // A null, empty or whitespace name means a new configuration. It gets a generated
            // unique name instead of a lookup.
            if(!string.IsNullOrWhiteSpace(clusterConfigurationName))
            {
				clusterConfigurationInformation = configurationGetter.GetClusterConfigurationInformation(clusterConfigurationName);
			}
			else
			{
				// [DUP] this logic exists in OnAddClusterConfigButtonClicked in ConfigMainWindow.cs
				clusterConfigurationName = DetermineConfigurationUniqueName();
			}

			// [DUP] this logic exists in LocationPanel_Textbox_TextChanged in ClusterConfigurationPropertiesPage.cs
			ClusterConfiguration newClusterConfiguration = null;
			// This covers a new name and also a lookup that found nothing. Either way a basic
			// localhost configuration of the Custom type is built under that name.
			if (clusterConfigurationInformation == null)
			{
				newClusterConfiguration = ConfigurationTools.CreateBasicLocalhostClusterConfiguration(clusterConfigurationName, ClusterType.Custom, null);
				clusterConfigurationInformation = new ClusterConfigurationInformation(newClusterConfiguration, null);
			}

            // creating the proxy at this level will hopefully make it easier to provide "changes now require a refresh" mechanisms like toggle proxy
            Parent.ActiveProxy = ClusterProxy = new ClusterConfigurationProxy(clusterConfigurationInformation, configuredQueueName);

            // in ClusterProxy, the following is always set, whether or not configuredQueueName has a value or not
            Parent.ActiveConfiguredQueue = ClusterProxy.ActiveConfiguredQueue;

            // we need to clear the list first because it might be the 2nd time we call this function if we are duplicating
            _configurationPages.Clear();

            // Purges the pages that might have been created for a previous configuration
            CleanWizardPages();

            _configurationPages.Add(new ClusterConfigurationGeneralPage(this));
            _configurationPages.Add(new ClusterConfigurationFileManagementPage(this));
            // The queues page receives the inverse of IsClusterQueueEditEnabled.
            _configurationPages.Add(new ClusterConfigurationQueuesPage(this, !ClusterConfigurationProxy.IsClusterQueueEditEnabled));

            // Configures the queues navigation panel
            // Link all pages to the main panel.
            int pageIndex = 0;
            // The index is read before the increment, so the page at index 0 is registered as
            // "Step1", index 1 as "Step2" and index 2 as "Step3".
            while (pageIndex < _configurationPages.Count)
                AddWizardPage(_configurationPages[pageIndex], string.Format("Step{0}", ++pageIndex));

            // We set the active navigation panel that happens to be the starting page.
            SetActivePage(GetStartPage());
        }

        public bool IsComplete()
        {
            // This is true only when every navigation header reports complete. With no headers it
            // is true, since All returns true for an empty sequence.
            return GetNavigationHeaders().All(navPanel => navPanel.IsComplete);
        }

        /// <summary>
        /// We change the availability of some controls if the configuration is read-only.
        /// </summary>
        public void SetFieldsAccessibility()
        {
            foreach (ClusterConfigurationPropertiesPage page in _configurationPages)
            {
                page.SetFieldsAccessibility();
            }
        }

        public void RefreshConfigurationPages(bool forceRefresh = false)
        {
            foreach (ClusterConfigurationPropertiesPage page in _configurationPages)
            {
                page.RefreshFields(forceRefresh);
            }
        }

        /// <summary>
        /// Invokes the Actions in the list of configuration pages that provide their own actions 
        /// due to the controls on the page changing state.
        /// This may occur when the user changes the ClusterType and the value of the ClusterType is used to determine
        /// the state of the controls.
        /// </summary>
        /// <param name="actionDefinition">Used to obtain the actions to be invoked.</param>
        public void InvokeAction(object actionDefinition)
        {
            foreach (ClusterConfigurationPropertiesPage page in _configurationPages)
            {
                page.InvokeAction(actionDefinition);
            }
        }
        #endregion

        #region proxy

        internal ClusterConfigurationProxy ClusterProxy { get; private set; }

        /// <summary>
        /// Specifies that the ClusterConfigurationProxy should be used for when checking for duplicate Configuration Names or Queue Names,
        /// since the proxy will contain configurations or queues not yet saved to disk
        /// </summary>
        internal bool UseClusterProxyInDuplicateCheck { get; set; }

        /// <summary>
        /// Gets a unique configuration name not yet used in this RSM client.
        /// </summary>
        /// <param name="nameToDuplicate">The name of the configuration to duplicate, if any.</param>
        internal string DetermineConfigurationUniqueName(string nameToDuplicate = null)
        {
            // When the flag is off, a null proxy is passed. The generator then cannot see
            // configurations or queues that exist only in the unsaved proxy.
            var proxyToUse = UseClusterProxyInDuplicateCheck ? ClusterProxy : null;
            using (var nameGenerator = new ConfigurationUniqueNameGenerator(proxyToUse))
			{
				// A null nameToDuplicate asks for a fresh name. Any other value asks for a
				// duplicate name based on it.
				return (nameToDuplicate == null)
					? nameGenerator.DetermineConfigurationUniqueNewName()
					: nameGenerator.DetermineConfigurationUniqueDuplicateName(nameToDuplicate);
			}
		}

		/// <summary>
        /// Gets a unique queue name not yet used in the current configuration.
        /// </summary>
        /// <param name="startName">The start name.</param>
        /// <param name="toDuplicate">If true, the queue will be a duplicate of the startName queue which must be provided.</param>
		internal string DetermineQueueUniqueName(string startName = null, bool toDuplicate = false)
		{
			var proxyToUse = UseClusterProxyInDuplicateCheck ? ClusterProxy : null;
			using (var nameGenerator = new ConfigurationUniqueNameGenerator(proxyToUse))
			{
				// A null startName always gives a fresh queue name, and toDuplicate is ignored in
				// that case. With a startName, toDuplicate picks a duplicate name; otherwise a
				// unique name is built from startName.
				return (startName == null) 
					? nameGenerator.DetermineQueueUniqueNewName()
					: (toDuplicate) 
					? nameGenerator.DetermineQueueUniqueDuplicateName(startName)
					: nameGenerator.DetermineQueueUniqueName(startName);
			}
		}
        #endregion

    }
}
