/*
 * Chooses NoClusterHandler for ClusterType.NONE and ClusterHandler for every other cluster type.
 */
namespace Melmedex.Rsm.JobManagement.Factories
{
    using Core;
    using Melmedex.Rsm.Utilities;

    internal class DefaultClusterHandlerFactory : IClusterHandlerFactory
    {
        public IClusterHandler CreateClusterHandler(ClusterType type) => type == ClusterType.NONE ? new NoClusterHandler() : new ClusterHandler();
    }
}
