/*
 * Gives a log view the persistable id, queue name, state and report saving of one job, taken from
 * the interaction client passed in. The id is fixed at construction; the state starts as Unknown
 * and changes only through UpdateJobStatus. Message highlighting is one process-wide flag read
 * from the UI settings once.
 */
using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.UI.Common
{
    public class JobLogSelector : IJobLogSelector
    {
        public static bool LogMessageHighlighting
        {
            get;
            set;
        }

        /// <summary>
        /// Reads the LogView.MessageHighlighting UI setting with true passed as its default; every
        /// instance reports the same value.
        /// </summary>
        static JobLogSelector()
        {
            LogMessageHighlighting = DetermineMessageHighlighting();
        }
        
        public JobLogSelector(IInteractionClient interactionClient, string queueName = null)
        {
            ParentWindow = null;
            ParentDialog = null;
            // A null client, or one without the advanced interface, is stored as null: the job id
            // becomes an empty string, never null, and LaunchSaveReport does nothing.
            _interactionClient = interactionClient as IInteractionClientAdvanced;
            _persistableJobId = (_interactionClient != null) 
                ? _interactionClient.PersistableId.ToPersistableFormat()
                : String.Empty;
            _queueName = queueName;
            _jobState = JobState.Unknown;
        }

        public void UpdateJobStatus(JobState status)
        {
            _jobState = status;
        }

        public string GetSelectedJobId()
        {
            return _persistableJobId;
        }

        public JobState GetSelectedJobStatus()
        {
            return _jobState;
        }

        public void LaunchSaveReport()
        {
            if (_interactionClient == null) return;
            // A parent dialog, when set, takes precedence over the parent window.
            if (ParentDialog != null)
            {
                SaveJobReportDialog.PromptSaveReport(_interactionClient, ParentDialog);
            }
            else
            {
                SaveJobReportDialog.PromptSaveReport(_interactionClient, ParentWindow);
            }
        }

        public string QueueName { get { return _queueName; } }

        public bool IsMessageHighlightingEnabled { get { return LogMessageHighlighting; } }

        public bool IsLogViewEnabled { get { return true; } }

        public Melmedex.UI.Toolkit.Window ParentWindow { get; set; }

        public Melmedex.UI.Toolkit.Dialog ParentDialog { get; set; }

        private readonly IInteractionClientAdvanced _interactionClient;
        private readonly string _persistableJobId;
        private readonly string _queueName;
        /// <summary>
        /// Volatile, so a status written on one thread is seen by reads on another.
        /// </summary>
        private volatile JobState _jobState;

        private static bool DetermineMessageHighlighting()
        {
            return AppSettingsConfiguration.RsmUiSettings.TryGet("LogView.MessageHighlighting", true);
        }
    }
}
