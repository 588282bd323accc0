/*
 * Immutable IJobSpaceCreationData built through CreateFrom. On Windows, CreateFrom looks up UNC
 * paths for the client directory; on other platforms it uses none. All values are held in readonly
 * fields that the internal constructor sets once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.EkmPortal
{
	public class JobSpaceCreationData : IJobSpaceCreationData
	{
		internal JobSpaceCreationData(string clientDirectory, string markerName, string jobName,
			IEnumerable<string> associatedUncPathsForClientDirectory)
		{
			this._clientDirectory = clientDirectory;
			this._markerName = markerName;
			this._jobName = jobName;
			// ToList copies the sequence once, so later changes to the source are not seen. A null
			// sequence makes ToList throw.
			this._associatedUncPathsForClientDirectory = associatedUncPathsForClientDirectory.ToList().AsReadOnly();
		}

		public string ClientDirectory => this._clientDirectory;


		public string MarkerName => this._markerName;


		public string JobName => this._jobName;


		public ReadOnlyCollection<string> AssociatedUncPathsForClientDirectory
		{
			get { return _associatedUncPathsForClientDirectory; }
		}


		public static IJobSpaceCreationData CreateFrom(string clientDirectory, string markerFileName, string jobName)
		{
			// Non-Windows hosts get an empty list rather than null, because the constructor calls
			// ToList on it.
			IEnumerable<string> associatedUncPathsForClientDirectory = PlatformHelper.IsOnWindows
				? WindowsPathUtilities.GetUncPathsForPath(clientDirectory)
				: new List<string>();
			return new JobSpaceCreationData(clientDirectory, markerFileName, jobName, associatedUncPathsForClientDirectory);
		}


		private readonly string _clientDirectory;

		private readonly string _markerName;

		private readonly string _jobName;

		private readonly ReadOnlyCollection<string> _associatedUncPathsForClientDirectory;
	}
}
