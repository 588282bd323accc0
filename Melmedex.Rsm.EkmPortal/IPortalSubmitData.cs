/*
 * Portal-side submit settings: job space, queue, job type, core count and solver transcript file
 * patterns.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.EkmPortal
{
	public interface IPortalSubmitData
	{
		string JobSpaceId { get; }

		string Queue { get; }

		string JobType { get; }

		int Cores { get; }

		ReadOnlyCollection<string> SolverTranscriptFileSearchPatterns { get; }
	}
}
