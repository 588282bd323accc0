/*
 * Shared base for the job clients: it holds the credentials, the configuration directory, the
 * history manager and the two factories that subclasses hand to their asynchronous operations, and
 * it implements the read-only queries of IJobClient. Most queries check the id and that
 * JobHistoryManager is set, then delegate to the history manager. Queue lookups instead build a
 * ConfigurationManager over ConfigurationStorageDirectory. LoginRequired answers true when the
 * cluster's submit host is not the local machine. FileHandlerFactory and JobInteractionFactory are
 * not assigned in this class, so they stay null until something sets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Utilities;
using NetworkUtilities = Melmedex.Rsm.JobManagement.Utilities.NetworkUtilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Client
{
    public class JobClientBase : IJobClient
    {
        /// <summary>
        /// Creates the credentials and history manager every client needs; the factories are left
        /// null here.
        /// </summary>
        protected JobClientBase()
        {
            Credentials = new Credentials();
            JobHistoryManager = new JobHistoryManager();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the history manager still exists. The
        /// directory is read only by the queue lookups.
        /// </summary>
        protected JobClientBase(string configurationDirectory) : this()
        {
            ConfigurationStorageDirectory = configurationDirectory;
        }

        internal string ConfigurationStorageDirectory { get; set; }
        public Credentials Credentials { get; set; }
        internal IFileHandlerFactory FileHandlerFactory { get; set; }
        internal IJobInteractionFactory JobInteractionFactory { get; set; }
        internal IJobHistoryManager JobHistoryManager { get; set; }

        #region IJobClient Implementation

        public bool LoginRequired(JobDefinition jobDefinition)
        {
            if (jobDefinition == null)
                throw new ArgumentNullException("jobDefinition");
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            ClusterConfiguration clusterConfig;
            // For a definition that has not been created yet, the configuration currently saved
            // under its name is loaded; an unknown name throws ArgumentException.
            if (!ConfigurationManager.LoadConfiguration(jobDefinition.ClusterConfigurationName, out clusterConfig))
                throw new ArgumentException(Message.Format("ClusterConfiguration not found"));
            return !NetworkUtilities.IsLocalMachine(clusterConfig.SubmitHost);
        }


        /// <exception cref="ArgumentException"><c>ArgumentException</c>.</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        public bool LoginRequired(Id jobId)
        {
            if (jobId == null || String.IsNullOrEmpty(jobId.InternalId))
                throw new ArgumentException("jobId is null or empty");
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            // For an existing job the configuration attached to its stored definition is used
            // rather than the one currently saved under that name, so a definition without that
            // attached configuration is an error.
            JobDefinition jobDefinition = GetJobDefinition(jobId);
            if (jobDefinition.ClusterConfiguration == null)
                throw new InvalidOperationException(Message.Format("ClusterConfiguration snapshot not defined"));
            return !NetworkUtilities.IsLocalMachine(jobDefinition.ClusterConfiguration.SubmitHost);
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or empty.</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        /// <exception cref="JobNotFoundException">JobNotFoundException</exception>
        public JobDefinition GetJobDefinition(Id jobId)
        {
            if (jobId == null || String.IsNullOrEmpty(jobId.InternalId))
                throw new ArgumentException("jobId is null or empty");
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            // A missing file or directory in the history both become JobNotFoundException with the
            // original as inner exception; any other exception passes through unchanged.
            try
            {
                return JobHistoryManager.GetJobDefinition(jobId);
            }
            catch (FileNotFoundException e)
            {
                throw new JobNotFoundException(jobId,
                    Message.Format("JobDefinition not found"),
                    e);
            }
            catch (DirectoryNotFoundException e)
            {
                throw new JobNotFoundException(jobId,
                    Message.Format("JobDefinition not found"),
                    e);
            }
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or empty.</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        public string GetRealId(Id jobId)
        {
            if (jobId == null || String.IsNullOrEmpty(jobId.InternalId))
                throw new ArgumentException("jobId is null or empty");
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            // The history manager may return an id whose RealId has been filled in since the
            // caller's copy was made; a null or empty RealId is returned as an empty string.
            Id id = JobHistoryManager.UpdateJobIdIfNeeded(jobId);
            return !String.IsNullOrEmpty(id.RealId) ? id.RealId : "";
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or empty.</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        public JobLog GetJobLog(Id jobId, LogState logState)
        {
            if (jobId == null || String.IsNullOrEmpty(jobId.InternalId))
                throw new ArgumentException("jobId is null or empty");
            if (logState == null)
                throw new ArgumentNullException("logState");
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            // The caller's logState decides which part of the log is returned; this method keeps
            // no cursor of its own.
            return JobHistoryManager.GetLog(jobId, logState);
        }

        /// <exception cref="ArgumentNullException"><c>queueName</c> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException"><c>queueName</c> was not found.</exception>
        public Queue GetQueue(string queueName)
        {
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            // An empty name is reported as ArgumentNullException too, the same as null.
            if (String.IsNullOrEmpty(queueName))
                throw new ArgumentNullException("queueName");
            // A new ConfigurationManager is built on every call; with the parameterless
            // constructor ConfigurationStorageDirectory is null.
            var cm = new ConfigurationManager(ConfigurationStorageDirectory);
            Queue queue;
            if (cm.TryGetQueue(queueName, out queue))
                return queue;
            throw new ArgumentException((
                Message.Format("Queue not found: {0}", queueName)));
        }

        /// <summary>
        /// Unlike GetQueue, this neither checks the history manager nor rejects an empty name; any
        /// name the configuration does not hold gives ArgumentException.
        /// </summary>
        public void GetQueueDetails(string queueName, out string clusterConfigurationName, out string clusterQueueName)
        {
            var cm = new ConfigurationManager(ConfigurationStorageDirectory);
            Queue queue;
            if (!cm.TryGetQueue(queueName, out queue))
                throw new ArgumentException((
                    Message.Format("Queue not found: {0}", queueName)));

            clusterConfigurationName = queue.ClusterConfigurationName;
            clusterQueueName = queue.ClusterQueueName;
        }


        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        public ReadOnlyCollection<Id> GetAllJobs()
        {
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            return JobHistoryManager.AllJobs;
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or empty.</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        public void AddLogMessages(Id jobId, LogMessageType msgType, IEnumerable<string> messages)
        {
            if (JobHistoryManager == null)
                throw new InvalidOperationException(Message.Format("JobHistory object not defined"));

            // Each text becomes one LogMessage with Client as source and 0 as its numeric
            // argument. The one-element array only types it as ILogMessage, so the list keeps one
            // entry per input string in input order. A null messages sequence makes the query
            // throw ArgumentNullException.
            List<ILogMessage> logMsgLst =
                (from msg in messages from ILogMessage logMsg in new[] { new LogMessage(msgType, LogMessageSource.Client, 0, msg) } select logMsg).ToList();

            // jobId is not validated here and is passed on as given.
            Utilities.Utilities.UpdateJobLog(JobHistoryManager, jobId, logMsgLst);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Client-side ids must carry an internal id and no cluster id. Every operation that takes
        /// a single id in the derived clients calls this before building its async result.
        /// </summary>
        protected static void ValidateClientJobId(Id jobId)
        {
            if (jobId == null || String.IsNullOrEmpty(jobId.InternalId))
                throw new ArgumentException("jobId is null or empty");
            if (!String.IsNullOrEmpty(jobId.RealId))
                throw new ArgumentException("Client JobId should not have Cluster ID");
        }

        #endregion Helper methods
    }
}
