using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class contains event data when the job is released but has not been deleted from the
    /// RSM server.
    /// </summary>
    public class JobReleasedEventArgs : PersistableIdEventArgs
    {
        /// <summary>
        /// This constructor creates event data when a job is released but has not been deleted from the
        /// RSM server.
        /// </summary>
        /// <param name="jobId">Persistent identifier that allows synchronization across processes or machines.</param>
        public JobReleasedEventArgs(IPersistableId jobId)
            : base(jobId)
        {
        }
    }
}
