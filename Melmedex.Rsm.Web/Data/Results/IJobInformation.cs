/*
 * Read-only job record: ids, name, owner, submit time, configured queue, cluster configuration and
 * queue, client directory and cluster-side id.
 */
using System;

namespace Melmedex.Rsm.Web.Data.Results
{
    public interface IJobInformation
    {
        IWebJobId JobId { get; }
        string Name { get; }
        string Owner { get; }
        DateTime SubmitTime { get; }
        string ConfiguredQueue { get; }
        string ClusterConfiguration { get; }
        string ClusterQueue { get; }
        string ClientDirectory { get; }
        string ClusterJobId { get; }
    }
}
