/*
 * Holds the job monitor's saved user preferences: a job status filter, seven column visibility
 * flags, a progress pane flag and the splitter position. Save and Load pass the runtime type and
 * one path, shared by the whole process, to the base UiSettings methods, which do the actual
 * storage. CopyNonBaseSettingsTo copies these fields onto another instance, and Clone returns a
 * shallow copy of the whole object.
 */
using System;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	/// <summary>
	/// Settings are stored as a file, and Clone is a shallow copy, which holds because every field
	/// is a value type.
	/// </summary>
	[Serializable]
	public class JobMonitorSettings : UiSettings, ICloneable
	{
		/// <summary>
		/// Only the file name is given here; DetermineSettingsFilePath supplies the directory.
		/// </summary>
		private const string JobMonitorSettingsFileName = "JobMonitorSettings.xml";
		private static readonly string SettingsFilePath;

		static JobMonitorSettings()
		{
			// The path is resolved once per process and shared by Save and Load.
			SettingsFilePath = DetermineSettingsFilePath(JobMonitorSettingsFileName);
		}

		/// <summary>
		/// By default every column and the progress pane are shown, and the splitter is centred at
		/// 0.5.
		/// </summary>
		public JobMonitorSettings()
		{
			_jobStatusFilter = JobStatusFilter.All;

			_showJobName = true;
			_showJobStatus = true;
			_showJobSubmittedDate = true;
			_showJobOwner = true;
			_showJobSpecificInfo = true;
			_showJobServer = true;
			_showJobQueue = true;
			_showProgressPane = true;

			_horizontalSplitterPercent = 0.5f;
		}

		public void Save()
		{
			// GetType passes the runtime type rather than JobMonitorSettings, so a subclass gives
			// its own type to the base Save.
			Save(GetType(), SettingsFilePath);
		}

		public bool Load()
		{
			// The result comes straight from the base Load, and this method adds no fallback of
			// its own.
			return Load(GetType(), SettingsFilePath);
		}

		public override void CopyNonBaseSettingsTo(UiSettings uiSettings)
		{
			var otherSettings = uiSettings as JobMonitorSettings;
			// Nothing is copied when the target is not a JobMonitorSettings.
			if (otherSettings == null)
				return;

			// The filter is copied through its property and the flags through their fields; both
			// setters are plain assignments, so the effect is the same.
			otherSettings.JobStatusFilter = JobStatusFilter;

			otherSettings._showJobName = _showJobName;
			otherSettings._showJobStatus = _showJobStatus;
			otherSettings._showJobSubmittedDate = _showJobSubmittedDate;
			otherSettings._showJobOwner = _showJobOwner;
			otherSettings._showJobSpecificInfo = _showJobSpecificInfo;
			otherSettings._showJobServer = _showJobServer;
			otherSettings._showJobQueue = _showJobQueue;
			otherSettings._showProgressPane = _showProgressPane;

			otherSettings._horizontalSplitterPercent = _horizontalSplitterPercent;
		}

		#region Public properties

		public JobStatusFilter JobStatusFilter
		{
			get { return _jobStatusFilter; }
			set { _jobStatusFilter = value; }
		}

		public bool ShowJobName
		{
			get { return _showJobName; }
			set { _showJobName = value; }
		}

		public bool ShowJobStatus
		{
			get { return _showJobStatus; }
			set { _showJobStatus = value; }
		}

		public bool ShowJobSubmittedDate
		{
			get { return _showJobSubmittedDate; }
			set { _showJobSubmittedDate = value; }
		}

		public bool ShowJobOwner
		{
			get { return _showJobOwner; }
			set { _showJobOwner = value; }
		}

		public bool ShowJobSpecificInfo
		{
			get { return _showJobSpecificInfo; }
			set { _showJobSpecificInfo = value; }
		}
		
		public bool ShowJobServer
		{
			get { return _showJobServer; }
			set { _showJobServer = value; }
		}

		public bool ShowJobQueue
		{
			get { return _showJobQueue; }
			set { _showJobQueue = value; }
		}

		public bool ShowProgressPane
		{
			get { return _showProgressPane; }
			set { _showProgressPane = value; }
		}

		public float HorizontalSplitterPercent
		{
			get { return _horizontalSplitterPercent; }
			set { _horizontalSplitterPercent = value; }
		}

		#endregion Public properties

		#region ICloneable Members

		/// <summary>
		/// MemberwiseClone also copies any fields declared in UiSettings, and those are copied
		/// shallowly too.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}

		#endregion ICloneable Members

		#region Private members

		/// <summary>
		/// These fields are changed only by direct assignment, with no change notification, so
		/// setting a property does not persist it until Save is called.
		/// </summary>
		private JobStatusFilter _jobStatusFilter;

		private bool _showJobName;
		private bool _showJobStatus;
		private bool _showJobSubmittedDate;
		private bool _showJobOwner;
		private bool _showJobSpecificInfo;
		private bool _showJobServer;
		private bool _showJobQueue;
		private bool _showProgressPane;

		private float _horizontalSplitterPercent;

		#endregion Private members
	}
}
