using System.Runtime.CompilerServices;
using Melmedex.Rsm.UI.Common.JobMonitor;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Simple class intended for use as a TreeNode's Tag object.
    /// It contains a node type discriminator to allow for proper
    /// assignment of images and context menus.
    /// </summary>
    internal class TreeNodeTag
    {
        /// <summary>
        /// Determines a node's display name given the node type.
        /// </summary>
        /// <param name="nodeType">Node type to determine name for.</param>
        /// <returns>The display name.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetNodeDisplayName(TreeNodeType nodeType)
        {
            // Only the group node types have a fixed name; all others get an empty string.
            switch (nodeType)
            {
                case TreeNodeType.Credentials:
                    return Message.Format("Credentials");
                case TreeNodeType.Settings:
                    return Message.Format("Settings");
                case TreeNodeType.ClusterConfigurations:
                    return Message.Format("Clusters");
                case TreeNodeType.ConfiguredQueues:
                    return Message.Format("Queues");
                default:
                    // An empty string, not null, so callers can use the result as display text
                    // directly.
                    return "";
            }
        }

        /// <summary>
        /// Determines a node's image given the node type.
        /// </summary>
        /// <param name="nodeType">Node type to determine image for.</param>
        /// <param name="disabled">Indicates whether the image is to indicate disabled queues
        /// or not.</param>
        /// <returns>The node image.</returns>
        public static Image GetNodeImage(TreeNodeType nodeType, bool disabled = false)
        {
            // Unlike GetNodeDisplayName, this also covers single cluster and queue nodes, and any
            // other type falls back to the queues group image.
            switch (nodeType)
            {
                case TreeNodeType.Credentials:
                    return SingleInstance.GetImage("RSM-Credential-16x16");
                case TreeNodeType.Settings:
                    return SingleInstance.GetImage("RSM-Settings-16x16");
                case TreeNodeType.ClusterConfigurations:
                    return SingleInstance.GetImage("RSM-Clusters-16x16");
                case TreeNodeType.ClusterConfiguration:
                    return SingleInstance.GetImage("RSM-Cluster-16x16");
                case TreeNodeType.ConfiguredQueue:
                    // The disabled flag only changes the image for ConfiguredQueue nodes.
                    string queueSwitch = disabled ? "-Disabled" : "";
                    return SingleInstance.GetImage("RSM-Queue" + queueSwitch + "-16x16");
                default:
                    return SingleInstance.GetImage("RSM-Queues-16x16");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeNodeTag"/> class.
        /// </summary>
        /// <param name="type">Type of tree node to be tagged.</param>
        /// <param name="name">Name of the configured object to which the node is related.</param>
        /// <param name="information">Additional information.</param>
        public TreeNodeTag(TreeNodeType type, string name, object information = null)
        {
            Type = type;
            Name = name;
            Information = information;
        }

        /// <summary>
        /// Gets the type of tree node.
        /// </summary>
        public TreeNodeType Type { get; private set; }

        /// <summary>
        /// Gets the configured object name such as the name of the queue in the
        /// queues configuration or the cluster name in the cluster configurations
        /// node.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets additional information depending in the context in which the tag
        /// is used.
        /// </summary>
        public object Information { get; set; }

        /// <summary>
        /// Convenience method to return the "information" object as a
        /// <see cref="DispatcherInformation"/> object.
        /// </summary>
        internal DispatcherInformation DispatcherInformation
        {
            // Yields null when Information holds some other type.
            get { return Information as DispatcherInformation; }
            set { Information = value; }
        }
    }
}
