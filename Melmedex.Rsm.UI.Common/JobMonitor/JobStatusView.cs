using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Utilities.Locale;
using System.Threading;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	internal abstract class JobStatusView
	{
		#region Private Members
		private readonly bool          _refreshAfterClear;
		private readonly bool          _repopulateView;
		private readonly ContextMenu   _contextMenu;
		private readonly MenuItem      _immediateCancelMenuItem;
		private readonly MenuItem      _removeMenuItem;
		private readonly MenuItem      _gracefulCancelMenuItem; 
		#endregion

		internal ViewedJobId   LastSelectedJobId   { get; set; }
		internal ViewedJobId   DefaultJobId        { get; set; }
		internal abstract Control Control();
		internal abstract int SelectedJobsCount();
		internal abstract IEnumerable<JobViewItemTag> SelectedJobTags();
		internal abstract JobViewItemTag SingleSelectedJobTag();
		internal abstract JobViewItemTag FirstSelectedJobTag();
		internal abstract void UpdateViewDestination(string jobDestination);
		internal abstract void ResetViewDestination();
		protected abstract void RefreshView();
		protected abstract void ClearView();
		protected abstract void UpdateView();
		protected abstract void Sort(JobInformationHeader ordering, int columnIndex, bool ascending);
		protected abstract bool RemoveOldJobsFromView(List<ViewedJobId> newJobs, bool repopulateView);
		protected JobPropertiesView  JobProperties { get; private set; }
		protected JobInformationHeader OrderingHeader { get; set; }
		protected bool Ascending { get; set; }

		protected JobStatusView(JobPropertiesView jobPropertiesView)
		{
			// Refresh after clearing is on by default; setting this variable to any non-empty
			// value turns it off.
			string variableValue = System.Environment.GetEnvironmentVariable("RSM_ADMIN_JOBVIEW_NOREFRESHAFTERCLEAR");
			_refreshAfterClear = string.IsNullOrEmpty(variableValue);
			// Repopulating is off by default and turned on by any non-empty value.
			variableValue = System.Environment.GetEnvironmentVariable("RSM_ADMIN_JOBVIEW_REPOPULATE");
			_repopulateView = !string.IsNullOrEmpty(variableValue);

			// Initial sort is by submission date, ascending; JobView passes these to its grid.
			OrderingHeader = JobInformationHeader.JobSubmittedDate;
			Ascending      = true;

			// Initialize context menu
			_contextMenu = new ContextMenu();
			_immediateCancelMenuItem = new MenuItem(Message.Format("Abort", new object[0]) + "...");
			_contextMenu.Items.Add(_immediateCancelMenuItem);
			// Abort and Interrupt share one handler, which tells them apart by sender.
			_immediateCancelMenuItem.Clicked += item_MenuItemClick_Cancel;

			_gracefulCancelMenuItem = new MenuItem(Message.Format("Interrupt", new object[0]) + "...");
			_contextMenu.Items.Add(_gracefulCancelMenuItem);
			_gracefulCancelMenuItem.Clicked += item_MenuItemClick_Cancel;

			_removeMenuItem = new MenuItem(Message.Format("&Remove...", new object[0]));
			_contextMenu.Items.Add(_removeMenuItem);
			// Delete key triggers removal through this item.
			_removeMenuItem.SetShortcut(Keys.Delete);
			_removeMenuItem.Image = SingleInstance.GetImageBySymbolName("Remove");
			_removeMenuItem.Clicked += item_MenuItemClick_Remove;

			JobProperties = jobPropertiesView;
		}

		private JobStatusView()
		{ }

		internal void ShowProgressForSelectedItem()
		{
			JobViewItemTag tag = SingleSelectedJobTag();
			if (tag == null)
			{
                JobProperties.ClearProgress();
			}
			else
            {
				JobProperties.RefreshProgress(tag);
			}
		}

		internal void UpdateListViewFromJobs()
		{
			// Skips the work unless something reported a change; the flag is cleared only after
			// the view is updated.
			if (!JobViewHelper.AnythingChanged) return;

			UpdateView();

			JobViewItemTag tag = SingleSelectedJobTag();
			// Remembered so ProcessSelectedIndexChanged can tell a real selection change from a
			// reselect of the same job.
			LastSelectedJobId = tag != null ? tag.PersistableJobId : ViewedJobId.Empty;
			JobViewHelper.AnythingChanged = false;
		}

		internal void RemoveOldItemsFromListView(List<ViewedJobId> newJobs)
		{
			// A null list means no job information; only the remembered selection is reset and the
			// rows stay.
			if (newJobs == null)
			{
				LastSelectedJobId = ViewedJobId.Empty;
				return;
			}

			if (newJobs.Count == 0)
			{
				// An empty list clears the view only if jobs were being watched, which avoids
				// repeated clears when nothing is listed.
				if (JobViewHelper.WatchingJobsCount > 0)
				{
					// Refresh is forced here regardless of the environment setting.
					ClearJobs(true);
					JobViewHelper.SomethingChanged = true;
				}
				return;
			}

			if (RemoveOldJobsFromView(newJobs, _repopulateView))
			{
				JobViewHelper.SomethingChanged = true;
			}
		}

		internal void ClearJobs()
		{
			ClearJobs(_refreshAfterClear);
		}

		internal void ClearJobs(bool refresh)
		{
			// Captured before clearing so the properties pane is only notified when a watched job
			// was actually dropped.
			bool jobWatched = (AsyncJobWatcher.WatchingJobId != ViewedJobId.Empty);
			if (jobWatched)
			{
				AsyncJobWatcher.WatchingJobId = ViewedJobId.Empty;
			}
			ClearView();
			LastSelectedJobId = ViewedJobId.Empty;
			if (jobWatched)
			{
				JobProperties.NotifySelectionChanged();
			}

			JobViewHelper.ClearWatchingJobs();
			if (refresh)
			{
				RefreshView();
			}
		}

		internal bool CanDeleteSelectedJobs
		{
			get
			{
				return JobMonitorHelper.CanDeleteSelectedJobs(SelectedJobTags(), JobProperties.GetSelectedNodeTagDispatcherInformation());
			}
		}

		internal void RemoveSelectedJobs(bool asSingleAction = true)
		{
			if (asSingleAction)
			{
				RemoveSelectedJobsAsSingleAction();
				return;
			}
			RemoveSelectedJobsAsSeparateActions();
		}

		internal void RemoveSelectedJobsAsSingleAction()
		{

			int count = SelectedJobsCount();
			string message;
			// Nothing selected means no prompt and no action.
			switch(count) 
			{
				case 0 :
				   return;
				case 1 :
					message = Message.Format("Do you want to remove the selected job?");
					break;
				default :
					message = Message.Format("Do you want to remove the selected jobs?");
					break;
			}
			DialogResult result = JobProperties.ShowMessageBox(message, SingleInstance.AppTitle, MessageBoxType.Question,
			                                                   MessageBoxButtons.YesNo);
			if (result == DialogResult.Yes)
			{
				// The selected jobs the user may act on as owner are released in one request,
				// without the other per-job checks RemoveSelectedJob makes.
				AsyncJobActionTracker.InvokeAsyncJobAction(SelectedJobTags().Where(tag => JobMonitorHelper.CanActAsJobOwner(tag, JobProperties.GetSelectedNodeTagDispatcherInformation())), AsyncJobAction.HardRelease);
			}
			// Runs whether or not the user confirmed.
			UpdateListViewFromJobs();
		}

		internal void RemoveSelectedJobsAsSeparateActions()
		{
			// Plural: this way will remove all selected jobs for which it is possible
			JobViewItemTag singleSelectedJobTag = SingleSelectedJobTag();
			if (singleSelectedJobTag != null)
			{
				RemoveSelectedJob(singleSelectedJobTag);
			}
			else if (SelectedJobsCount() > 1)
			{
				DialogResult result = JobProperties.ShowMessageBox(Message.Format("Do you want to remove the selected jobs?"),
					SingleInstance.AppTitle, MessageBoxType.Question, MessageBoxButtons.YesNo);
				if (result == DialogResult.Yes)
				{
					foreach (JobViewItemTag selectedJobTag in SelectedJobTags())
					{
						// No prompt per job; jobs failing CanDeleteJob are skipped silently.
						RemoveSelectedJob(selectedJobTag, false);
					}
				}
			}
			UpdateListViewFromJobs();
		}

		internal void RemoveSelectedJob(JobViewItemTag tag)
		{
			RemoveSelectedJob(tag, true);
		}

		internal void RemoveSelectedJob(JobViewItemTag tag, bool showMessageBox)
		{
			if (!JobMonitorHelper.CanDeleteJob(tag, JobProperties.GetSelectedNodeTagDispatcherInformation()))
			{
				return;
			}

			// Zero is not Yes, so without a prompt the check below lets removal go on.
			DialogResult result = 0;
			if (showMessageBox)
			{
				result = JobProperties.ShowMessageBox(Message.Format("Do you want to remove the selected job?"),
                                                   SingleInstance.AppTitle, MessageBoxType.Question, MessageBoxButtons.YesNo);
			}
			if ((result != DialogResult.Yes) && (showMessageBox))
			{
				return;
			}
			// Running or pending jobs need a second confirmation even when the first prompt was
			// skipped.
			if (JobStateHelper.IsRunningOrPending(tag.Status))
			{
				result = JobProperties.ShowMessageBox(Message.Format("The job is Running. Associated processes and files may not be cleaned up properly. Are you sure you want to remove this job?"),
						Message.Format("Error!"), MessageBoxType.Error, MessageBoxButtons.YesNo);
				// Only an explicit No cancels; any other result continues to removal.
				if (result == DialogResult.No)
				{
					return;
				}
			}

			List<JobViewItemTag> tags = new List<JobViewItemTag> { tag };
			AsyncJobActionTracker.InvokeAsyncJobAction(tags, AsyncJobAction.HardRelease);
		}

		// When the list view selection changes we need to start/stop refreshing JobLog on differnt items (active or not), show new progress and other things
		internal void ProcessSelectedIndexChanged()
		{
			var tag = SingleSelectedJobTag();
			if (tag != null)
			{
				ViewedJobId newSelectedJobId = tag.PersistableJobId;
				// Same job as before: no refresh and no watcher change, only the notification
				// below.
				if (newSelectedJobId == LastSelectedJobId)
				{
					// Nothing changed, only another item is selected!
					return;
				}

				// Otherwise our handler has been called in reaction to the user selecting an entirely different item.
				// Thus: need to refresh list view, etc.
				RefreshView();
				using (StatusBarManager.AddMessage("JobStatusView_SelectedIndexChanged", Message.Format("Refreshing job log..."), true))
				{
					LastSelectedJobId = newSelectedJobId;
					// Progress is cleared only when moving to a different job so the same job's
					// progress is not blanked.
					if (newSelectedJobId != DefaultJobId)
					{
						DefaultJobId = newSelectedJobId;
                        JobProperties.ClearProgress();
					}
					AsyncJobWatcher.WatchingJobId = DefaultJobId;
					if (AsyncJobWatcher.IsWatching)
					{
						// Wait on this thread before reading job status below in "ShowProgressForSelectedItem"
						// to give async job watcher a chance to record the new status
						Thread.Sleep(AsyncInfoGetter.LogQueryTimeout);
					}
					ShowProgressForSelectedItem();
				}
			}
			else
			{
				AsyncJobWatcher.WatchingJobId = ViewedJobId.Empty;
				LastSelectedJobId = ViewedJobId.Empty;
			}

			JobProperties.NotifySelectionChanged();
		}

		internal void NotifyPossibleSelectionChanged()
		{
			JobProperties.NotifySelectionChanged();
		}

		// Whenever a column header is clicked perform proper sorting
		internal void ProcessColumnHeaderClick(int columnIndex)
		{
			JobInformationHeader ordering = JobViewHelper.GetHeaderAtIndex(columnIndex);
			// A new column starts ascending; clicking the same column again flips the direction.
			if (OrderingHeader != ordering)
			{
				OrderingHeader = ordering;
				Ascending = true;
			}
			else
			{
				Ascending = !Ascending;
			}
			Sort(OrderingHeader, columnIndex, Ascending);
		}

		internal void ShowContextMenu(Point argsGlobalLocation)
		{
			JobViewItemTag tag = FirstSelectedJobTag();
			// No menu when nothing is selected.
			if (tag == null)
			{
				return;
			}
            if (JobProperties.CanRemoveJobs())
            {
			    _removeMenuItem.Visible = true;
			    _removeMenuItem.Enabled = CanDeleteSelectedJobs;
			}
			else
			{
				_removeMenuItem.Visible = false;
			}
			// Abort and Interrupt are always enabled or disabled together.
			_immediateCancelMenuItem.Enabled = _gracefulCancelMenuItem.Enabled = CanCancelSelectedJobs;
			_contextMenu.Show(argsGlobalLocation);
		}

		internal bool CanAddRow(JobViewItemTag jobTag)
		{
			// Row must pass both the properties view check and the state filter.
			return JobProperties.CanAddRow(jobTag) &&
			       CanAddRowBasedOnStatus(jobTag.Status);
		}

		private bool CanAddRowBasedOnStatus(JobState jobStatus)
		{
			switch (JobProperties.GetJobStateFilter())
			{
				case JobStateFilter.AllJobs:
					return true;
				case JobStateFilter.CompletedJobs:
					return JobStateHelper.IsFinished(jobStatus);
				case JobStateFilter.RunningJobs:
					return JobStateHelper.IsRunningOrPending(jobStatus);
				case JobStateFilter.QueuedJobs:
					return JobStateHelper.IsQueued(jobStatus);
				case JobStateFilter.FailedJobs:
					return JobStateHelper.IsFailed(jobStatus);
				case JobStateFilter.CancelledJobs:
					return JobStateHelper.IsCancelled(jobStatus);
				// An unknown filter value hides the row.
				default:
					return false;
			}
		}

		private bool CanCancelSelectedJobs
		{
			get
			{
				return JobMonitorHelper.CanCancelSelectedJobs(SelectedJobTags(), JobProperties.GetSelectedNodeTagDispatcherInformation());
			}
		}

		private void CancelSelectedJobs(bool immediate)
		{
			string errorMessage;
			JobViewItemTag tag = SingleSelectedJobTag();
			if (tag != null)
			{
				// Only the single-job path shows the error; in the multi-select loop refusals are
				// silent.
				if (JobMonitorHelper.CanCancelJob(tag, out errorMessage, null))
				{
					CancelSelectedJob(tag, immediate);
				}
				else if (errorMessage != null)
				{
					JobProperties.ShowMessageBox(errorMessage,
						Message.Format("Error!"),
						MessageBoxType.Error, MessageBoxButtons.OK);
				}
			}
			else if (SelectedJobsCount() > 1)
			{
				// Plural: this way will cancel all selected jobs for which it is possible
				string message = immediate ? Message.Format("Do you want to abort the selected jobs?") : Message.Format("Do you want to interrupt the selected jobs?");
				message += "\n\n" + Message.Format("Note: the request will be ignored for any job that is no longer running.");

				DialogResult dr = JobProperties.ShowMessageBox(message, SingleInstance.AppTitle, MessageBoxType.Question, MessageBoxButtons.YesNo);
				if (dr != DialogResult.Yes)
				{
					return;
				}
				foreach (JobViewItemTag selectedJobTag in SelectedJobTags())
				{
					if (JobMonitorHelper.CanCancelJob(selectedJobTag, out errorMessage, null))
					{
						CancelSelectedJob(selectedJobTag, immediate);
					}
				}
			}
		}

		private void CancelSelectedJob(JobViewItemTag tag, bool immediate)
		{
			try
			{
				// IMPORTANT: we are using Async methods on the Interaction Client. The reason is the default sync implementation
				// blocks until the eventual "abort conversation" succeeds or fails. The conversation is inserted in front
				// of a queue that potentially contains many other conversations, some of which can take a long time to complete
				// (e.g., the call to query job information). Using the sync methods could easily lead to many abort conversations
				// piling up. Even worse, this can even be a deadlock if the user aborts a job, and then clicks on 
				// the "Inspect Job->Refresh" button (which also uses this client). In that case, the "get job information" would
				// hold on to a lock and wait on the queue to be done, before submitting the "abort conversations". The "get job
				// information" will never finish, so the system is deadlocked.
				IInteractionClient client = JobMonitorHelper.ToInteractionClient(tag);
				if (immediate)
				{
					client.AbortAsync();
				}
				else
				{
					client.InterruptAsync();
				}
			}
			catch (System.Exception ex)
			{
				// Failures are traced, not shown, so one job failing does not stop the rest of the
				// loop.
				RsmAppHelper.TraceException(ex);
			}
		}

		private void item_MenuItemClick_Cancel(object sender, MenuItemClickEventArgs args)
		{
			// True means Abort, false means Interrupt.
			CancelSelectedJobs(sender == _immediateCancelMenuItem);
		}

		private void item_MenuItemClick_Remove(object sender, MenuItemClickEventArgs args)
		{
			RemoveSelectedJobs();
		}
	}
}
