namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Provides external interface to get queue information
    /// </summary>
    public interface IQueueInformation
    {
        /// <summary>
        /// Name of the cluster queue.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Whether the queue takes jobs.
        /// </summary>
        bool Enabled { get; }
    }
}
