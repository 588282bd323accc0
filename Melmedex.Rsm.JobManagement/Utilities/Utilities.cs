/*
 * Shared helpers for job operations: a staging-directory test, a builder for job operation
 * exceptions that first moves log messages into the result, and a writer of messages to a job's
 * log.
 */
namespace Melmedex.Rsm.JobManagement.Utilities
{
    using Core;
    using ManagementUtilities;
    using ManagementUtilities.History;
    using ManagementUtilities.Jobs;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    internal class Utilities
    {
        #region Internal Methods

        /// <summary>
        /// True when InternalStagingDirectory is null, empty or whitespace.
        /// </summary>
        internal static bool IsClientDirectorySharedWithWorkingDirectory(ClusterConfiguration clusterConfig)
        {
            return String.IsNullOrWhiteSpace(clusterConfig.InternalStagingDirectory);
        }

        #endregion

        /// <summary>
        /// Fills result and returns the exception without throwing it, so the caller must throw.
        /// Cluster log messages come first, taken from a ClusterInteractionException itself or from
        /// one found inside an AggregateException. The error messages and a diagnostic full trace
        /// follow.
        /// </summary>
        internal static JobOperationException CreateOperationException(string message, Id jobId, OperationResult result, Exception originalException)
        {
            var clusterInteractionException = originalException as ClusterInteractionException;
            if (clusterInteractionException != null)
            {
                result.AddMessages(clusterInteractionException.LogMessages);
            }
            else
            {
                var aggException = originalException as AggregateException;
                ClusterInteractionException foundException;
                if (aggException != null && aggException.Contains(out foundException))
                {
                    result.AddMessages(foundException.LogMessages);
                }
            }

            result.AddMessages(LogMessageType.Error, originalException.Messages());
            result.AddMessage(LogMessageType.Diagnostic, originalException.FullExceptionTrace());
            return new JobOperationException(jobId, message, originalException);
        }

        /// <summary>
        /// Adds messages to the log file of the job with the specified id.
        /// </summary>
        /// <param name="logMessages">The messages that are added to the log file.</param>
        internal static void UpdateJobLog(IHistoryManager jobHistoryManager, Id jobId, IEnumerable<ILogMessage> logMessages)
        {
            // Only the manager is checked here; jobId and logMessages go to UpdateLog as given.
            if (jobHistoryManager == null)
            {
                throw new ArgumentNullException("jobHistoryManager");
            }

            jobHistoryManager.UpdateLog(jobId, logMessages);
        }
    }
}
