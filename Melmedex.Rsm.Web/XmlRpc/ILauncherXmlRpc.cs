/*
 * Declares the XML-RPC methods a launcher endpoint answers; each XmlRpcMethod attribute fixes the
 * wire name, and every call returns one string that the caller deserializes. The credential
 * validator reaches a launcher at the target host and port, calls LaunchProxy first, and then
 * talks to the proxy URL it gets back.
 */
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.XmlRpc
{
    public interface ILauncherXmlRpc
    {
        [XmlRpcMethod("GetRsmVersion", Description = "Returns the internal RSM version number.")]
        [return: XmlRpcReturnValue(Description = "internal RSM version number")]
        string GetRsmVersion();

        /// <summary>
        /// Takes serialized ProxyLaunchData (the user name and password, in the credential
        /// validator) and returns a serialized WebResult whose data carries the ProxyUrl of the
        /// launched proxy.
        /// </summary>
        [XmlRpcMethod("LaunchProxy", Description = "Launch proxy process")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialize into result object")]
        string LaunchProxy(string proxyLaunchData);

        [XmlRpcMethod("LaunchServo", Description = "Launch data management process")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialize into result object")]
        string LaunchServo(string servoLaunchData);

        [XmlRpcMethod("GetClusterConfigurations", Description = "Returns a list of Cluster Configuration names.")]
        [return: XmlRpcReturnValue(Description = "Cluster Configuration names.")]
        string GetClusterConfigurations();

        /// <summary>
        /// GetClusterConfigurations returns names only; this variant adds details for each
        /// configuration.
        /// </summary>
        [XmlRpcMethod("GetClusterConfigurationsWithInformation", Description = "Returns Cluster Configurations with additional information.")]
        [return: XmlRpcReturnValue(Description = "List of Cluster Configurations objects.")]
        string GetClusterConfigurationsWithInformation();

        [XmlRpcMethod("GetQueues", Description = "Returns a list of queue names assigned to the Cluster Configuration.")]
        [return: XmlRpcReturnValue(Description = "List of Queue names.")]
        string GetQueues(string configurationName);

        [XmlRpcMethod("GetConfiguredQueues", Description = "Returns a list of the Configured Queues")]
        [return: XmlRpcReturnValue(Description = "List of Configured Queues.")]
        string GetConfiguredQueues();

        [XmlRpcMethod("GetClusterConfiguration", Description = "Get settings for a ClusterConfiguration.")]
        [return: XmlRpcReturnValue(Description = "Returns WebResult containing ClusterConfiguration object")]
        string GetClusterConfiguration(string clusterConfigurationName);
    }
}
