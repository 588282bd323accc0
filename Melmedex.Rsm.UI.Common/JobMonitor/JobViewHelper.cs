/*
 * Tracks the job monitor's destination prefixes, column layout, header text and watched jobs, all
 * in static state built once by the static constructor. Destinations are strings of the form
 * prefix plus name: the prefixes and their lengths drive composing, matching and trimming
 * destinations for display. The enabled columns come from the monitor settings and get dense
 * indices that rows and the watcher use to find cells. FillJobsFromConnector filters a
 * dispatcher's jobs by destination, feeds them into the shared JobViewItemWatcher and raises
 * SomethingChanged when the displayed set changes.
 */
using System;
using System.Linq;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using System.Collections.Generic;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	//////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Represents the JobInformationHeader type and index to header mapping.
	/// </summary>
	/// 
	/// <remarks>
	/// The ordering of JobInformationHeader and its class mapping to/from indices
	/// must remaind consistent so that serialized header orderings can be read back
	/// properly in future software releases.  (If we eliminate column headers 
	/// then this issue will go away!)
	/// </remarks>
	//////////////////////////////////////////////////////////////////////////////////
	internal static class JobViewHelper
	{
		/// <summary>
		/// Each prefix ends with ComposeDestConj, so it is "RSM " for native jobs and the localized
		/// "Portal" text plus a space for portal jobs; every composed destination starts with one
		/// of them.
		/// </summary>
		public static string PortalDestination { get; private set; }
		public static string NativeDestination { get; private set; }

		/// <summary>
		/// Its length is part of each prefix length stored in the sub-indices, so the display-name
		/// methods trim the separator along with the prefix.
		/// </summary>
		private const string ComposeDestConj = " ";

	    private static string _portalConnection = null;
        /// <summary>
        /// This getter and the ones below share one pattern: the first read calls Message.Format
        /// and stores the result, and later reads return the stored string.
        /// </summary>
        public static string PortalConnection
	    {
	        get { return _portalConnection ??
	               (_portalConnection = Message.Format("Portal Connection")); }
	    }
	    private static string _clusterConfiguration = null;
        public static string ClusterConfiguration
	    {
            get { return _clusterConfiguration ??
	               (_clusterConfiguration = Message.Format("Cluster Configuration")); }
	    }
	    private static string _clusterQueue = null;
        public static string ClusterQueue
	    {
            get { return _clusterQueue ??
                   (_clusterQueue = Message.Format("Cluster Queue")); }
	    }
	    private static string _queue = null;
        public static string Queue
	    {
            get
            {
                return _queue ??
                       (_queue = Message.Format("Queue"));
            }
	    }
	    private static string _rsmQueue = null;
        public static string RsmQueue
	    {
            get
            {
                return _rsmQueue ??
                       (_rsmQueue = Message.Format("RSM Queue"));
            }
	    }
	    private static string _serverColumnHeaderText = null;
        public static string ServerColumnHeaderText
	    {
            get { return _serverColumnHeaderText ??
                   (_serverColumnHeaderText = Message.Format("Server")); }
	    }

        private static string _priority = null;
        public static string PriorityHeaderText
	    {
            get { return _priority ??
                   (_priority = Message.Format("Priority")); }
	    }

		/// <summary>
		/// Runs once before any member is used, after the field initializers for NumEnabledHeaders,
		/// the two sub-indices and ForceChanged.
		/// </summary>
		static JobViewHelper()
        {
			// Need to set these up before calling init of info header mapping
		    _portalConnection = null;
		    _clusterConfiguration = null;
		    _clusterQueue = null;
		    _queue = null;
		    _rsmQueue = null;
		    _serverColumnHeaderText = null;
		    _priority = null;

			// Sets the prefixes and sub-indices that the Compose, Is and display-name methods
			// read.
			InitializeJobDestinationHandlers();
			// Reads the monitor settings only here, so the column set stays fixed for as long as
			// this type is loaded.
			InitializeInformationHeaderMapping();
			// Created last; WatchingJobsCount, WatchingJobTags, ClearWatchingJobs and
			// FillJobsFromConnector all dereference it.
			JobViewItemWatcher = new JobViewItemWatcher();
		}

		/// <summary>
		/// Reads true if either flag is set; assigning sets both, so AnythingChanged = false resets
		/// both at once.
		/// </summary>
		public static bool AnythingChanged { get { return SomethingChanged || FilterChanged; }
			set { FilterChanged = SomethingChanged = value; } }

		public static bool SomethingChanged { get; set; }
		public static bool FilterChanged { get; set; }

		/// <summary>
		/// Holds the number of enabled columns; during initialization it is also the next free slot
		/// in _indexToHeaderMap.
		/// </summary>
		public static int NumEnabledHeaders { get; private set; } = 0;
		public static IJobViewItemWatcher JobViewItemWatcher { get; private set; }

		public static int WatchingJobsCount { get { return JobViewItemWatcher.WatchedJobsCount; } }
		public static IEnumerable<JobViewItemTag> WatchingJobTags { get { return JobViewItemWatcher.WatchedJobTags; } }

		public static void ClearWatchingJobs()
		{
			JobViewItemWatcher.ClearWatchedJobs();
		}

		/// <summary>
		/// With the prefix "Portal ", "Portal My_Portal" matches, while "RSM Cluster1", null and ""
		/// do not.
		/// </summary>
		public static bool IsPortalDestination(string jobDestination)
		{
			return (!string.IsNullOrEmpty(jobDestination) && jobDestination.StartsWith(PortalDestination));
		}

		/// <summary>
		/// "RSM Cluster1" matches through the prefix; null and "" match without looking at the
		/// prefix.
		/// </summary>
		public static bool IsNativeDestination(string jobDestination)
		{
			// Additional check on null or empty, as default destination is empty.
            // Default would mean to show all HPC jobs that are in progress.
			return (string.IsNullOrEmpty(jobDestination) || jobDestination.StartsWith(NativeDestination));
		}

		// Eg: Portal My_Portal Connection
		public static string ComposePortalDestination(string portalConnection)
		{
		    // The sub-index is the prefix length and so is above zero, meaning the name is
		    // appended; a null name yields just the prefix, because string concatenation treats
		    // null as empty.
		    return PortalDestination + (_portalDestinationSubIndex > 0 ? portalConnection : "");
		}

		// Eg: RSM My_Cluster Configuration
		public static string ComposeNativeDestination(string clusterConfiguration)
		{
		    // The native sub-index is the native prefix length, so it is above zero and the
		    // configuration name is appended.
		    return NativeDestination + (_nativeDestinationSubIndex > 0 ? clusterConfiguration : "");
		}

		/// <summary>
		/// Portal is tested first because empty destinations also count as native; a destination
		/// that matches neither prefix is returned unchanged.
		/// </summary>
		public static string GetDestinationDisplayName(string jobDestination)
		{
			if (IsPortalDestination(jobDestination))
				return GetPortalDisplayName(jobDestination);
			if (IsNativeDestination(jobDestination))
				return GetNativeDisplayName(jobDestination);
			return jobDestination;
		}

		// Skip prefix which is also written on the Job tag
		// There could be either the main index, or the subindex
		private static int _portalDestinationSubIndex = 0;

		public static string GetPortalDisplayName(string jobDestination)
		{
			// Cuts the prefix off by its length, so "Portal My_Portal" becomes "My_Portal"; the
			// input must be at least as long as the prefix, or Substring throws.
			return jobDestination.Substring(_portalDestinationSubIndex);
		}

		private static int _nativeDestinationSubIndex = 0;

		/// <summary>
		/// With the prefix "RSM " the sub-index is 4: "RSM Cluster1" gives "Cluster1", and "" gives
		/// Math.Min(4, 0) = 0, so it stays "".
		/// </summary>
		public static string GetNativeDisplayName(string jobDestination)
		{
			// Cuts off the native prefix by length; an empty (default native) destination stays empty.
			return jobDestination.Substring(Math.Min(_nativeDestinationSubIndex, jobDestination.Length));
		}

		/// <summary>
		/// Checks only the array bounds: an index at or past NumEnabledHeaders but below the enum
		/// count returns the enum's zero value, and a larger one throws.
		/// </summary>
		public static JobInformationHeader GetHeaderAtIndex(int atIndex) { return _indexToHeaderMap[atIndex]; }

		/// <summary>
		/// Returns -1 for a header whose column is not enabled.
		/// </summary>
		public static int GetIndexOfHeader(JobInformationHeader header)
		{
			int index;
			return _headerToIndexMap.TryGetValue(header, out index) ? index : -1;
		}

		public static string GetHeaderText(int atIndex) { return GetHeaderText(GetHeaderAtIndex(atIndex)); }

		public static string GetHeaderText(int atIndex, string jobDestination)
		{
			return GetAlternateHeaderText(GetHeaderAtIndex(atIndex), jobDestination);
		}

		/// <summary>
		/// For the JobServer column, a native or empty destination shows "Cluster Configuration"
		/// and a portal one shows "Portal Connection"; JobQueue becomes "Cluster Queue" only for
		/// native destinations; every other case falls back to the plain header text.
		/// </summary>
		public static string GetAlternateHeaderText(JobInformationHeader header, string jobDestination)
		{
			if (header == JobInformationHeader.JobServer)
			{
				if (IsNativeDestination(jobDestination)) return ClusterConfiguration;
				if (IsPortalDestination(jobDestination)) return PortalConnection;
			}
			else
			{
				if (header == JobInformationHeader.JobQueue &&
					IsNativeDestination(jobDestination)) return ClusterQueue;
				if (header == JobInformationHeader.JobSpecificInfo &&
					IsNativeDestination(jobDestination)) return RsmQueue;
			}
			return GetHeaderText(header);
		}

		// 'NoInlining' so it can be easily found in a debugger
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string GetHeaderText(JobInformationHeader informationHeader)
		{
			// Formats each call, except for the columns backed by the cached properties.
			switch (informationHeader)
			{
				case JobInformationHeader.JobName:          return Message.Format("Job");
				case JobInformationHeader.JobStatus:        return Message.Format("Status");
				case JobInformationHeader.JobSubmittedDate: return Message.Format("Submitted");
				case JobInformationHeader.JobOwner:         return Message.Format("Owner");
				case JobInformationHeader.JobSpecificInfo:  return RsmQueue;
				case JobInformationHeader.JobServer:        return ServerColumnHeaderText;
				case JobInformationHeader.JobQueue:         return Message.Format("Queue");
			}

			// Should not get here
			return Message.Format("Job");
		}

		// Fills in jobs belonging to authority, to be displayed and for 
		// eventually sorting
		internal static List<ViewedJobId> FillJobsFromConnector(DispatcherInformation dispInfo)
		{
			bool changesAffectDisplayedJobs = false;
			List<ViewedJobId> jobsFromConnector = null;

			try
			{
				// May be a bare prefix such as "RSM ", which IsDestinationMatching treats as all
				// destinations of that kind.
				var dispInfoDestination = dispInfo.DispatcherName;

				int initialWatchedJobsCount = JobViewItemWatcher.WatchedJobsCount;

				// Empty job set?  Just populate
				if (JobViewItemWatcher.WatchedJobsCount == 0)
				{
					// On first population the caller's own tag objects are stored, not copies. A
					// repeated job id makes the watcher's Dictionary.Add throw, the catch below
					// traces it and the remaining tags are skipped. jobsFromConnector stays null
					// on this path.
					foreach (JobViewItemTag jobTag in dispInfo.Jobs.Where(jobTag => HasDestinationMatch(jobTag, dispInfoDestination)))
					{
						JobViewItemWatcher.AddJobViewItem(jobTag);
					}

					// Watcher list will be populated
					if (JobViewItemWatcher.WatchedJobsCount != initialWatchedJobsCount)
						changesAffectDisplayedJobs = true;
				}
				else
				{
					// Collects the id of every matching job, whether or not it changed, as the
					// List<ViewedJobId> that the watcher's RemoveOldItemsFromJobs takes.
					jobsFromConnector = new List<ViewedJobId>();
					foreach (JobViewItemTag jobTag in dispInfo.Jobs.Where(jobTag => HasDestinationMatch(jobTag, dispInfoDestination)))
					{
						jobsFromConnector.Add(jobTag.PersistableJobId);
						// New or Updated jobs flag a change; AddOrUpdateJobViewItem stores a copy
						// of a new tag.
						if (JobViewItemWatcher.AddOrUpdateJobViewItem(jobTag) != JobViewItemState.Unchanged)
							changesAffectDisplayedJobs = true;
					}
				}
			}
			catch (Exception e)
			{
				// The exception is traced and not rethrown, so the flag and list reflect only the
				// work done before the failure.
				RsmAppHelper.TraceException(e);
			}

			// With ForceChanged set, every call raises SomethingChanged, even when no job changed.
			if (changesAffectDisplayedJobs || ForceChanged) // Ensure that we refresh?  For debugging...
				SomethingChanged = true;

			// Null after a first population or an early failure; otherwise the ids gathered so
			// far.
			return jobsFromConnector;
		}

		/// <summary>
		/// An exact match, or a bare prefix as the target: "RSM " matches "RSM Cluster1" and "",
		/// and "Portal " matches "Portal My_Portal".
		/// </summary>
		internal static bool IsDestinationMatching(string jobDestination, string destinationToMatch)
		{
			return (jobDestination == destinationToMatch) ||
				   (destinationToMatch == PortalDestination && IsPortalDestination(jobDestination)) ||
				   (destinationToMatch == NativeDestination && IsNativeDestination(jobDestination));
		}

		private static bool HasDestinationMatch(JobViewItemTag jobTag, string destinationToMatch)
		{
			return IsDestinationMatching(jobTag.JobDestination, destinationToMatch);
		}

		/// <summary>
		/// The environment variable is read once, at type initialization; any non-empty value turns
		/// it on.
		/// </summary>
		private static bool ForceChanged { get; set; } = !string.IsNullOrEmpty(
			Environment.GetEnvironmentVariable("RSM_ADMIN_FORCEREFRESH"));

		// Header<->Index mapping
		private static void InitializeInformationHeaderMapping()
		{
			IList<string> allInformationHeaderNames = Enum.GetNames(typeof(JobInformationHeader));

			// Sized to every enum name, including those with no setting; only the first
			// NumEnabledHeaders slots get filled.
			_indexToHeaderMap = new JobInformationHeader[allInformationHeaderNames.Count];
			// The calls below assign indices in the order they run, not by enum value: with only
			// ShowJobName and ShowJobOwner set, JobName gets 0, JobOwner gets 1 and
			// NumEnabledHeaders ends at 2.
			_headerToIndexMap = new Dictionary<JobInformationHeader, int>();

			// Only enable what information headers are enabled			
			if (SingleInstance.MonitorSettings.ShowJobName) EnableInformationHeader(JobInformationHeader.JobName);
			if (SingleInstance.MonitorSettings.ShowJobStatus) EnableInformationHeader(JobInformationHeader.JobStatus);
			if (SingleInstance.MonitorSettings.ShowJobSubmittedDate) EnableInformationHeader(JobInformationHeader.JobSubmittedDate);
			if (SingleInstance.MonitorSettings.ShowJobOwner) EnableInformationHeader(JobInformationHeader.JobOwner);
			if (SingleInstance.MonitorSettings.ShowJobSpecificInfo) EnableInformationHeader(JobInformationHeader.JobSpecificInfo);
			if (SingleInstance.MonitorSettings.ShowJobServer) EnableInformationHeader(JobInformationHeader.JobServer);
			if (SingleInstance.MonitorSettings.ShowJobQueue) EnableInformationHeader(JobInformationHeader.JobQueue);
		}

		private static void EnableInformationHeader(JobInformationHeader informationHeader)
		{
			// The same counter value goes into both maps, and the post-increment then moves it to
			// the next free slot.
			_indexToHeaderMap[NumEnabledHeaders] = informationHeader;
			_headerToIndexMap[informationHeader] = NumEnabledHeaders++;

		}

		private static JobInformationHeader[] _indexToHeaderMap;
		private static Dictionary<JobInformationHeader, int> _headerToIndexMap;
		
		/// <summary>
		/// With an untranslated "Portal", the prefixes become "Portal " (length 7) and "RSM "
		/// (length 4), and those lengths become the sub-indices.
		/// </summary>
		private static void InitializeJobDestinationHandlers()
		{
			PortalDestination = Message.Format("Portal");
			NativeDestination = "RSM"; // Do not localize

			PortalDestination += ComposeDestConj; _portalDestinationSubIndex = PortalDestination.Length;
			NativeDestination += ComposeDestConj; _nativeDestinationSubIndex = NativeDestination.Length;
		}
	}
}
