/*
 * Runs a named cluster operation on a background task and acts as its own async result.
 * InvokeAsync starts AsyncTask and returns this instance. The base class then calls
 * PerformClusterInteraction, which gets a handler for the configured cluster type and gives it the
 * cluster definition, the copied environment, the task's wait handle and the operation name.
 */
using System.Collections.Generic;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.JobManagement.Client;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// Implementation of IClusterOperationRunner interface
    /// </summary>
    public class ClusterOperationRunner : AbstractClusterInteracter<IClusterOperationAsyncResult,IClusterResult>,
        IClusterOperationAsyncResult
    {
        private readonly string _clusterOperationName;
        private readonly ClusterDefinition _clusterConfig;
        private readonly IDictionary<string, string> _environment;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="environment"></param>
        /// <param name="clusterOperationName"></param>
        public ClusterOperationRunner(ClusterDefinition config, IEnumerable<KeyValuePair<string, string>> environment, string clusterOperationName)
        {
            _clusterOperationName = clusterOperationName;
            _clusterConfig = config;
            // The environment is copied into a new dictionary, so later changes by the caller have
            // no effect here. A duplicate key makes Add throw, and a null sequence fails in the
            // foreach.
            _environment = new Dictionary<string, string>();
            foreach (var kvp in environment)
            {
                _environment.Add(kvp);
            }
            ProcessActivityTracker.Touch();
        }

        /// <summary>
        /// Invoke the  cluster operation asynchronously
        /// </summary>
        /// <returns></returns>
        public sealed override IClusterOperationAsyncResult InvokeAsync()
        {
            // The caller receives this same object and waits on it or cancels it through it.
            AsyncTask.Start();
            return this;
        }

        /// <summary>
        /// Perform the cluster interaction
        /// </summary>
        /// <returns></returns>
        protected override IClusterResult PerformClusterInteraction()
        {
            // The handler is chosen only by the cluster type in the stored definition.
            IClusterHandler handler = ClusterHandlerFactory.CreateClusterHandler(_clusterConfig.ClusterType);
            return handler.RunClusterOperation(_clusterConfig, _environment, AsyncTask.WaitHandle, _clusterOperationName);
        }
    }
}
