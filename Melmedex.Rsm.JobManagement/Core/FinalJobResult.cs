/*
 * Serializable record of how a job ended: its final status, whether it was released, and its exit
 * codes. The constructor copies the codes into a private list, which callers only ever see as a
 * read-only view.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Client;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Core
{
    [Serializable]
    public class FinalJobResult : IFinalJobResult
    {
        public FinalJobResult(JobStatus finalStatus, bool isReleased, IEnumerable<int> exitCodes)
        {
            IsReleased = isReleased;
            FinalStatus = finalStatus;
            _exitCodes = new List<int>(exitCodes);
        }

        public ReadOnlyCollection<int> ExitCodes { get { return _exitCodes.AsReadOnly(); } }

        private readonly List<int> _exitCodes;

        public JobStatus FinalStatus { get; private set; }
        public bool IsReleased { get; private set; }
    }
}
