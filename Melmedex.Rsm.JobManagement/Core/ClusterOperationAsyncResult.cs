/*
 * Runs one named cluster operation in the background through AbstractAsyncResult. TaskOperation
 * decides between local and proxied interaction, has the factory build a runner, starts it, and
 * polls until it finishes, passing cancellation on to it. The outcome becomes a JobStatus that is
 * recorded through the history manager under the internal job id and returned as a
 * ClusterOperationResult. On an exception the job is marked Failed before a wrapped exception is
 * thrown, and SetComplete runs on every path.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// Non blocking call to asynchronous cluster operation
    /// </summary>
    internal class ClusterOperationAsyncResult : AbstractAsyncResult<IClusterResult>, IClusterOperationAsyncResult
    {
        /// <summary>
        /// Supplies the runner for the operation and the polling interval used while waiting for
        /// it.
        /// </summary>
        private readonly IJobInteractionFactory _interactionFactory;
        private readonly string _clusterOperationName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logPlaceHolderId"></param>
        /// <param name="environment"></param>
        /// <param name="clusterDefinition"></param>
        /// <param name="historyManager"></param>
        /// <param name="interactionFactory"></param>
        /// <param name="clusterOperationName"></param>
        public ClusterOperationAsyncResult(Id logPlaceHolderId, IDictionary<string, string> environment, ClusterDefinition clusterDefinition,
            IHistoryManager historyManager, IJobInteractionFactory interactionFactory, string clusterOperationName)
        {
            _interactionFactory = interactionFactory;
            _clusterOperationName = clusterOperationName;
            Environment = environment;
            ClusterDefinition = clusterDefinition;
            HistoryManager = historyManager;
            // The log placeholder id serves as the job id for every history update and for the
            // returned result.
            InternalJobId = logPlaceHolderId;
        }

        /// <summary>
        /// History manager
        /// </summary>
        protected IHistoryManager HistoryManager { get; private set; }

        /// <summary>
        /// List of environment variables
        /// </summary>
        protected IDictionary<string, string> Environment { get; private set; }

        /// <summary>
        /// Cluster defintion
        /// </summary>
        protected ClusterDefinition ClusterDefinition { get; private set; }

        /// <summary>
        /// Internal Job id
        /// </summary>
        protected Id InternalJobId { get; private set; }

        /// <summary>
        /// Task operation implementation
        /// </summary>
        /// <returns></returns>
        protected override IClusterResult TaskOperation()
        {
            // If an exception occurs before the cluster result arrives, this failed result is the
            // one passed to the wrapped exception, and its messages are the ones recorded.
            ClusterOperationResult result = new ClusterOperationResult{Failed = true, Success = false, JobId = InternalJobId};

            try
            {
                // Local interaction needs no proxy, so the port stays 0. Otherwise the user's
                // proxy port is looked up for this cluster and submit host.
                bool useLocalJobInteraction = ManagementUtilities.Utilities.UseLocalJobInteraction(ClusterDefinition.UseExternalProtocol, ClusterDefinition.SubmitHost);
                int proxyPort = useLocalJobInteraction ? 0 : ManagementUtilities.Utilities.GetUserProxyPort(InternalJobId, HistoryManager, ClusterDefinition.Name, ClusterDefinition.SubmitHost);

                IClusterResult clusterResult;

                // The runner is disposed once the wait loop has ended.
                using (var interacter = _interactionFactory.CreateClusterOperationRunner(proxyPort, ClusterDefinition, Environment, _clusterOperationName))
                {
                    IClusterOperationAsyncResult asyncResult = interacter.InvokeAsync();
                    // WaitUntilDone returns false after each timeout, so the loop checks for
                    // cancellation once per interval. After a cancel request the loop keeps
                    // waiting until the runner reports it is done.
                    while (!asyncResult.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out clusterResult))
                    {
                        if (CancellationTokenSource.IsCancellationRequested)
                        {
                            asyncResult.CancelAndWait();
                        }
                    }
                }

                // Success takes precedence, then cancellation. For example, Success false with
                // Cancelled true gives Aborted and sets Cancelled on the result, while false with
                // false gives Failed.
                JobStatus resultStatus = clusterResult.Success ? JobStatus.Finished : clusterResult.Cancelled ? JobStatus.Aborted : JobStatus.Failed;
                result = new ClusterOperationResult(clusterResult.OutputData)
                             {
                                 JobId = InternalJobId,
                                 Success = clusterResult.Success,
                                 Cancelled = resultStatus == JobStatus.Aborted
                             };
                // The messages are added before the history update so the recorded status carries
                // them.
                result.AddMessages(clusterResult.LogMessages);
                HistoryManager.UpdateStatus(InternalJobId, resultStatus, result.LogMessages);
            }
            catch (Exception ex)
            {
                var exOperation = JobManagement.Utilities.Utilities.CreateOperationException(Message.Format("Exception during cluster operation."), InternalJobId, result, ex);
                // If the failure happened after the real result was built, the cluster's messages
                // are recorded too; otherwise the pre-filled failed result supplies them.
                HistoryManager.UpdateStatus(InternalJobId, JobStatus.Failed, result.LogMessages);
                throw exOperation;
            }
            finally
            {
                // Running in finally means waiters are released whether the operation succeeds or
                // throws.
                SetComplete();
            }
            return result;
        }
    }
}
