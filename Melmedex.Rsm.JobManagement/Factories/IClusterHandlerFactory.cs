/*
 * Produces a cluster handler for a given cluster type.
 */
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Factories
{
    internal interface IClusterHandlerFactory
    {
        IClusterHandler CreateClusterHandler(ClusterType type);
    }
}
