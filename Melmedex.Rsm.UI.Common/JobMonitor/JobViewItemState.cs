/*
 * Tells whether a job view item was unchanged, newly added, or updated.
 */
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    public enum JobViewItemState
    {
        Unchanged,
        New,
        Updated
    }
}
