/*
 * Describes a submitted job: its id and name, who owns it, when it was submitted, where it was
 * sent, and the client directory.
 */
using System;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// What is known about a submitted job.
    /// </summary>
    public interface IJobInformation
    {
        /// <summary>
        /// The id can be written out with ToPersistableFormat and compared with other ids through
        /// IEquatable.
        /// </summary>
        IPersistableId Id { get; }
        string Name { get; }
        string Owner { get; }
        DateTime SubmitTime { get; }
        string Queue { get; }
        string ClusterConfiguration { get; }
        string ClusterQueue { get; }
        string ClusterJobId { get; }
        string ClientDirectory { get; }
    }
}
