namespace Melmedex.Rsm.Client.Core.Data
{
    /// <summary>
    /// A configured (client-side named) queue and the cluster configuration and queue it maps to.
    /// </summary>
    public interface IConfiguredQueue
    {
        string Name { get; }
        bool Enabled { get; }
        string ClusterConfigurationName { get; }
        string QueueName { get; }
        string Type { get; }
    }
}
