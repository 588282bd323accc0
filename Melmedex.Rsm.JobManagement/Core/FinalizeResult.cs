/*
 * Serializable result of a finalize operation. The base class holds the success flag, file lists
 * and the single tag wrapped in a one-item list. This class adds the final job status and the exit
 * codes. The fullest constructor chains to the (success, files, tag) one, so the exit-code list
 * already exists before any codes are appended. A null set of codes leaves the list empty.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Client;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Core
{
    [Serializable]
    public class FinalizeResult : OperationResultWithFiles, IFinalizeResult
    {
        private readonly List<int> _exitCodes;

        public FinalizeResult(IEnumerable<string> files, string tag) : base(files, new List<string>{tag})
        {
            _exitCodes = new List<int>();
        }

        public FinalizeResult(bool success, IEnumerable<string> files, string tag)
            : base(success, files, new List<string>{tag})
        {
            _exitCodes = new List<int>();
        }

        public FinalizeResult(bool success, JobStatus finalStatus, IEnumerable<int> exitCodes, IEnumerable<string> files, string tag)
            : this(success, files, tag)
        {
            FinalStatus = finalStatus;
            if (exitCodes != null)
            {
                _exitCodes.AddRange(exitCodes);
            }
        }

        public JobStatus FinalStatus { get; private set; }

        public ReadOnlyCollection<int> ExitCodes { get { return _exitCodes.AsReadOnly(); } }

        /// <summary>
        /// Replaces the codes rather than appending to them. A null argument makes AddRange throw
        /// after the list has already been cleared.
        /// </summary>
        internal void SetExitCodes(IEnumerable<int> codes)
        {
            _exitCodes.Clear();
            _exitCodes.AddRange(codes);
        }

        /// <summary>
        /// These explicit interface members simply forward to the base class's lists.
        /// </summary>
        ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred { get { return base.FilesTransferred; } }
        ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles { get { return base.DownloadableFiles; } }
        ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames { get { return base.TagsOrNames; } }
    }
}
