/*
 * Provides the shared base for configuration services. Public methods call protected Do* hooks
 * that derived classes supply, copy the result into a list, sort it and return it read-only. Queue
 * lists sort by name with ordinal comparison, while plain name lists use the default string
 * comparer. The interaction factory handed out publicly is an AutoInteractionFactory built from
 * the client requirements, and the factory passed to the constructor is kept for
 * RealArchitectureInteractionFactory. Many portal, credential and configuration-editing members
 * throw NotImplementedException or NotSupportedException here, leaving derived classes to override
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Common
{
	/// <summary>
	/// Public list methods sort what the Do* hooks return, so derived classes may yield items in
	/// any order.
	/// </summary>
	internal abstract class AbstractConfigurationServices : IConfigurationServicesAdvanced
	{
		/// <summary>
		/// Returned unchanged by SubmissionFactory. It is stored as given, with no null check.
		/// </summary>
		private readonly ISubmissionFactory _submissionFactory;
		/// <summary>
		/// Stored as given and read only through RealArchitectureInteractionFactory, never through
		/// InteractionFactory.
		/// </summary>
		private readonly IInteractionFactory _interactionFactory;
		/// <summary>
		/// ValidateCredentials(string) also parses ids through this instance, so parsing follows
		/// the requirements-based factory.
		/// </summary>
		private readonly IInteractionFactory _autoInteractionFactory;

		/// <summary>
		/// Runs once per process before the first instance of any derived class, so the client log
		/// exists before any service call.
		/// </summary>
		static AbstractConfigurationServices()
		{
			DiagnosticUtilities.StartClientLog();
		}

		/// <summary>
		/// None of the three arguments is checked for null. The requirements argument is used only
		/// to build the AutoInteractionFactory.
		/// </summary>
		protected AbstractConfigurationServices(ISubmissionFactory submissionFactory, IInteractionFactory interactionFactory, IClientRequirements requirements)
		{
			_submissionFactory = submissionFactory;
			_interactionFactory = interactionFactory;
			// Built from the requirements and handed out by InteractionFactory; the factory passed
			// in stays reachable only through RealArchitectureInteractionFactory.
			_autoInteractionFactory = new AutoInteractionFactory(requirements);
		}

		#region Public API
		/// <summary>
		/// The property is virtual so a derived class can supply another factory. The base returns
		/// the constructor argument.
		/// </summary>
		public virtual ISubmissionFactory SubmissionFactory
		{
			get
			{
				return (_submissionFactory);
			}
		}

		public virtual IInteractionFactory InteractionFactory
		{
			get
			{
				return (_autoInteractionFactory);
			}
		}

		/// <summary>
		/// The property is internal, so only code in this assembly can reach the constructor's
		/// factory instead of the automatic one.
		/// </summary>
		internal virtual IInteractionFactory RealArchitectureInteractionFactory
		{
			get
			{
				return _interactionFactory;
			}
		}

		/// <summary>
		/// Throws unless a derived class overrides it.
		/// </summary>
		public virtual ReadOnlyCollection<string> GetClusterQueues(string clusterConfiguration)
		{
			throw new NotImplementedException("Only implemented for the Native Architecture");
		}

		/// <summary>
		/// The call uses no instance state, so the result depends only on the section and name
		/// passed in.
		/// </summary>
		public string GetAppSetting(string section, string name)
		{
			return GlobalProperties.GetAppSetting<string>(section, name);
		}

		/// <summary>
		/// Each derived class decides how to wait until the named configuration is ready.
		/// </summary>
		public abstract void WaitForReady(string clusterConfiguration);

		#region Portals
		public ReadOnlyCollection<string> GetPortalConnectionNames()
		{
			// Sorts with the default string comparer, which is culture-sensitive, unlike the
			// ordinal name sort used for queues.
			var names = DoGetPortalConnectionNames().ToList();
			names.Sort();
			return names.AsReadOnly();
		}

		/// <summary>
		/// Uses the same copy, sort and wrap pattern as GetPortalConnectionNames. For example, hook
		/// output {"b", "a"} is returned as {"a", "b"}.
		/// </summary>
		public ReadOnlyCollection<string> GetPortalWorkspaceNames(string connectionName)
		{
			var names = DoGetPortalWorkspaceNames(connectionName).ToList();
			names.Sort();
			return names.AsReadOnly();
		}

		/// <summary>
		/// Returns only the names the hook reports as open, sorted with the default comparer.
		/// </summary>
		public ReadOnlyCollection<string> GetOpenPortalConnectionNames()
		{
			var names = DoGetOpenPortalConnectionNames().ToList();
			names.Sort();
			return names.AsReadOnly();
		}

		/// <summary>
		/// The hook decides which connections count as having cached credentials. This method only
		/// sorts the names.
		/// </summary>
		public ReadOnlyCollection<string> GetPortalConnectionNamesWithCachedCredentials()
		{
			var names = DoGetPortalConnectionNamesWithCachedCredentials().ToList();
			names.Sort();
			return names.AsReadOnly();
		}

		/// <summary>
		/// The hook's connection is passed straight through, with no sorting or wrapping.
		/// </summary>
		public IConnection OpenConnection()
		{
			return DoOpenConnection();
		}
		#endregion

		#region Configurations

		public abstract bool ShareComputeResource(string clusterConfiguration1, string queue1, string clusterConfiguration2, string queue2);

		public abstract bool IsQueueAvailable(string clusterConfiguration, string queue);

		public abstract bool IsQueueEnabled(string clusterConfiguration, string queue);

		public abstract bool IsConfiguredQueueAvailable(string configuredQueue);

		public abstract bool IsConfiguredQueueEnabled(string configuredQueue);

		public abstract bool IsConfigurationActive(string clusterConfiguration);

		/// <summary>
		/// Throws unless overridden. The overwrite flag defaults to false for callers that omit it.
		/// </summary>
		public virtual void CreatePortalConfiguration(string name, string url, bool overwrite = false)
		{
			throw new NotImplementedException();
		}

		public virtual void CreateXmlRpcConfiguration(string name, string url, bool overwrite = false)
		{
			throw new NotImplementedException();
		}

		public virtual void DeleteClusterConfiguration(string name)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The enabledOnly flag is handed to the hook, which does the filtering. This method only
		/// sorts, using the default comparer.
		/// </summary>
		public ReadOnlyCollection<string> GetAllClusterConfigurations(bool enabledOnly)
		{
			var configs = DoGetAllClusterConfigurations(enabledOnly).ToList();
			configs.Sort();

			return configs.AsReadOnly();
		}

		public ReadOnlyCollection<IQueueInformation> GetQueues(string clusterConfiguration)
		{
			var queues = DoGetQueues(clusterConfiguration);
			// A null from DoGetQueues passes through as null rather than an empty collection, so
			// callers must check for it.
			if (queues == null)
			{
				return (null);
			}

			var resultsList = queues.ToList();
			// Ordinal comparison keeps the order independent of the current culture.
			resultsList.Sort(delegate(IQueueInformation x, IQueueInformation y)
				{
					return (String.Compare(x.Name, y.Name, StringComparison.Ordinal));
				});

			return (resultsList.AsReadOnly());
		}

		/// <summary>
		/// Unlike GetAllClusterConfigurations, filtering happens here. The hook returns every
		/// configured queue and the Enabled flag is checked afterwards. For example, hook items Q2
		/// (enabled) and Q1 (disabled) sort to Q1, Q2, and with the default enabledOnly of true
		/// only Q2 is returned.
		/// </summary>
		public ReadOnlyCollection<IConfiguredQueue> GetConfiguredQueues(bool enabledOnly = true)
		{
			var queues = DoGetConfiguredQueues().ToList();
			queues.Sort(delegate(IConfiguredQueue x, IConfiguredQueue y)
				{
					return (String.Compare(x.Name, y.Name, StringComparison.Ordinal));
				});

			// The full list is sorted first, so the filtered list keeps the same ordinal order.
			if (!enabledOnly)
			{
				return queues.AsReadOnly();
			}

			return queues.Where(configuredQueue => configuredQueue.Enabled).ToList().AsReadOnly();
		}

		/// <summary>
		/// Both arguments are passed to DoQueryStatuses unchanged, and its async result is returned
		/// as is.
		/// </summary>
		public IQueryStatusesAsyncResult QueryStatusesAsync(IEnumerable<string> persistedIds, bool shallowQuery)
		{
			return DoQueryStatuses(persistedIds, shallowQuery);
		}

		public IBulkReleaseAsyncResult ReleaseJobsAsync(IEnumerable<string> persistedIds, bool immediateRelease)
		{
			throw new NotImplementedException("Will be implemented in v18.1");
		}

		/// <summary>
		/// Only the destination's ConfiguredQueue is consulted.
		/// </summary>
		public bool IsDestinationEnabled(JobDestinationDefinition destination)
		{
			// A null destination throws NullReferenceException when ConfiguredQueue is read.
			return IsConfiguredQueueEnabled(destination.ConfiguredQueue);
		}

		public abstract bool IsConfigurationReady(string clusterConfiguration);
		#endregion

		#region Jobs

		public abstract bool IsCallerAdministrator();

		#region Job Management

		/// <summary>
		/// This overload is abstract, unlike the parameterless one, which has a base implementation
		/// over DoGetAllJobsRealArchitectureOnly.
		/// </summary>
		public abstract ReadOnlyCollection<IPersistableId> GetAllJobs(string clusterConfiguration);

		/// <summary>
		/// The destination argument is ignored; every job from the real architecture is returned.
		/// </summary>
		public virtual ReadOnlyCollection<IJobInformation> GetAllJobInformation(string submissionDestination)
		{
			return DoGetAllJobInformationRealArchitectureOnly().ToList().AsReadOnly();
		}

		/// <summary>
		/// The hook's items are copied without sorting, unlike the name and queue lists, so the
		/// order is whatever the derived class yields.
		/// </summary>
		public virtual ReadOnlyCollection<IJobInformation> GetAllJobInformation()
		{
			return DoGetAllJobInformationRealArchitectureOnly().ToList().AsReadOnly();
		}

		/// <summary>
		/// Like GetAllJobInformation, the list is copied in hook order and not sorted.
		/// </summary>
		public virtual ReadOnlyCollection<IPersistableId> GetAllJobs()
		{
			return DoGetAllJobsRealArchitectureOnly().ToList().AsReadOnly();
		}

		#region Implementation Members

		#region Must Override
		/// <summary>
		/// The hooks below feed the public methods above. Their results are enumerated once into a
		/// list before any sorting or filtering.
		/// </summary>
		protected abstract IEnumerable<string> DoGetPortalConnectionNames();

		protected abstract IEnumerable<string> DoGetPortalWorkspaceNames(string connectionName);

		protected abstract IEnumerable<string> DoGetOpenPortalConnectionNames();

		protected abstract IEnumerable<string> DoGetPortalConnectionNamesWithCachedCredentials();

		protected abstract IConnection DoOpenConnection();

		protected abstract IEnumerable<string> DoGetAllClusterConfigurations(bool enabledOnly);

		/// <summary>
		/// May return null, and GetQueues passes that null on to its caller instead of an empty
		/// list.
		/// </summary>
		protected abstract IEnumerable<IQueueInformation> DoGetQueues(string clusterConfiguration);

		/// <summary>
		/// Should return every configured queue, enabled or not, because GetConfiguredQueues
		/// applies the Enabled filter itself.
		/// </summary>
		protected abstract IEnumerable<IConfiguredQueue> DoGetConfiguredQueues();

		protected abstract IEnumerable<IPersistableId> DoGetAllJobsRealArchitectureOnly();

		protected abstract IEnumerable<IJobInformation> DoGetAllJobInformationRealArchitectureOnly();

		protected abstract IQueryStatusesAsyncResult DoQueryStatuses(IEnumerable<string> persistableIds, bool shallow);

		protected abstract IBulkReleaseAsyncResult DoReleaseJobs(IEnumerable<string> persistableIds, bool immediateRelease);
		#endregion
		#endregion
		#endregion

		#region Security
		/// <summary>
		/// Throws unless a derived class overrides it.
		/// </summary>
		public virtual Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, IEnumerable<string>> GetCachedAccounts()
		{
			throw new NotSupportedException("GetCachedAccounts only supported for Native architecture.");
		}

		/// <summary>
		/// Delegates to the shared management utility, so every derived class validates job names
		/// the same way unless it overrides this.
		/// </summary>
		public virtual bool ValidateJobName(string jobName)
		{
			return ManagementUtilities.Utilities.ValidateJobName(jobName);
		}

		public virtual void ClearCredentials(string accountName)
		{
			throw new NotSupportedException("ClearCredentials only supported for Native architecture.");
		}

		public virtual void CacheCredentials(IEnumerable<string> configuredQueues, string accountName, SecureStringWrapper password)
		{
			throw new NotSupportedException("CacheCredentials only supported for Native architecture.");
		}

		/// <summary>
		/// The password argument is passed on to CacheCredentials.
		/// </summary>
		public virtual void CacheCredentialsWithClusterConfigurations(IEnumerable<string> configurations, string accountName, SecureStringWrapper password)
		{
			// Cluster configuration names are passed where CacheCredentials expects configured
			// queue names. Unless CacheCredentials is overridden, this throws the same
			// NotSupportedException.
			CacheCredentials(configurations, accountName, password);
		}

		public virtual bool ValidateCredentialsWithClusterConfiguration(string clusterConfigurationName, bool launchUserProxy, bool clearIfInvalid)
		{
			// This overload and the queue overload ignore their arguments and forward a null id, so
			// only the IPersistableId overload decides the outcome.
			return ValidateCredentials((IPersistableId)null);
		}

		public virtual bool ValidateCredentials(string configuredQueue, bool launchUserProxy, bool clearIfInvalid)
		{
			return ValidateCredentials((IPersistableId)null);
		}

		public virtual bool ValidateCredentials(IPersistableId jobId)
		{
			throw new NotSupportedException("ValidateCredentials only supported for Native architecture.");
		}

		public virtual bool ValidateCredentials(string persistedJobId)
		{
			// The id is parsed through the automatic factory, not the real-architecture one. The
			// result is then forwarded to the IPersistableId overload, which throws unless
			// overridden.
			return ValidateCredentials(InteractionFactory.ParseId(persistedJobId));
		}

		public virtual ReadOnlyCollection<string> GetCredentialsForDestination(string configuredQueue)
		{
			// Throws unless overridden. The exception message names GetCredentialsForQueue rather
			// than this method.
			throw new NotSupportedException("GetCredentialsForQueue only supported for Native architecture.");
		}

		public virtual bool IsFileTransferRequired(string configuredQueue, string clientDirectory)
		{
			throw new NotSupportedException("IsFileTransferRequired only supported for Native architecture.");
		}

		#endregion
		#endregion
		#endregion

		#region Internal
		/// <summary>
		/// Derived classes must override this. Reading it on a class that does not override it
		/// throws NotSupportedException.
		/// </summary>
		internal virtual ClientArchitecture Architecture
		{
			get { throw new NotSupportedException("Must be overridden by derived class"); }
		}

		/// <summary>
		/// Queues come from GetQueues, so they are already in ordinal name order, and the first
		/// match is also the first in that order.
		/// </summary>
		protected bool TryGetQueue(string clusterConfiguration, string queueName, out IQueueInformation queueInfo)
		{
			// GetQueues can return null, in which case the Where call throws.
			var queues = GetQueues(clusterConfiguration);
			// Returns the first queue whose name matches ordinally and case-sensitively.
			foreach (var queue in queues.Where(queue => queue.Name == queueName))
			{
				queueInfo = queue;
				return true;
			}

			// The out parameter must be assigned on every path. Here null, together with the false
			// return, signals that no name matched.
			queueInfo = null;
			return false;
		}

		/// <summary>
		/// The name test is ordinal and case-sensitive, so "Queue" and "queue" are different names.
		/// </summary>
		protected bool TryGetConfiguredQueue(string configuredQueueName, out IConfiguredQueue queueInfo)
		{
			// Includes disabled queues, so a match says nothing about whether the queue is
			// enabled.
			var queues = GetConfiguredQueues(false);
			foreach (var queue in queues.Where(queue => queue.Name == configuredQueueName))
			{
				queueInfo = queue;
				return true;
			}

			// Null together with false means no configured queue, enabled or disabled, has this
			// name.
			queueInfo = null;
			return false;
		}
		#endregion
	}
}
