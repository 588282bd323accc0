/*
 * Decides whether the current user may cancel or delete jobs shown in the job monitor, from each
 * job's state, its persisted job information and its owner compared with the process's user and
 * domain names. The selection checks combine the single-job rules, with a refused cancel able to
 * veto the whole selection. A persisted job id string can also be turned back into a resumed
 * interaction client, and a test job can be run on a background worker that reports any failure in
 * a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	internal static class JobMonitorHelper
	{
		/// <summary>
		/// Read once at type initialization, so later changes to the environment are not seen.
		/// </summary>
		private static readonly string UserName = Environment.UserName;
		private static readonly string UserDomainName = Environment.UserDomainName;

		/// <summary>
		/// True only when at least one job can be cancelled and no job was refused with a message;
		/// jobs refused without a message, such as those in other states, do not block. An empty
		/// selection gives false.
		/// </summary>
		internal static bool CanCancelSelectedJobs(IEnumerable<JobViewItemTag> selectedItemTags,
												   DispatcherInformation dispInfo)
		{
			bool anyCanCancel = false;
			foreach (var tag in selectedItemTags)
			{
				string noCancelMsg;

				if (CanCancelJob(tag, out noCancelMsg, dispInfo))
					anyCanCancel = true;
				else if (noCancelMsg != null)
					return false;
			}
			return anyCanCancel;
		}

		/// <summary>
		/// Pending jobs can be cancelled only when no job information is attached. Running jobs
		/// need either no dispatcher information or an owner the caller can act as. Queued jobs can
		/// be cancelled only with job information. Any other state is refused with a null message.
		/// </summary>
		internal static bool CanCancelJob(JobViewItemTag tag, out string noCancelMsg, DispatcherInformation dispInfo = null)
		{
			noCancelMsg = null;

			if ( JobStateHelper.IsPending(tag.Status))
			{
				var jobInformation = tag.PersistableJobId.JobInformation;
				if (jobInformation != null)
				{
					noCancelMsg = Message.Format("Job in PendingInputs state can only be cancelled from the submitting process.");
					return false;
				}
				return true;
			}
			
			if (JobStateHelper.IsRunning(tag.Status))
			{
				if (dispInfo == null || CanActAsJobOwner(tag, dispInfo))
					return true;
				noCancelMsg = Message.Format("Job can only be cancelled by its owner.");
			}
				
			else if (JobStateHelper.IsQueued(tag.Status))
			{
				if ((tag.PersistableJobId.JobInformation) != null)
					return true;
				else
				{
					noCancelMsg = Message.Format("Job in Queued state can be deleted, but not cancelled.");
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Every selected job must be deletable; an empty selection gives false.
		/// </summary>
		internal static bool CanDeleteSelectedJobs(IEnumerable<JobViewItemTag> selectedItemTags,
												   DispatcherInformation dispInfo)
		{
			bool atLeastOneJobSelected = false;

			foreach (var tag in selectedItemTags)
			{
				atLeastOneJobSelected = true;
				if (!CanDeleteJob(tag, dispInfo))
					return false;
			}

			return atLeastOneJobSelected;
		}

		/// <summary>
		/// Running and queued jobs are never deletable; otherwise ownership decides.
		/// </summary>
		internal static bool CanDeleteJob(JobViewItemTag tag, DispatcherInformation dispInfo)
		{
			if (JobStateHelper.IsRunning(tag.Status))
				return false;

			if (JobStateHelper.IsQueued(tag.Status))
				return false;

			return CanActAsJobOwner(tag, dispInfo);
		}

		internal static bool CanActAsJobOwner(JobViewItemTag tag, DispatcherInformation dispInfo)
		{
			// An owner of "???\???" is treated as owned by anyone; a job of another user is
			// refused, with or without dispInfo.
			if (IsOwner(tag.Owner) || tag.Owner.Equals("???\\???", StringComparison.OrdinalIgnoreCase))
				return true;

			if (dispInfo == null)
				return false;

			return false;
		}
  
		internal static bool IsOwner(string ownerName)
		{
			if (string.IsNullOrEmpty(ownerName))
				return false;

			var qualifiedUserName = UserDomainName + "\\" + UserName;
			if (ownerName.Equals(UserName, StringComparison.OrdinalIgnoreCase) ||
				ownerName.Equals(qualifiedUserName, StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		}

		internal static IInteractionClient ToInteractionClient(JobViewItemTag tag)
		{
			return ToInteractionClient(tag.PersistableFormat);
		}

		/// <summary>
		/// Parses the persisted string with an automatic factory, then builds a factory from
		/// requirements derived from the parsed id and resumes the interaction through it.
		/// </summary>
		internal static IInteractionClient ToInteractionClient(string persistableFormat)
		{
        	var persistableId = InteractionFactory.CreateAuto().ParseId(persistableFormat);
        	return InteractionFactory.CreateAuto(Requirements.CreateAuto(persistableId)).ResumeInteraction(persistableId);
		}

        /// <summary>
        /// The test delegate runs on the worker's background thread with a new RSM testing client;
        /// the completion handler shows only the innermost exception's message and disposes the
        /// worker whether or not an error occurred.
        /// </summary>
        private static void DoSubmitTestJob(Action<ITestingClient> runTestAndWaitFunc, Window parent)
        {
            BackgroundWorker worker = new BackgroundWorker();

            // Asynchronously submit, and wait for job to run
            worker.DoWork += (sender, eventArg) => {

                ITestingClient testClient = SubmissionFactory.CreateRsm().CreateTestingClient();
                runTestAndWaitFunc(testClient);
            };

            // on job complete, show error, if any
            worker.RunWorkerCompleted += (sender, eventArg) => {
                if (eventArg.Error != null)
                {
                    // Don't show stack trace to user
                    Exception e = eventArg.Error;
                    while (e.InnerException != null)
                        e = e.InnerException;
                    UiHelper.ShowMessageBox(parent, e.Message, Message.Format("Error!"),
                        MessageBoxType.ExclamationCircle);
                }

                worker.Dispose();
            };

            // Start worker, to submit test job
            worker.RunWorkerAsync();
        }        
	}
}
