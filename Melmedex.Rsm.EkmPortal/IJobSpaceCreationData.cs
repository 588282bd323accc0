/*
 * Inputs for creating a job space: client directory, marker, job name and the directory's UNC
 * paths.
 */
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.EkmPortal
{
	public interface IJobSpaceCreationData
	{
		string ClientDirectory { get; }

		string MarkerName { get; }

		string JobName { get; }

		ReadOnlyCollection<string> AssociatedUncPathsForClientDirectory { get; }
	}
}
