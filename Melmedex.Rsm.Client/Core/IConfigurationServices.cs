using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// Provides read and write access to the RSM configuration for creation of remote
    /// points, connections to clusters, and other miscellaneous configuration needs.
    /// </summary>
    public interface IConfigurationServices
    {
        /// <summary>
        /// Returns true of the current user or the user submitting the job is an administrator of the system
        /// </summary>
        /// <returns>True if the caller is an administrator</returns>
        bool IsCallerAdministrator();

        #region Configuration Read Operations

        /// <summary>
        /// Return the configured queues for a specific remote cluster connection
        /// </summary>
        /// <param name="clusterConfiguration">The cluster connection name</param>
        /// <returns></returns>
        ReadOnlyCollection<String> GetClusterQueues(String clusterConfiguration);

        /// <summary>
        /// Returns the value of an AppSetting app.config application configuration setting
        /// </summary>
        /// <param name="section">The application configuration element in which the AppSetting appears</param>
        /// <param name="name">The AppSetting key name.</param>
        /// <returns>The val of the decoded string. This returned value will</returns>
        /// <exception cref="System.ArgumentNullException">If the name parameter is null or invalid</exception>
        /// <exception cref="System.ArgumentException">If the name refers to an application setting that does not exist or cannot be located</exception>
        String GetAppSetting(String section, String name);

        /// <summary>
        /// A factory used to create job submission clients
        /// </summary>
        ISubmissionFactory SubmissionFactory { get; }

        /// <summary>
        /// A factory used to create clients used to interact with an existing job
        /// </summary>
        IInteractionFactory InteractionFactory { get; }
        #endregion

        #region Configuration Write Operations

        /// <summary>
        /// Waits for a cluster connection to become ready or unavailable
        /// </summary>
        /// <param name="clusterConfiguration"></param>
        void WaitForReady(String clusterConfiguration);

        /// <summary>
        /// Return all portal connections which have been created
        /// </summary>
        /// <returns>A list of portal connection names</returns>
        /// <exception cref="System.InvalidProgramException">This method can be used to iterate over the
        /// list of remote cluster connections to create configurations.</exception>
        ReadOnlyCollection<String> GetPortalConnectionNames();

        /// <summary>
        /// Returns all portal connection names for which a connection can be opened
        /// </summary>
        /// <returns></returns>
        ReadOnlyCollection<string> GetOpenPortalConnectionNames();

        /// <summary>
        /// Returns all portal connection names for which credentials are cached.
        /// </summary>
        /// <returns></returns>
        ReadOnlyCollection<string> GetPortalConnectionNamesWithCachedCredentials();

        /// <summary>
        /// Opens a handle on an exclusive connection (the default) or a persistent IP connection
        /// </summary>
        // ReSharper disable once InconsistentNaming
        IConnection OpenConnection();

        /// <summary>
        /// Return all existing remote workspaces on a portal
        /// </summary>
        /// <param name="connectionName">The name of the connection on which the query is conducted</param>
        /// <returns>A collection of workspace names</returns>
        ReadOnlyCollection<String> GetPortalWorkspaceNames(String connectionName);

        /// <summary>
        /// Creates a remote configuration point using a portal as the remote machine.
        /// </summary>
        /// <param name="name">A unique name for the portal configuration</param>
        /// <param name="url">The URL where the portal is running</param>
        /// <param name="overwrite">By default, this operation will throw an exception if the named configuration
        /// point already exists. You can force it to overwrite the old setting if you desire.</param>
        /// <exception cref="NullReferenceException">If name or url is null or empty</exception>
        /// <exception cref="System.ArgumentException">If name is already in use and overwrite is false</exception>
        /// <exception cref="Melmedex.Rsm.Utilities.XPlatformExceptions.InvalidUrlExceptionV1">The url uses a bad format</exception>
        void CreatePortalConfiguration(String name, String url, Boolean overwrite = false);

        /// <summary>
        /// Creates a remote configuration point using direct XML-RPC connectivity to an Melmedex
        /// Windows RSM server as the remote machine.
        /// </summary>
        /// <param name="name">A unique name for the XML-RPC configuration</param>
        /// <param name="url">The URL where the RSM Service is listening for XML-RPC</param>
        /// <param name="overwrite">By default, this operation will throw an exception if the named configuration
        /// point already exists. You can force it to overwrite the old setting if you desire.</param>
        /// <exception cref="NullReferenceException">If name or url is null or empty</exception>
        /// <exception cref="System.ArgumentException">If name is already in use and overwrite is false</exception>
        /// <exception cref="Melmedex.Rsm.Utilities.XPlatformExceptions.InvalidUrlExceptionV1">The url uses a bad format</exception>
        void CreateXmlRpcConfiguration(String name, String url, Boolean overwrite = false);

        /// <summary>
        /// Deletes a remote configuration point and any configured queue definitions which
        /// exist which are accessible via that remote point. This operation will also
        /// abort the connection to a remote machine if it is active.
        /// </summary>
        /// <param name="name">The remote configuration name</param>
        /// <exception cref="System.NullReferenceException">If the name of the remote configuration doesn't exist</exception>
        /// <exception cref="Melmedex.Rsm.Utilities.XPlatformExceptions.RsmLocalizedException">If the caller
        /// of the method is not an administrator of the client side RSM system, this method throws an
        /// error which tells the caller that is the case.</exception>
        void DeleteClusterConfiguration(String name);
        #endregion

        #region Cluster Configuration Data

        /// <summary>
        /// Returns a list of all configurations which HAVE BEEN CREATED on this system. Which does not mean they
        /// are currently connected. You can filter for only enabled connections as well
        /// </summary>
        /// <param name="enabledOnly">True to return only enabled connections, false to return them all</param>
        /// <returns>A collection of names</returns>
        /// <remarks>This method does not assert a connection. </remarks>
        ReadOnlyCollection<String> GetAllClusterConfigurations(Boolean enabledOnly);

        /// <summary>
        /// Returns all queues defined in a cluster configuration with a summary of the
        /// queue properties. It will return an empty collection if the cluster is unavailable.
        /// </summary>
        /// <param name="clusterConfiguration">The name of the cluster configuration
        /// in which the queue appears.</param>
        /// <returns>A collection of queue definitions</returns>
        ReadOnlyCollection<IQueueInformation> GetQueues(String clusterConfiguration);
        #endregion

        #region Configured Queue Functions

        /// <summary>
        /// Returns definitions for all queues which the RSM configuration contains. This only works
        /// for connections which can be asserted. It is a correlated view of the data in 
        /// GetQueues(clusterConfiguration) and GetClusterConfigurations(enabledOnly).
        /// </summary>
        /// <param name="onlyEnabled">True to return only external clusters which are actively connected</param>
        /// <returns>A collection of data structures describing configured queues</returns>
        ReadOnlyCollection<IConfiguredQueue> GetConfiguredQueues(Boolean onlyEnabled = true);
        #endregion
        #region Extended Configured Queue Functions

        /// <summary>
        /// Setting two cluster/queue combinations equal is true when the same node or nodes
        /// which exists in each queue are in both queues
        /// </summary>
        /// <param name="clusterConfiguration1">The first cluster configuration</param>
        /// <param name="queue1">The queue in the first cluster configuration</param>
        /// <param name="clusterConfiguration2">The second cluster configuration</param>
        /// <param name="queue2">The queue in the second cluster configuration</param>
        /// <returns>True if at least one node is shared between the two queues</returns>
        Boolean ShareComputeResource(String clusterConfiguration1, String queue1, String clusterConfiguration2, String queue2);

        /// <summary>
        /// True if the queue is available on the specified cluster configuration. This would mean the
        /// cluster in question exists with at least one compute node.
        /// </summary>
        /// <param name="clusterConfiguration">The cluster configuration</param>
        /// <param name="queue">The queue name</param>
        /// <returns>True if the queue is enabled</returns>
        Boolean IsQueueAvailable(String clusterConfiguration, string queue);

        /// <summary>
        /// True if the queue is enabled on the specified cluster configuration. (This simply means jobs can be
        /// submitted to it.) It does not imply that the queue is running or accepting jobs i.e. the queue may
        /// be "disabled".
        /// </summary>
        /// <param name="clusterConfiguration">The cluster configuration</param>
        /// <param name="queue">The queue name</param>
        /// <returns>True if the queue state is Enabled</returns>
        Boolean IsQueueEnabled(String clusterConfiguration, string queue);

        /// <summary>
        /// True if the queue exists and is reported as available
        /// </summary>
        /// <param name="configuredQueue">The name of the cluster configuration + : + queue name</param>
        /// <returns></returns>
        Boolean IsConfiguredQueueAvailable(string configuredQueue);

        /// <summary>
        /// True if the queue is enabled and therefore can accept jobs. This does not indicate that the queue
        /// is actually running or accepting jobs i.e. it may be in "Disabled" state.
        /// </summary>
        /// <param name="configuredQueue">The name of the cluster configuration + : + queue name</param>
        /// <returns></returns>
        Boolean IsConfiguredQueueEnabled(string configuredQueue);
        #endregion

        #region Job Destination Functions

        /// <summary>
        /// Returns true if the destination is a configured queue or an existing queue on
        /// an enabled cluster configuration.
        /// </summary>
        Boolean IsDestinationEnabled(JobDestinationDefinition destination);
        #endregion

        #region Compound Status Support
        /// <summary>
        /// Returns a connection's state and whether or not the cluster connection is ready to accept connections.
        /// </summary>
        /// <param name="clusterConfiguration">The client side cluster configuration</param>
        /// <returns>True if the connection state is connected or disconnecting</returns>
        /// <exception cref="System.NullReferenceException">If the name of the cluster configuration doesn't exist</exception>
        Boolean IsConfigurationActive(String clusterConfiguration);

        /// <summary>
        /// Returns a connection's state is connected and that the client side connection
        /// to the remote cluster is operational.
        /// </summary>
        /// <param name="clusterConfiguration">The client side cluster configuration</param>
        /// <returns>True if the connection is active and the cluster is operational</returns>
        /// <exception cref="System.NullReferenceException">If the name of the cluster configuration doesn't exist</exception>
        Boolean IsConfigurationReady(String clusterConfiguration);
        #endregion

        #region Batch Job Feature
        /// <summary>
        /// Takes persisted id strings, not IPersistableId objects, so a batch can be built from
        /// stored ids without resuming each job.
        /// </summary>
        IQueryStatusesAsyncResult QueryStatusesAsync(IEnumerable<String> persistedIds, Boolean shallowQuery);
        /// <summary>
        /// immediateRelease chooses whether the jobs are released at once.
        /// </summary>
        IBulkReleaseAsyncResult ReleaseJobsAsync(IEnumerable<String> persistedIds, Boolean immediateRelease);
        #endregion

        #region Job Support
        /// <summary>
        /// Call this before submission to check that a job name is acceptable.
        /// </summary>
        Boolean ValidateJobName(String jobName);
        #endregion

        #region Credential / Credential Cache Support
        /// <summary>
        /// One account and password are cached for every configured queue given. The password stays
        /// wrapped in SecureStringWrapper and is not passed as plain text.
        /// </summary>
        void CacheCredentials(IEnumerable<string> configuredQueues, String accountName, SecureStringWrapper password);
        /// <summary>
        /// Clears cached credentials by account name, so every queue that shares the account loses
        /// them together.
        /// </summary>
        void ClearCredentials(String accountName);
        /// <summary>
        /// launchUserProxy allows a user prompt while validating, and clearIfInvalid removes the
        /// cached entry when the check fails.
        /// </summary>
        Boolean ValidateCredentials(String configuredQueue, Boolean launchUserProxy, Boolean clearIfInvalid);
        /// <summary>
        /// Checks credentials for the destination of an existing job, given either as an id object
        /// or as its persisted string below.
        /// </summary>
        Boolean ValidateCredentials(IPersistableId jobId);
        Boolean ValidateCredentials(String persistedJobId);
        /// <summary>
        /// Returns the accounts with credentials for the given destination string.
        /// </summary>
        ReadOnlyCollection<String> GetCredentialsForDestination(String destination);
        #endregion
        #region File Transfer Support
        /// <summary>
        /// Reports whether the client directory must be transferred to the queue's side, rather
        /// than being used in place.
        /// </summary>
        Boolean IsFileTransferRequired(String configuredQueue, String clientDirectory);
        #endregion
    }
}
