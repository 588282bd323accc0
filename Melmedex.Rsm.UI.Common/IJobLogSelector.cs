/*
 * Contract for a view that gives the selected job id and state, queue name, log switches and
 * parent window or dialog, and starts report saving.
 */
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common
{
    public interface IJobLogSelector
    {
        string GetSelectedJobId();
        JobState GetSelectedJobStatus();
        void LaunchSaveReport();
        string QueueName { get; }

        bool IsMessageHighlightingEnabled { get; }
        bool IsLogViewEnabled { get; }

        Window ParentWindow { get; set; }
        Dialog ParentDialog { get; set; }
    }
}
