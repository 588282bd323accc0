/*
 * Result of a job submission that records the job id and, when it is set within this assembly, the
 * job definition. These sit on top of the base success flag, file lists and tags. The overloads
 * chain down to one internal constructor, so every instance is built the same way.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    using Client;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using ManagementUtilities;
    using ManagementUtilities.Jobs;
    using Melmedex.Rsm.Utilities;

    [Serializable]
    public class SubmitResult : OperationResultWithFiles, ISubmitResult
    {
        #region Public Constructors

        /// <summary>
        /// The null argument can only match the internal files overload, so this result starts
        /// unsuccessful with no files.
        /// </summary>
        public SubmitResult(Id jobId) : this(jobId, null) { }

        public SubmitResult(Id jobId, bool success) : this(jobId, success, null) { }

        #endregion

        #region Internal Constructors

        internal SubmitResult(Id jobId, IEnumerable<string> files) : this(jobId, false, files) { }

        /// <summary>
        /// Every submit result passes the single tag "normal" to the base tags list, whatever the
        /// files are.
        /// </summary>
        internal SubmitResult(Id jobId, bool success, IEnumerable<string> files) :
            base(success, files, new List<string> {"normal"}) =>
            JobId = jobId;

        #endregion

        #region Properties

        public Id JobId { get; internal set; }
        public JobDefinition JobDefinition { get; internal set; }

        #endregion

        #region IOperationResultWithFiles explicit interface implementation

        /// <summary>
        /// These explicit members return the inherited collections through the
        /// IOperationResultWithFiles interface.
        /// </summary>
        ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred => FilesTransferred;
        ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles => DownloadableFiles;
        ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames => TagsOrNames;

        #endregion
    }
}
