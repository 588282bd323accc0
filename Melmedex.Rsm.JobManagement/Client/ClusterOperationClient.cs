/*
 * Runs a named operation against a stored cluster configuration and keeps that run's history until
 * the client is disposed. RunOperationAsync loads the configuration and throws ArgumentException
 * if it is absent, then optionally validates it. It records a history entry whose id becomes
 * JobId, and starts and returns a ClusterOperationAsyncResult. GetJobLog and Dispose both act on
 * that JobId, so they refer to the most recent run and only make sense after RunOperationAsync.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Client
{
    public class ClusterOperationClient : IDisposable
    {
        #region Fields (2) 

        /// <summary>
        /// Cursor kept for the client's lifetime and passed to GetLog when only updates are
        /// requested; a fresh LogState is built for each full read instead.
        /// </summary>
        private readonly LogState _logState = new LogState();

        private bool _disposed;

        #endregion Fields 

        #region Constructors (1) 

        public ClusterOperationClient()
        {
            HistoryManager = new JobHistoryManager();
        }

        #endregion Constructors 

        #region Properties (2) 

        internal IHistoryManager HistoryManager { get; set; }

        protected Id JobId { get; private set; }

        #endregion Properties 

        #region Methods (4) 

        // Public Methods (3) 

        public JobLog GetJobLog(bool getUpdatesOnly)
        {
            // Get log - do not provide the file path
            LogState logState = getUpdatesOnly ? _logState : new LogState();
            // Before any RunOperationAsync call JobId is still null, and it is passed unchanged to
            // the history manager.
            return HistoryManager.GetLog(JobId, logState);
        }

        public IClusterOperationAsyncResult RunOperationAsync(
            string clusterConfigurationName, IDictionary<string, string> environment,
            string operationName, bool validateDefinition)
        {
            ClusterConfiguration clusterConfig;
            if (!ConfigurationManager.LoadConfiguration(clusterConfigurationName, out clusterConfig))
            {
                throw new ArgumentException(
                    SystemMessage.Format("ClusterConfiguration not found: {0}", clusterConfigurationName));
            }

            if(validateDefinition)
                ClusterConfiguration.Validate(clusterConfig, false);

            // Store a copy of the ClusterDefinition together with the history
            JobId = HistoryManager.CreateHistory(clusterConfig);

            // The operation is given this client's HistoryManager, so what it writes is what
            // GetJobLog later reads for the same JobId.
            var op = new ClusterOperationAsyncResult(JobId, environment, clusterConfig, HistoryManager, new DefaultInteractionFactory(), operationName);
            op.Start();

            return op;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected Methods (1) 

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            // Only the history of the current JobId is removed; a client that ran several
            // operations keeps no ids of the earlier runs. The finalizer-style path with disposing
            // false leaves _disposed unset.
            if (disposing)
            {
                // cleanup history
                HistoryManager.Remove(JobId);

                _disposed = true;
            }
        }

        #endregion Methods 
    }
}
