/*
 * Turns failure callbacks from the external operations of a top-level cluster command into error
 * entries in the cluster operations log. Both callbacks log with the RSM source and code 60000;
 * one names the failed operation, and the other also lists the expected output variables missing
 * from that operation's results.
 */
using System.Linq;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    /// <summary>
    /// Logs errors reported by external operations of a top level cluster command.
    /// </summary>
    class GenericClusterErrorNotifications : ITopLevelCommandErrorNotificationCallbacks
    {
        private readonly IClusterOperationsLogger _logger;

        public GenericClusterErrorNotifications(IClusterOperationsLogger logger)
        {
            _logger = logger;
        }

        public void ExternalOperationFailed(IExternalOperationData operationData, IExternalOperationResults operationResults)
        {
            _logger.AddMessage(LogMessageType.Error,
                LogMessageSource.RSM,
                60000,
                Message.Format(
                    @"External operation: '{0}' has failed.  This may or may not become a fatal error",
                    operationData.DisplayName)
                );
        }

        public void ExternalOperationHasIncorrectOutputs(IExternalOperationData operationData, IExternalOperationResults operationResults )
        {
            // Keeps the order of ExpectedOutputVariables: expected A, B, C with only B in the
            // results gives "A,C", and an empty string when all are present.
            string missingOutputs = string.Join(",", operationData.ExpectedOutputVariables.Where(x => !(operationResults.OutputVariables.ContainsKey(x))));

            _logger.AddMessage(LogMessageType.Error,
                LogMessageSource.RSM,
                60000,
                Message.Format(
                    @"External operation: '{0}' did not define all required outputs.  Missing outputs were : {1}",
                    operationData.DisplayName, missingOutputs));
        }
    }
}
