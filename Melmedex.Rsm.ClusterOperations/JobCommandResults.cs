/*
 * Holds a job's command exit codes as a read-only snapshot. The constructor copies the given list,
 * so later changes to the caller's list do not show through.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.ClusterOperations
{
    public class JobCommandResults
    {
        internal JobCommandResults(IList<int> commandExitCodes)
        {
            CommandExitCodes = commandExitCodes.ToList().AsReadOnly();
        }

        public ReadOnlyCollection<int> CommandExitCodes { get; private set; }
    }
}
