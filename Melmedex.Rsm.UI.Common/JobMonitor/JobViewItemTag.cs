/*
 * Holds what the monitor shows for one job: its id, destination, name, status, queues, server,
 * owner and submit time. The internal constructor derives these from the job information,
 * composing a portal or native destination through JobViewHelper; the copy constructor and Clone
 * produce a separate tag. Fields are volatile and have no locking, so each single read or write
 * sees the latest value. Tags compare and sort by persistable job id.
 */
using System;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	//////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Represents the information needed to identify a job's owner, and for
	/// displaying the job in the job monitor.
	/// </summary>
	//////////////////////////////////////////////////////////////////////////////////
	sealed class JobViewItemTag : ICloneable, IComparable<JobViewItemTag>
	{
		/// <summary>
		/// Copies every field, including the cached display time and InViewIndex, into a new tag
		/// with its own ViewedJobId; that id still refers to the same job information object.
		/// </summary>
		public JobViewItemTag( JobViewItemTag jobTag )
		{
			JobDestination = jobTag.JobDestination;

			PersistableJobId = new ViewedJobId(jobTag.PersistableJobId);
			JobName			= jobTag.JobName;
			JobIdentifier	= jobTag.JobIdentifier;
			Status			= jobTag.Status;
			Queue			= jobTag.Queue;
		    RsmQueue		= jobTag.RsmQueue;
		    Owner			= jobTag.Owner;
			SubmitTime		= jobTag.SubmitTime;
			_displaySubmitTime = jobTag._displaySubmitTime;
			IsReleased		= jobTag.IsReleased;
			Server			= jobTag.Server;
			InViewIndex		= jobTag.InViewIndex;
		}

		internal JobViewItemTag(ViewedJobId jobId, JobState status, bool isReleased)
		{
            PersistableJobId = jobId;

			var jobInformation = jobId.JobInformation;

            // A non-empty portal connection name marks a portal job; anything else, including
            // null, is treated as native.
            if (!string.IsNullOrEmpty(jobInformation.PortalConnectionName))
			{
				// Both queue properties hold jobInformation.Queue, and the server is the
				// connection name.
				JobDestination = JobViewHelper.ComposePortalDestination(jobInformation.PortalConnectionName);
				Queue = jobInformation.Queue;
				RsmQueue = Queue;
				Server = jobInformation.PortalConnectionName;
                JobIdentifier = "Portal";
			}
			else
			{
                // Queue holds the cluster queue and RsmQueue holds jobInformation.Queue, so the
                // two columns can differ for native jobs.
                JobDestination = JobViewHelper.ComposeNativeDestination(jobInformation.ClusterConfiguration);
				Queue = jobInformation.ClusterQueue;
				RsmQueue = jobInformation.Queue;
				Server = jobInformation.ClusterConfiguration;
                JobIdentifier = "Native";
			}

			JobName = jobInformation.Name;
			Status = status;
			// Comes from the current identity, not from the job information.
			Owner = IdentityHelper.CurrentIdentity;
			SubmitTime = jobInformation.SubmitTime;
            // "G" is the general date and long time pattern in the current culture; it is
            // formatted here once and not again when SubmitTime is set.
            _displaySubmitTime = SubmitTime.ToString("G");
			IsReleased = isReleased;
		}

        public string PersistableFormat
        {
            get { return PersistableJobId.ToPersistableFormat(); }
        }

        internal ViewedJobId PersistableJobId { get; private set; }

	    private volatile string _displaySubmitTime; // Cache display time for sorting efficiency

		public string DisplaySubmitTime { get { return _displaySubmitTime; } }

        public DateTime SubmitTime { get; set; }
		public bool IsReleased { get; set; }

		private volatile string _jobName;
		public string JobName { get { return _jobName; } set { _jobName = value; } }

		private volatile string _jobIdentifier;
		public string JobIdentifier { get { return _jobIdentifier; } set { _jobIdentifier = value; } }

		private volatile string _jobDestination;
		public string JobDestination { get { return _jobDestination; } set { _jobDestination = value; } }

		private volatile string _server;
		public string Server { get { return _server; } set { _server = value; } }

		/// <summary>
		/// -1 means not in view; this constructor leaves it at -1.
		/// </summary>
		private volatile int _inViewIndex = -1;
		public int InViewIndex { get { return _inViewIndex; } set { _inViewIndex = value; } }
		/// <summary>
		/// Setting true stores 0 and replaces any earlier index; setting false stores -1.
		/// </summary>
		internal bool InView { get { return _inViewIndex >= 0; } set { _inViewIndex = value ? 0 : -1; } }

		private volatile JobState _status;
		public JobState Status { get { return _status; } set { _status = value; } }

		public string LocalizedJobStatus { get { return JobStateHelper.LocalalizeJobState(Status); } }

		private volatile string _owner;
		public string Owner { get { return _owner; } set { _owner = value; } }

		private volatile string _queue;
		public string Queue { get { return _queue; } set { _queue = value; } }

        private volatile string _rsmQueue;
		public string RsmQueue { get { return _rsmQueue; } set { _rsmQueue = value; } }

		public Object Clone()
		{
			return new JobViewItemTag(this);
		}

		public int CompareTo(JobViewItemTag other)
		{
			return PersistableJobId.CompareTo(other.PersistableJobId);
		}
	}
}
