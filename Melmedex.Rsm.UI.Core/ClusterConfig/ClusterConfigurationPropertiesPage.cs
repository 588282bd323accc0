/*
 * Base for the pages of a cluster configuration wizard, tying each page's field validation to the
 * status of its navigation panel and to the owner's dirty flags and save button. Subclasses supply
 * ValidateFields, UpdateFields and the other virtual hooks, and the base turns validation results
 * into error dialogs and panel statuses. Activation runs through the SetActive handler: when
 * moving forward, the page being left is validated first, then this page's navigation panel is
 * refreshed, its fields are updated and the wizard buttons are set. Edits reported through the two
 * change methods mark the proxy dirty, mark this page incomplete and disable every later panel
 * until NotifyApplied enables them again.
 */
namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
    using System.Collections.Generic;
    using Core.Panels;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.UI.Toolkit;

    internal abstract class ClusterConfigurationPropertiesPage : WizardPage
    {
        public string Header
        {
            get;
            protected set;
        }

        public string HelpId
        {
            get;
            protected set;
        }

        protected ClusterConfigurationPropertiesPage(ClusterConfigurationPropertiesPanel owner, string headerText = null)
            : base(owner, headerText)
        {
            Owner = owner;

            // The same table layout serves as PagePanel and as the base PageBody, so
            // SetFieldsAccessibility acts on the body the wizard shows.
            PagePanel = new TableLayoutPanel();
            PageBody = PagePanel;
            HelpId = "WB2:wb_rsm_crtcompserv";

            // The private handlers below run only when the wizard raises these events through
            // OnSetActive and OnSetInactive.
            SetActive += Activate;
            SetInactive += Inactivate;
        }

        #region Abstract properties

        protected ClusterConfigurationPropertiesPanel Owner
        {
            get;
            private set;
        }

        protected TableLayoutPanel PagePanel
        {
            get;
            private set;
        }
        #endregion

        #region Abstract methods

        public virtual void UpdateFields()
        {
        }

        public virtual void RefreshFields(bool forceRefresh)
        {
        }

        public virtual void InvokeAction(object actionDefinition)
        {
        }

        public virtual void SetFieldsAccessibility()
        {
            PagePanel.Enabled = AreFieldsAccessible();
        }

        /// <summary>
        /// Fields are editable only while the configuration is not read-only and the cluster proxy
        /// reports no running tests.
        /// </summary>
        public virtual bool AreFieldsAccessible()
        {
            return !Owner.IsReadOnlyConfiguration && !Owner.ClusterProxy.HasRunningTests;
        }

        /// <summary>
        /// Runs the page's ValidateFields and, if any messages come back, shows them all in one
        /// error dialog separated by blank lines, so ["A", "B"] is shown as A, an empty line, then
        /// B; returns true only for an empty list.
        /// </summary>
        internal override bool AreFieldsValid(out string callMeBackArg, bool onApply = false)
        {
            var invalidMessages = ValidateFields(out callMeBackArg, onApply);
            if (invalidMessages.Count == 0)
            {
                return true;
            }
            string message = invalidMessages[0];
            for (int i = 1; i < invalidMessages.Count; i++)
            {
                message += "\n\n" + invalidMessages[i];
            }
            ShowLocalizedErrorMessage(message);
            return false;
        }

        /// <summary>
        /// A page counts as complete only when its navigation panel exists and reports itself
        /// complete; with no panel it is incomplete.
        /// </summary>
        internal override bool IsComplete()
        {
            NavigationPanel navPanel = Wizard.GetNavigationPanel(Index);
            return navPanel != null && navPanel.IsComplete;
        }

        /// <summary>
        /// Applying marks this page complete and re-enables the following panels through
        /// SetCompleteStatus.
        /// </summary>
        internal override void NotifyApplied()
        {
            SetCompleteStatus();
        }

        /// <summary>
        /// Runs once the wizard has set Index. Nothing changes if the page validates and the proxy
        /// is testable; otherwise the proxy is made untestable, the panel is flagged invalid when
        /// validation fails, and it is disabled when the proxy was not testable before. For
        /// example, a valid page with an untestable proxy only gets its panel disabled, while an
        /// invalid page with a testable proxy is flagged invalid but stays enabled.
        /// </summary>
        protected override void NotifyIndexSet()
        {
            bool isPageCompleted = ValidateFields(onApply: false).Count == 0;
            NavigationPanel navPanel;
            // Read before the assignment below, so the final check sees the value the proxy had on
            // entry.
            bool isTestable = Owner.ClusterProxy.IsTestable;
            if (isPageCompleted)
            {
                if (isTestable)
                {
                    return;
                }
            }

            Owner.ClusterProxy.IsTestable = false;
            navPanel = Wizard.GetNavigationPanel(Index);

            if (navPanel == null)
            {
                return;
            }

            if (!isPageCompleted)
            {
                navPanel.SetInvalidStatus();
            }

            if (!isTestable)
            {
                navPanel.SetEnabledStatus(false);
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Overload for callers that do not need the callback argument.
        /// </summary>
        protected List<string> ValidateFields(bool onApply = false, bool exitOnFirstInvalid = true)
        {
            string dummy;
            return ValidateFields(out dummy, onApply, exitOnFirstInvalid);
        }

        /// <summary>
        /// Overrides return one localized message per problem. The base reports none, so a page
        /// that does not override this always validates; exitOnFirstInvalid has no effect here.
        /// </summary>
        protected virtual List<string> ValidateFields(out string callMeBackArg, bool onApply = false, bool exitOnFirstInvalid = true)
        {
            callMeBackArg = null;
            return new List<string>();
        }

        /// <summary>
        /// With any navigation headers on the owner the page offers Apply, otherwise Back and Next;
        /// Activate adds Help to either set.
        /// </summary>
        protected virtual WizardButtons GetEnabledButtons()
        {
            if (Owner.GetNavigationHeaders().Count > 0)
            {
                return WizardButtons.Apply;
            }
            return WizardButtons.Back | WizardButtons.Next;
        }

        protected void ShowLocalizedErrorMessage(string localizedMessage)
        {
            ShowLocalizedErrorMessage(localizedMessage, Message.Format("Error!"));
        }

        protected void ShowLocalizedErrorMessage(string localizedMessage, string localizedCaption)
        {
            MessageBox.Show(Owner.Parent, localizedMessage, localizedCaption, MessageBoxType.Error, MessageBoxButtons.OK);
        }

        protected void ShowGenericQuickHelp(string insertMsg)
        {
            Owner.ShowGenericQuickHelp(insertMsg);
        }

        /// <summary>
        /// Call after an edit of cluster settings: the cluster part of the proxy is marked dirty,
        /// this page becomes incomplete, every later panel is disabled, and saving is enabled.
        /// </summary>
        protected void OnClusterConfigurationChanged()
        {
            Owner.ClusterProxy.DirtyCluster = true;
            SetIncompleteStatus();
            Owner.SaveButtonEnabled = true;
        }

        /// <summary>
        /// Same sequence as above, but it marks the queue part of the proxy dirty.
        /// </summary>
        protected void OnConfiguredQueueChanged()
        {
            Owner.ClusterProxy.DirtyQueue = true;
            SetIncompleteStatus();
            Owner.SaveButtonEnabled = true;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Marks this page's panel complete, then enables the following panels up to and including
        /// the first incomplete one.
        /// </summary>
        private void SetCompleteStatus()
        {
            NavigationPanel activenavPanel = Wizard.GetNavigationPanel(Index);

            if (activenavPanel == null)
            {
                return;
            }

            activenavPanel.SetCompleteStatus(true, false);
            SetEnabledStatus(Index + 1);
        }

        /// <summary>
        /// Marks this page's panel incomplete and disables every later panel, regardless of whether
        /// they were complete.
        /// </summary>
        private void SetIncompleteStatus()
        {
            NavigationPanel activenavPanel = Wizard.GetNavigationPanel(Index);

            if (activenavPanel == null)
            {
                return;
            }

            activenavPanel.SetCompleteStatus(false, true);
            SetDisabledStatus(Index + 1);
        }

        private void SetEnabledStatus(int pageIndex, bool isPreviousPageComplete)
        {
            if (isPreviousPageComplete)
            {
                SetEnabledStatus(pageIndex);
            }
            else
            {
                SetDisabledStatus(pageIndex);
            }
        }

        /// <summary>
        /// Walks forward from pageIndex, enabling panels, and stops after the first one that is not
        /// complete or when no panel exists at the index. For example, with panels 3 and 5 complete
        /// and 4 incomplete, starting at 3 enables 3 and 4 and leaves 5 as it was.
        /// </summary>
        private void SetEnabledStatus(int pageIndex)
        {
            NavigationPanel panel;
            for (panel = Wizard.GetNavigationPanel(pageIndex);
                 panel != null;
                 panel = Wizard.GetNavigationPanel(pageIndex))
            {
                panel.SetEnabledStatus(true);
                if (!panel.IsComplete)
                {
                    break;
                }

                pageIndex++;
            }
        }

        /// <summary>
        /// Disables every panel from pageIndex onward until GetNavigationPanel returns null,
        /// without checking completeness.
        /// </summary>
        private void SetDisabledStatus(int pageIndex)
        {
            NavigationPanel panel;
            for (panel = Wizard.GetNavigationPanel(pageIndex);
                 panel != null;
                 panel = Wizard.GetNavigationPanel(pageIndex))
            {
                panel.SetEnabledStatus(false);
                pageIndex++;
            }
        }

        /// <summary>
        /// A failing validation marks the panel invalid. A passing one marks it complete only when
        /// the proxy has no unsaved changes; otherwise its status is left as it was.
        /// </summary>
        private void UpdateNavigationStatus(NavigationPanel activeNavPanel)
        {
            if (ValidateFields(onApply:false).Count > 0)
            {
                activeNavPanel.SetInvalidStatus();
                return;
            }

            if (!Owner.ClusterProxy.Dirty)
            {
                activeNavPanel.SetCompleteStatus(true);
            }
        }

        /// <summary>
        /// The status must be updated before IsComplete is read, because that value decides whether
        /// saving is offered and whether the later panels are enabled or disabled.
        /// </summary>
        private void ActivateNavigationPanel(NavigationPanel activeNavPanel)
        {
            UpdateNavigationStatus(activeNavPanel);
            activeNavPanel.Activate();
            bool arePageRequirementsMet = activeNavPanel.IsComplete;
            Owner.SaveButtonEnabled = !arePageRequirementsMet;
            SetEnabledStatus(Index + 1, arePageRequirementsMet);
        }

        /// <summary>
        /// Here e.ActiveIndex is the page being left. Only a move forward from an earlier page
        /// validates that page; if it is invalid, its errors are shown and the switch is cancelled
        /// before this page's panel, fields or buttons are touched.
        /// </summary>
        private void Activate(object sender, WizardPageEventArgs e)
        {
            int previousPageIndex = e.ActiveIndex;

            if (previousPageIndex >= 0 && previousPageIndex < Index)
            {
                var previousPage = Wizard.FindPage(previousPageIndex) as ClusterConfigurationPropertiesPage;
                if (previousPage != null && !previousPage.AreFieldsValid())
                {
                    e.Cancel = true;
                    return;
                }
            } 

            NavigationPanel activeNavPanel = Wizard.GetNavigationPanel(Index);
            if (activeNavPanel != null)
            {
                ActivateNavigationPanel(activeNavPanel);
            }
            UpdateFields();

            Wizard.SetWizardButtons(GetEnabledButtons() | WizardButtons.Help);
        }

        /// <summary>
        /// Here e.ActiveIndex is the page being entered. Moving back or staying leaves the status
        /// alone, while moving forward marks this page's panel complete without validating it
        /// again.
        /// </summary>
        private void Inactivate(object sender, WizardPageEventArgs e)
        {
            int nextPageIndex = e.ActiveIndex;

            if (nextPageIndex <= Index)
            {
                return;
            }
            NavigationPanel activenavPanel = Wizard.GetNavigationPanel(Index);

            if (activenavPanel != null)
            {
                activenavPanel.SetCompleteStatus(true, false);
            }
        }
        #endregion
    }
}
