/*
 * Dispatcher availability: unavailable, available, available without queue, or unknown.
 */
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    internal enum DispatcherStatus
    {
        Unavailable,
        Available,
        Available_NoQueue,
        Unknown
    }
}
