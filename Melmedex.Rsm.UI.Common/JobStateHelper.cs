/*
 * Translates job status into display terms. ToJobState collapses the flags of an
 * IJobStatusAdvanced into one JobState. The other methods turn a JobState into localized text, a
 * 16x16 status image, or yes/no groupings. The methods keep no state and can be called in any
 * order, and the image choice is built on the same predicates callers use.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.UI.Toolkit;
using System.Runtime.CompilerServices;

namespace Melmedex.Rsm.UI.Common
{
    internal static class JobStateHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LocalalizeJobState(JobState status)
        {
            // Each known state maps to a message key passed to Message.Format. Retrieving returns
            // a fixed ellipsis that is not localized. Any state without a case here, such as
            // NotFound from ToJobState, falls to the default and shows the Unknown message.
            switch (status)
            {
                case JobState.New:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("New");
                case JobState.Running:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Running");
                case JobState.Pending:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("PendingInputs");
                case JobState.Cancelled:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Cancelled");
                case JobState.Downloading:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Downloading");
                case JobState.Failed:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Failed");
                case JobState.Queued:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Queued");
                case JobState.Finished:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Finished");
                case JobState.Retrieving:
                    return "...";
                default:
                    return Melmedex.Rsm.Utilities.Locale.Message.Format("Unknown");
            }
        }

        /// <summary>
        /// The checks run in a fixed order, so the first true flag wins. A status that is both
        /// Aborted and Failed yields Cancelled, and one that is Successful and still Running yields
        /// Finished. Reordering these tests changes the result for any status with several flags
        /// set.
        /// </summary>
        internal static JobState ToJobState(IJobStatusAdvanced status)
        {
            // A null status is reported as Retrieving, which LocalalizeJobState shows as an
            // ellipsis.
            if (status == null)
            {
                return JobState.Retrieving;
            }
            if (!status.Exists)
            {
                return JobState.NotFound;
            }
            if (status.Aborted)
            {
                return JobState.Cancelled;
            }
            if (status.Successful)
            {
                return JobState.Finished;
            }
            if (status.Failed)
            {
                return JobState.Failed;
            }
            if (status.Queued)
            {
                return JobState.Queued;
            }
            if (status.Pending)
            {
                return JobState.Pending;
            }
            if (status.Running)
            {
                return JobState.Running;
            }

            // Reached when the status exists but none of the tested flags is set.
            return JobState.Unknown;
        }

        /// <summary>
        /// Picks an image through the Is* predicates, so Downloading shares the running icon. The
        /// released flag only selects a variant for the three end states Finished, Failed and
        /// Cancelled. Retrieving, NotFound and Unknown match no branch and get null, so callers
        /// must cope with a missing image.
        /// </summary>
        public static Image GetJobStatusImage(JobState status, bool released)
        {
            if (IsRunning(status))
            {
                return SingleInstance.GetImage("RSM-JobStatusRunning-16x16");
            }
            if (IsQueued(status))
            {
                return SingleInstance.GetImage("RSM-JobStatusQueued-16x16");
            }
            if (IsPending(status))
            {
                return SingleInstance.GetImage("RSM-JobStatusPending-16x16");
            }
            if (IsFinished(status))
            {
                return released ? SingleInstance.GetImage("RSM-JobStatusFinishedReleased-16x16") :
                    SingleInstance.GetImage("RSM-JobStatusFinished-16x16");
            }
            if (IsFailed(status))
            {
                return released ? SingleInstance.GetImage("RSM-JobStatusFailedReleased-16x16") :
                    SingleInstance.GetImage("RSM-JobStatusFailed-16x16");
            }
            if (IsCancelled(status))
            {
                return released ? SingleInstance.GetImage("RSM-JobStatusCancelledReleased-16x16") :
                    SingleInstance.GetImage("RSM-JobStatusCancelled-16x16");
            }
            if (status == JobState.New)
            {
                return SingleInstance.GetImage("RSM-JobStatusNew-16x16");
            }

            return null;
        }

        public static bool IsPending(JobState status)
        {
            return status == JobState.Pending;
        }

        public static bool IsFinished(JobState status)
        {
            return status == JobState.Finished;
        }

        /// <summary>
        /// Unlike IsRunning, this also counts Pending, while Queued and New are not included.
        /// </summary>
        public static bool IsRunningOrPending(JobState status)
        {
            switch (status)
            {
                case JobState.Running:
                case JobState.Downloading:
                case JobState.Pending:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsRunning(JobState status)
        {
            return status == JobState.Running || status == JobState.Downloading;
        }

        public static bool IsQueued(JobState status)
        {
            return status == JobState.Queued;
        }

        public static bool IsFailed(JobState status)
        {
            return status == JobState.Failed;
        }

        public static bool IsCancelled(JobState status)
        {
            return status == JobState.Cancelled;
        }

        /// <summary>
        /// True for the three end states that have released image variants, while Retrieving,
        /// NotFound and Unknown count as not completed.
        /// </summary>
        public static bool IsCompleted(JobState status)
        {
            switch (status)
            {
                case JobState.Finished:
                case JobState.Cancelled:
                case JobState.Failed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
