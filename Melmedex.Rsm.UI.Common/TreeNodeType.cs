/*
 * Kinds of node in the configuration tree, from credentials and settings to cluster
 * configurations, queues and dispatcher.
 */
namespace Melmedex.Rsm.UI.Common
{
    internal enum TreeNodeType
    {
        None,
        Credentials,
        Settings,
        ClusterConfigurations,
        ClusterConfiguration,
        ConfiguredQueues,
        ConfiguredQueue,
        Dispatcher
    }
}
