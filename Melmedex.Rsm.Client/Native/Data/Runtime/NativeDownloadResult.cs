/*
 * Holds the outcome of a native download as three flags plus the list of transferred files. The
 * constructor rejects contradictory flag combinations, so only three shapes can exist: not started
 * (all false), in progress (started only), and finished (started and complete, with either
 * outcome). The static factories build each shape. The second constructor maps a JobManagement
 * finalize result to a finished result and refuses cancelled ones. Every property is a read-only
 * view of the stored values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.JobManagement.Client;

namespace Melmedex.Rsm.Client.Native.Data.Runtime
{
    /// <summary>
    /// Common download result from all native based download APIs
    /// </summary>
    internal class NativeDownloadResult : IDownloadResultAdvanced
    {

        private readonly bool _startedSuccessfully;
        private readonly bool _complete;
        private readonly bool _successful;

        private readonly ReadOnlyCollection<string> _filesTransferred;

        #region Constructors
        internal NativeDownloadResult(bool startedSuccessfully,
                                      bool complete,
                                      bool successful,
                                      ReadOnlyCollection<string> filesTransferred)
        {
            // Allowed states: not started; started and in progress; or complete, with either
            // outcome. A failed start is made as not started, with complete false.
            if (successful && !complete)
                throw new ArgumentException("Contradictory values: successful but not complete.");
            // For example, the flags (started false, complete true, successful true) pass the
            // first check but are rejected here.
            if (successful && !startedSuccessfully)
                throw new ArgumentException("Contradictory values: successful but not startedSuccessfully.");
            // This check is still needed after the first two, because a result that is complete
            // but unsuccessful has not been checked against the started flag yet.
            if (complete && !startedSuccessfully)
                throw new ArgumentException("Contradictory values: complete but not startedSuccessfully.");

            _startedSuccessfully = startedSuccessfully;
            _complete = complete;
            _successful = successful;
            _filesTransferred = filesTransferred;
        }

        /// <summary>
        /// This constructor will initialize from the JobManagement FinalizeResult
        /// </summary>
        internal NativeDownloadResult(bool startedSuccessfully, IFinalizeResult finalizeResult)
            : this(startedSuccessfully, true, finalizeResult.Success, finalizeResult.FilesTransferred)
        {
            // The chained constructor has already run before this check, so a cancelled result still
            // reads finalizeResult before it throws.
            if (finalizeResult.Cancelled)
            {
                throw new InvalidOperationException("This constructor should not be used when a download is cancelled");
            }
        }
        #endregion

        #region Static methods to create Instances from JMApi download objects
        internal static IDownloadResult CreateFailedToStartResults()
        {
            // An empty list is passed, so FilesTransferred is non-null for results built by this
            // factory and by the in-progress one.
            return new NativeDownloadResult(false, false, false, new List<String>().AsReadOnly());
        }

        internal static IDownloadResult CreateInProgressResults()
        {
            return new NativeDownloadResult(true, false, false, new List<String>().AsReadOnly());
        }

        /// <summary>
        /// The file list is stored as given, with no copy and no null check.
        /// </summary>
        internal static IDownloadResult CreateFinishedResult(bool successful, ReadOnlyCollection<String> filesTransferred)
        {
            return new NativeDownloadResult(true, true, successful, filesTransferred);
        }
        #endregion

        #region Public API
        public bool StartedSuccessfully
        {
            get { return _startedSuccessfully; }
        }

        public bool RealTransferOccurred
        {
            get { throw new NotImplementedException(); }
        }

        public ReadOnlyCollection<string> FilesTransferred
        {
            get { return _filesTransferred; }
        }

        public bool Complete
        {
            get { return _complete; }
        }

        public bool Successful
        {
            get { return _successful; }
        }

        public bool Failed
        {
            // This is just the negation of Successful, so not-started and in-progress results also
            // report Failed as true.
            get { return !Successful; }
        }
        #endregion
    }
}
