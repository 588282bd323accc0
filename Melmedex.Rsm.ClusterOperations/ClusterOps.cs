/*
 * Runs a named generic cluster operation and returns its outcome together with the strings the
 * operation collected. ClusterOps keeps one cluster-instance factory, either
 * Cluster.CreateInstance or one the caller supplies, and passes it into every GenericOperation it
 * builds.
 */
using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterOperations.Operations;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    public class ClusterOps
    {
        private readonly ClusterInstanceCreator _clusterInstanceCreator;
        
        public ClusterOps()
        {
            _clusterInstanceCreator = Cluster.CreateInstance;
        }

        public ClusterOps(ClusterInstanceCreator clusterFactory)
        {
            _clusterInstanceCreator = clusterFactory;
        }

        public Tuple<ClusterOperationResult, ReadOnlyCollection<string>> RunGenericOperation(ClusterInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle, string operationName)
        {
            using (var op = new GenericOperation(_clusterInstanceCreator, logger, operationName))
            {
                var result = op.DirectExecute(logger, jobInfo, handle);
                // The operation's Result is read inside the using block, so it is captured before
                // the operation is disposed.
                return new Tuple<ClusterOperationResult, ReadOnlyCollection<string>>(result, op.Result);
            }
        }
    }
}
