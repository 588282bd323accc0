/*
 * Creates the objects that submit jobs, get their status, stop, inquire, finalize and release
 * them, or run cluster operations. Each factory method builds the object in process when the port
 * is zero. Otherwise it activates the object through remoting on the submit host, passing its
 * constructor arguments as an array. The static constructor sets up the client TCP remoting
 * channel before any activation. Activation failures surface as RemotingException, which
 * TerminateAsyncResult catches.
 */
namespace Melmedex.Rsm.JobManagement.Factories
{
    using Core;
    using ManagementUtilities;
    using ManagementUtilities.Jobs;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Melmedex.Rsm.Utilities.Remoting;
    using Client;
    using Melmedex.Rsm.Utilities;

    internal class DefaultInteractionFactory : IJobInteractionFactory
    {
        /// <summary>
        /// Logs the request, then activates T from the JobManagementService endpoint at
        /// submitHost:port. A zero port or a null object throws RemotingException instead of
        /// returning null, so callers get either a usable object or an exception.
        /// </summary>
        private static T ActivateRemoteObject<T>(int port, string submitHost, object[] constructorArgs, bool logErrors = true) where T : class, IOptimizedRemotingObject
        {
            LogService.Log(LogLevel.Debug, String.Format(CultureInfo.InvariantCulture, "Creating {2} on {0}:{1}", submitHost, port, typeof(T)));
            if (port == 0)
            {
                throw new System.Runtime.Remoting.RemotingException(String.Format(CultureInfo.InvariantCulture, "Attempt to create object {0} but port is zero", typeof(T)));
            }

            var remoteObject = RemotingUtilities.ActivateRemoteObject<T>("JobManagementService", constructorArgs, submitHost, port, logErrors);
            if (remoteObject == null)
            {
                throw new System.Runtime.Remoting.RemotingException(String.Format(CultureInfo.InvariantCulture, "Object {0} not created at {1}:{2}", typeof(T), submitHost, port));
            }
            return remoteObject;
        }

        #region IJobInteractionFactory Implementation

        /// <summary>
        /// Runs once, before the type is first used, and configures TCP remoting with port argument
        /// zero under the name JobManagementClient.
        /// </summary>
        static DefaultInteractionFactory()
        {
            RemotingUtilities.ConfigureRemotingTcp(0, "JobManagementClient");
        }

        /// <summary>
        /// The client-side timeout when polling the proxy uri for completion of asynchronous results.
        /// </summary>
        public int AsyncResultPollingTimeoutMs { get { return GlobalProperties.GetAppSetting<int>("AsyncResultPollingTimeoutMs"); } }

        /// <summary>
        /// The jobId is not used. Remote activation targets the host in jobDefinition's cluster
        /// configuration, while config is passed as a constructor argument.
        /// </summary>
        public IOperationInteracter<ISubmitAsyncResult> CreateSubmitter(int port, Id jobId, JobDefinition jobDefinition, ClusterConfiguration config)
        {
            if (port == 0) //direct call to JobSubmitter
            {
                return new JobSubmitter(jobDefinition, config);
            }
            // The remote arguments keep the same order as the local constructor call above; this
            // holds in every factory method here.
            object[] args = { jobDefinition, config };
            return ActivateRemoteObject<JobSubmitter>(port, jobDefinition.ClusterConfiguration.SubmitHost, args);
        }

        /// <summary>
        /// Status getters take the cluster configuration from the job definition itself, on both
        /// paths.
        /// </summary>
        public IOperationInteracter<IStatusAsyncResult> CreateStatusGetter(int port, Id jobId, JobDefinition jobDefinition)
        {
            if (port == 0) //direct call to JobStatusGetter
            {
                return new JobStatusGetter(jobId, jobDefinition, jobDefinition.ClusterConfiguration);
            }

            object[] args = { jobId, jobDefinition, jobDefinition.ClusterConfiguration };
            return ActivateRemoteObject<JobStatusGetter>(port, jobDefinition.ClusterConfiguration.SubmitHost, args);
        }

        /// <summary>
        /// TerminateAsyncResult uses this method; the terminate type is the second argument on both
        /// paths.
        /// </summary>
        public IOperationInteracter<ITerminateAsyncResult> CreateStopper(int port, Id jobId, JobDefinition jobDefinition, TerminateType terminateType)
        {
            if (port == 0) //direct call to JobStopper
            {
                return new JobStopper(jobId, terminateType, jobDefinition, jobDefinition.ClusterConfiguration);
            }

            object[] args = { jobId, terminateType, jobDefinition, jobDefinition.ClusterConfiguration };
            return ActivateRemoteObject<JobStopper>(port, jobDefinition.ClusterConfiguration.SubmitHost, args);
        }

        /// <summary>
        /// tagsOrNames is passed through unchanged, in the same position, on both paths.
        /// </summary>
        public IOperationInteracter<IInquireAsyncResult> CreateInquirer(int port, Id jobId, JobDefinition jobDefinition, InquireType inquireType, IEnumerable<string> tagsOrNames)
        {
            if (port == 0) //direct call to JobInquirer
            {
                return new JobInquirer(jobId, inquireType, tagsOrNames, jobDefinition, jobDefinition.ClusterConfiguration);
            }
            object[] args = { jobId, inquireType, tagsOrNames, jobDefinition, jobDefinition.ClusterConfiguration };
            return ActivateRemoteObject<JobInquirer>(port, jobDefinition.ClusterConfiguration.SubmitHost, args);
        }

        public IOperationInteracter<IFinalizeAsyncResult> CreateFinalizer(int port, Id jobId, JobDefinition jobDefinition, IEnumerable<string> tags)
        {
            if (port == 0) //direct call to JobFinalizer
            {
                return new JobFinalizer(jobId, tags, jobDefinition, jobDefinition.ClusterConfiguration);
            }
            object[] args = { jobId, tags, jobDefinition, jobDefinition.ClusterConfiguration };
            return ActivateRemoteObject<JobFinalizer>(port, jobDefinition.ClusterConfiguration.SubmitHost, args);
        }

        /// <summary>
        /// hardRelease is the last constructor argument on both paths.
        /// </summary>
        public IOperationInteracter<IReleaseAsyncResult> CreateReleaser(int port, Id jobId, JobDefinition jobDefinition, bool hardRelease)
        {
            if (port == 0) //direct call to JobReleaser
            {
                return new JobReleaser(jobId, jobDefinition, jobDefinition.ClusterConfiguration, hardRelease);
            }
            object[] args = { jobId, jobDefinition, jobDefinition.ClusterConfiguration, hardRelease };
            return ActivateRemoteObject<JobReleaser>(port, jobDefinition.ClusterConfiguration.SubmitHost, args);
        }

        /// <summary>
        /// This is the only method not tied to a job, so the host comes from the cluster
        /// definition.
        /// </summary>
        public IOperationInteracter<IClusterOperationAsyncResult> CreateClusterOperationRunner(int port, ClusterDefinition clusterDefinition, IDictionary<string, string> environment, string clusterOperationName)
        {
            if (port == 0) //direct call to ClusterOperationRunner
            {
                return new ClusterOperationRunner(clusterDefinition, environment, clusterOperationName);
            }
            // The remote path sends the environment as a list of key-value pairs, while the local
            // path passes the dictionary itself. A null environment throws ArgumentNullException
            // from ToList.
            var environmentEntries = environment.ToList();
            object[] args = { clusterDefinition, environmentEntries, clusterOperationName };
            return ActivateRemoteObject<ClusterOperationRunner>(port, clusterDefinition.SubmitHost, args);
        }

        #endregion
    }
}
