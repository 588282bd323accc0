/*
 * Job lifecycle and lookup states, with Unknown as the default zero value.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum JobState
    {
        Unknown,
        New,
        Pending,
        Queued,
        Running,
        Finished,
        Failed,
        Cancelled,
        Downloading,
        NotFound,
        Retrieving
    }
}
