using System.Collections.Generic;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	/// <summary>
	/// Provides the means to filter what is visualized in the JobView element
	/// </summary>
	public class JobPropertiesFilter
	{
		/// <summary>
		/// Set by the owning view after construction; every use below checks for null, so a filter
		/// without a view only tracks destinations.
		/// </summary>
		internal FilteredJobView           FilteredJobView { private get; set; }

		private string                     _selectedDestination = null;
		private readonly HashSet<string>   _availableDestinations = new HashSet<string>();
		private TreeNodeTag                _nodeTag = null;
		private AsyncInfoGetter            _asyncInformationGetter;
		private readonly object            _updateLock = new object();
		/// <summary>
		/// Never set to true anywhere shown, so the early returns guarded by it currently never
		/// fire.
		/// </summary>
		private readonly bool              _fixedNodeTag = false;

		/// <summary>
		/// Jobs are associated with a destination. This defines the dispatcher in use
		/// (including the whole set of necessary parameters, namely: type, connection, port, authentication
		/// user/password and proxy user). The job list will be filtered according to what the destination filters
		/// enable. 
		/// </summary>
		public JobPropertiesFilter()
		{
			this.FilteredJobView = null;
			_asyncInformationGetter = new AsyncInfoGetter(AsyncGetterMode.Default);
			// Start watching the native destination until a specific destination is selected.
			AsyncJobWatcher.WatchingDispatcher = JobViewHelper.NativeDestination;
		}

		/// <summary>
		/// Parameter used to define the job IDs that can be seen in the JobView. In the case of dispatched jobs,
		/// the dispatcher + connection is also important. 
		/// </summary>
		/// <param name="destination"></param>
		internal bool SelectDestination(string destination)
		{
			// A fixed node tag pins the destination, so selection requests are refused and report
			// false.
			if (_fixedNodeTag)
			{
				return false;
			}
			if (string.IsNullOrEmpty(destination))
			{
				return false;
			}

			// Taken so the watcher, selected name and node tag change together relative to
			// UpdateDispatcherInformation and GetDispatcherInformation.
			lock (_updateLock)
			{
				SetSelectedDestination(destination);
			}
			return true;
		}

		/// <summary>
		/// Adds a single destination
		/// </summary>
		/// <param name="destination">The destination to add</param>
		protected internal void AddDestination(string destination)
		{
			// Wraps the single value so both entry points share the same de-duplication and view
			// update.
			AddDestinations(new List<string> { destination });
		}

		/// <summary>
		/// Adds more than one destination at a time
		/// </summary>
		/// <param name="destinations">The collection of destinations to add</param>
		protected internal void AddDestinations(List<string> destinations)
		{
			if (_fixedNodeTag)
			{
				return;
			}

			// The HashSet drops duplicates, so adding a known destination again leaves the set
			// unchanged.
			UpdateAvailableDestinations(destinations);

			if (FilteredJobView != null)
			{
				// The view chooses which destination is selected from the full set, and that
				// choice becomes the watched destination.
				SetSelectedDestination(FilteredJobView.SetDestinations(_availableDestinations));
			}
		}

		/// <summary>
		/// Removes all destinations currently added to the JobView
		/// </summary>
		protected internal void ClearDestinations()
		{
			if (_fixedNodeTag)
			{
				return;
			}

			// Resets the watcher to its constructor state: native destination and no watched job.
			AsyncJobWatcher.WatchingDispatcher = JobViewHelper.NativeDestination;
			AsyncJobWatcher.WatchingJobId      = ViewedJobId.Empty;
			_selectedDestination               = null;
			_nodeTag                           = null;
			_availableDestinations.Clear();

			if (FilteredJobView != null)
			{
				FilteredJobView.ClearDestinations();
			}
		}

		internal void StopInformationGetter()
		{
			StopInformationGetter(false);
		}

		/// <summary>
		/// Updates the filters that are applied in the JobView
		/// </summary>
		protected internal virtual void UpdateFiltering()
		{
			// By default the filters are ignored
		}

		/// <summary>
		/// Whether a destination should be filtered out in the JobView. 
		/// </summary>
		/// <param name="destination">The destination being considered</param>
		/// <param name="persistableFormat">The persistable format of the job</param>
		/// <returns></returns>
		protected internal virtual bool IsFilteredOut(string destination, string persistableFormat)
		{
			// Base behaviour shows every job; subclasses narrow it.
			return false; // do not filter out any destinations
		}

		internal bool IsFilteredOut(JobViewItemTag itemTag)
		{
			return IsFilteredOut(itemTag.JobDestination, itemTag.PersistableFormat);
		}

		/// <summary>
		/// Must be reimplemented when the JobView uses a JobPropertiesFilter. Just once when the UI is rendered. 
		/// </summary>
		protected virtual void InitializeDestinations()
		{
		}

		/// <summary>
		/// Based on the job information, determines in which dispatcher the job is running
		/// </summary>
		/// <param name="jobInformation">The job information</param>
		/// <returns>The dispatcher name</returns>
		protected virtual string DetermineDestination(IJobInformation jobInformation)
		{
			// Plain IJobInformation carries only the cluster configuration, so that is returned as
			// is.
			var jobInformationAdvanced = jobInformation as IJobInformationAdvanced;
			if (jobInformationAdvanced == null)
			{
				// compatibility with a 4.2 Dispatcher
				return jobInformation.ClusterConfiguration;
			}
			// A portal connection takes precedence over the cluster configuration.
			if (!string.IsNullOrEmpty(jobInformationAdvanced.PortalConnectionName))
			{
				return JobViewHelper.ComposePortalDestination(jobInformationAdvanced.PortalConnectionName);
			}
			// native job
			return JobViewHelper.ComposeNativeDestination(jobInformationAdvanced.ClusterConfiguration);
		}

		/// <summary>
		/// Analyzes the job IDs to determine which dispatchers are currently being used to send jobs.
		/// Every time a job is submitted it is given an ID that follows this format: persistableFormat@connection///id
		/// For compatibility with an older version (which was using a job ID format DISPATCHER~id), we need to check too whether this is a native job ID
		/// </summary>
		/// <param name="jobId">Job ID used to get this information</param>
		/// <param name="persistableFormat">Persistable format of the job</param>
		/// <returns></returns>
		protected virtual string GetDestinationAndPersistableFormat(string jobId, out string persistableFormat)
		{
			var factory = InteractionFactory.CreateAuto();
			IPersistableId id = factory.ParseId(jobId);
			// The persistable form is returned through the out parameter even when no destination
			// can be found.
			persistableFormat = id.ToPersistableFormat();
			string connection = PortalSpecificHelpers.GetReferencedConnection(persistableFormat);
			if (!string.IsNullOrEmpty(connection))
			{
				return JobViewHelper.ComposePortalDestination(connection);
			}
			// native job
			IJobInformation info;
			bool ok = factory.TryGetJobInformation(id, out info);
			// Returns null when the job information cannot be read, so callers must handle an
			// unknown destination.
			return (!ok) ? null : JobViewHelper.ComposeNativeDestination(info.ClusterConfiguration);
		}

		internal void InitializeFiltering()
		{
			if (_fixedNodeTag)
			{
				return;
			}
			InitializeDestinations();
		}

		internal void UpdateDispatcherInformation()
		{
			UpdateDispatcherInformation(true);
		}

		internal void UpdateDispatcherInformation(bool updateFiltering)
		{
			if (FilteredJobView != null)
			{
				// The view's destination is refreshed before filters are reapplied.
				FilteredJobView.UpdateViewDestination();
			}

			if (updateFiltering)
			{
				UpdateFiltering();
			}

			lock (_updateLock)
			{
				// A destination is only selected through SetSelectedDestination, which also
				// creates _nodeTag, so _nodeTag is set here; once the getter is stopped this
				// refresh is skipped.
				if (!string.IsNullOrEmpty(_selectedDestination) && _asyncInformationGetter != null)
				{
					// Stores a copy so readers of the node tag do not share the getter's own
					// object.
					_nodeTag.DispatcherInformation = _asyncInformationGetter.GetDispatcherInfoCopy(_selectedDestination);
				}
			}
		}

		internal DispatcherInformation GetDispatcherInformation()
		{
			if (_fixedNodeTag)
			{
				return _nodeTag.DispatcherInformation;
			}
			lock (_updateLock)
			{
				if (_nodeTag != null)
				{
					return _nodeTag.DispatcherInformation;
				}
			}
			return null;
		}

		/// <summary>
		/// Safe to call more than once: after the first call the getter is null and later calls
		/// return at once.
		/// </summary>
		internal void StopInformationGetter(bool save)
		{
			if (_asyncInformationGetter == null)
			{
				return;
			}

			if (save)
			{
				// Settings are saved before the getter is disposed.
				SingleInstance.SaveSettings();
			}
			_asyncInformationGetter.Dispose();
			_asyncInformationGetter = null;
		}
		
		private void SetSelectedDestination(string destination)
		{
			AsyncJobWatcher.WatchingDispatcher = destination;
			_selectedDestination = destination;
			// A fresh node tag starts with empty dispatcher information until
			// UpdateDispatcherInformation fills it.
			_nodeTag = new TreeNodeTag(TreeNodeType.Dispatcher, destination, new DispatcherInformation(destination));
		}

		private void UpdateAvailableDestinations(IEnumerable<string> destinations)
		{
			// A null list is ignored rather than clearing the set.
			if (destinations == null) return;

			foreach (string destination in destinations)
			{
				_availableDestinations.Add(destination);
			}
		}
	}
}
