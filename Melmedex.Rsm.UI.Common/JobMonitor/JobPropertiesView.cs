/*
 * Builds a split view with the job list in the first panel and the job log in the second;
 * subclasses can put header rows above each panel by overriding the two header hooks. A refresh
 * goes through PopulateItemsToCacheAndRemoveOldItems, which gets dispatcher information from the
 * virtual GetSelectedNodeTagDispatcherInformation (null here, so the base class never refreshes).
 * It passes that information through ViewingStatus, then fills, trims or clears the job list.
 * Selection queries and the report save all read JobListView.SingleSelectedJobTag and treat a null
 * tag as no usable selection. Dialogs and message boxes are owned by ParentDialog when it is set,
 * otherwise by ParentWindow.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Drawing = Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    public class JobPropertiesView : HSplitContainer, IJobLogSelector
    {
        public string GetSelectedJobId()
        {
            JobViewItemTag tag = JobListView.SingleSelectedJobTag();
            return (tag == null) ? null : tag.PersistableFormat;
        }

        public JobState GetSelectedJobStatus()
        {
            JobViewItemTag tag = JobListView.SingleSelectedJobTag();
        
            return tag == null ? JobState.Unknown : tag.Status;
        }

        public void LaunchSaveReport()
        {
            PromptSaveReport();
        }

        public string QueueName
        {
            get 
            {
                JobViewItemTag tag = JobListView.SingleSelectedJobTag();
                return (tag == null) ? null : tag.RsmQueue;
            }
        }

        public bool IsMessageHighlightingEnabled
        {
            get { return LogMessageHighlighting;  }
        }

        public bool IsLogViewEnabled
        {
            get { return ShowProgressPane; }
        }

        public Window ParentWindow { get; set; }
        public Dialog ParentDialog { get; set; }

        /// <summary>
        /// Both views must exist before SetPanel1 and SetPanel2, because the panel builders read
        /// JobListView.Control() and JobLogView.Control. The header-row hooks are virtual and are
        /// called from here, so a subclass override runs before the subclass constructor body has
        /// set any of its own fields.
        /// </summary>
        public JobPropertiesView() : base()
        {
            LogMessageHighlighting = true;
            ParentWindow = ApplicationWindow.AppWindow;
            ParentDialog = null;
            QueryingJobsMessage = Message.Format("Retrieving jobs information...");
            JobListView = new JobView(this);

            JobLogView = new JobLogView(this, AsyncJobWatcher.JobLogCacher);

            SetPanel1(InitializeJobListPanel(), false);
            SetPanel2(InitializeJobLogPanel(), false);

            SplitPercent = 0.25f;
        }

        internal JobStatusView JobListView { get; private set; }
        internal JobLogView JobLogView { get; private set; }

        protected internal string QueryingJobsMessage { get; protected set; }

        /// <summary>
        /// Lets the list panel and the log panel share InitializeJobPanel and differ only in their
        /// header-row callback.
        /// </summary>
        private delegate int AddPanelRowsDelegate(TableLayoutPanel panel);

        public bool LogMessageHighlighting { get; set; }

        /// <summary>
        /// Hooks with permissive defaults: nothing happens on selection, every job may be removed,
        /// every row may be added, and no dispatcher is selected.
        /// </summary>
        internal virtual void NotifySelectionChanged() { }

        internal virtual bool CanRemoveJobs() { return true; }

        internal virtual bool CanAddRow(JobViewItemTag jobViewItemTag) { return true; }
        internal virtual DispatcherInformation GetSelectedNodeTagDispatcherInformation() { return null; }

        internal virtual JobStateFilter GetJobStateFilter() { return JobStateFilter.AllJobs; }

        /// <summary>
        /// The same owner choice is used by ShowDialog below and by PromptSaveReport.
        /// </summary>
        internal virtual Melmedex.UI.Toolkit.DialogResult ShowMessageBox(string msg, string title, MessageBoxType type, MessageBoxButtons btns)
        {
            return (ParentDialog != null) ? MessageBox.Show(ParentDialog, msg, title, type, btns) :
                                            MessageBox.Show(ParentWindow, msg, title, type, btns);
        }

        internal virtual Melmedex.UI.Toolkit.DialogResult ShowDialog(Dialog dialogToShow)
        {
            return (ParentDialog != null) ? dialogToShow.ShowDialog(ParentDialog) :
                                            dialogToShow.ShowDialog(ParentWindow);
        }

        internal virtual DispatcherStatus ViewingStatus(DispatcherInformation dispInfo)
        {
            return dispInfo.Status;
        }
        
        /// <summary>
        /// The setter discards its value in this class, so IsLogViewEnabled stays true unless a
        /// subclass overrides the property.
        /// </summary>
        protected internal virtual bool ShowProgressPane { get { return true; } set { } }

        protected virtual int AddJobListHeaderRows(TableLayoutPanel panel)
        {
            return 0;
        }

        protected virtual int AddJobLogHeaderRows(TableLayoutPanel panel)
        {
            return 0;
        }

        /// <summary>
        /// With no dispatcher information, this returns before UpdateListViewFromJobs as well, so
        /// the list keeps whatever it last showed.
        /// </summary>
        internal void PopulateItemsToCacheAndRemoveOldItems()
        {
            // Okay - we now get the dispatcher information from the tag
            // since we now supports multiple combinations of dispatchers and providers.

            // Namely we can have a local trinity connector
            // and a remote dispatcher connector with a remote trinity connector

            DispatcherInformation dispatcherInformation = GetSelectedNodeTagDispatcherInformation();

            if (dispatcherInformation == null)
            {
                return;
            }

            PopulateItemsToCacheAndRemoveOldItems(ViewingStatus(dispatcherInformation), dispatcherInformation);

            // update ListView
            JobListView.UpdateListViewFromJobs();
        }

        /// <summary>
        /// Any status other than Available and Available_NoQueue leaves the list untouched.
        /// </summary>
        private void PopulateItemsToCacheAndRemoveOldItems(DispatcherStatus dispStatus, DispatcherInformation dispInfo)
        {
            if (dispStatus == DispatcherStatus.Available)
            {
                // The ids returned are jobs that are no longer reported and are dropped from the
                // list view.
                List<ViewedJobId> viewedJobIdsToBeRemoved = JobViewHelper.FillJobsFromConnector(dispInfo);
                
                JobListView.RemoveOldItemsFromListView(viewedJobIdsToBeRemoved);
                return;
            }

            if (dispStatus == DispatcherStatus.Available_NoQueue)
            {
                JobListView.ClearJobs();
                return;
            }
        }

        internal void PromptSaveReport()
        {
            string launchError = null;
            JobViewItemTag singleSelectedJobTag = JobListView.SingleSelectedJobTag();
            if (singleSelectedJobTag == null)
            {
                launchError =
                    Message.Format("Only one job can be saved to report at a time, please make sure there is only one item selected from Job ListView");
            }

            // The "as" cast yields null when the client lacks the advanced interface, and this
            // call is made even when the tag is null. If both checks fail, this message replaces
            // the earlier one, so only one error box appears.
            IInteractionClientAdvanced interactionClient = JobMonitorHelper.ToInteractionClient(
                singleSelectedJobTag) as IInteractionClientAdvanced;
            if (interactionClient == null)
            {
                launchError =
                    Message.Format("Interaction with the job failed. The report will not be saved.");
            }

            if (launchError != null)
            {
                string title = Message.Format("Save RSM job report error");
                ShowMessageBox(launchError, title, MessageBoxType.Error, MessageBoxButtons.OK);
                return;
            }

            if (ParentDialog != null)
            {
                SaveJobReportDialog.PromptSaveReport(interactionClient, ParentDialog);
            }
            else
            {
                SaveJobReportDialog.PromptSaveReport(interactionClient, ParentWindow);
            }
        }

        internal void ClearProgress()
        {
            JobLogView.ClearLogMessages();
        }

        internal void RefreshProgress(JobViewItemTag tag)
        {
            JobLogView.UpdateLogMessages(tag.PersistableFormat);
        }

        /// <summary>
        /// Inverts the split container's collapse flag; false collapses the log panel.
        /// </summary>
        internal bool ProgressPaneVisible
        {
            get { return !Panel2Collapsed; }
            set { Panel2Collapsed = !value; }
        }

        private TableLayoutPanel InitializeJobListPanel()
        {
            return InitializeJobPanel(AddJobListHeaderRows, JobListView.Control());
        }

        private TableLayoutPanel InitializeJobLogPanel()
        {
            return InitializeJobPanel(AddJobLogHeaderRows, JobLogView.Control);
        }

        /// <summary>
        /// The header callback returns how many rows it added, and that count becomes the grid's
        /// row. For example, the Jobs header in FilteredJobView adds one absolute-height row and
        /// returns 1, so the grid lands in row 1 of the relative row added next. The base class
        /// returns 0, which puts the grid in row 0.
        /// </summary>
        private TableLayoutPanel InitializeJobPanel(AddPanelRowsDelegate addHeaderRows, Control grid)
        {
            TableLayoutPanel panel = new TableLayoutPanel
                          {
                              ForeColor = Melmedex.Utilities.Palette.Gray,
                              BorderStyle = BorderStyle.FixedSingle
                          };

            // add one column for the job list
            panel.Columns.Add(TableLayoutSizeType.Relative, 100);

            // have different headers / question buttons if embedded / standalone
            int gridRow = addHeaderRows(panel);

            // add the job list
            // the grow style of the grid vertically is resizable -
            //   so when the splitpanel moves, so does the jobview, by means of the growstyle
            panel.Rows.Add(TableLayoutSizeType.Relative, 100);
            panel.Controls.Add(grid, gridRow, 0);

            return panel;
        }
    }
}
