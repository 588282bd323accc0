/*
 * Names asynchronous job actions; HardRelease is the only member.
 */
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    public enum AsyncJobAction
    {
        HardRelease
    }
}
