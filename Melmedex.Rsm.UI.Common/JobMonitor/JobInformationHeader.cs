/*
 * Identifies the columns of job information, from name and status to server, queue and list index.
 */
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    public enum JobInformationHeader
    {
        JobName,
        JobStatus,
        JobSubmittedDate,
        JobOwner,
        JobSpecificInfo,
        JobServer,
        JobQueue,
        JobListIndex
    }
}
