/*
 * Turns the result of a portal web call that carries transferred files (an IFinalizeResult or an
 * IFileTransferResult) into a client download result. Both CreateFrom factories first reject web
 * results whose outcome was Cancelled or Exception. They then mark the result complete, take
 * success from the web result, and use its file list, or an empty read-only list when the result
 * has no data. After construction nothing changes; the properties read the stored fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using IFileTransferResult = Melmedex.Rsm.Web.Data.Results.IFileTransferResult;

namespace Melmedex.Rsm.Client.Portal.Data.Runtime
{
    /// <summary>
    /// Every field is assigned only in the constructor, so a result never changes once it has been
    /// built.
    /// </summary>
    internal class PortalDownloadResult : IDownloadResultAdvanced
    {
        private readonly bool _startedSuccessfully;
        private readonly bool _complete;
        private readonly bool _successful;
        private readonly ReadOnlyCollection<string> _filesTransferred;

        internal PortalDownloadResult(bool startedSuccessfully, bool complete, bool successful,
            ReadOnlyCollection<string> filesTransferred)
        {
            _startedSuccessfully = startedSuccessfully;
            _complete = complete;
            _successful = successful;
            _filesTransferred = filesTransferred;
        }

        public bool Complete
        {
            get { return _complete; }
        }

        /// <summary>
        /// Failed is only the negation of Successful, so it does not depend on StartedSuccessfully
        /// or Complete.
        /// </summary>
        public bool Failed
        {
            get { return !Successful; }
        }

        public ReadOnlyCollection<string> FilesTransferred
        {
            get { return _filesTransferred; }
        }

        public bool RealTransferOccurred
        {
            get { throw new NotImplementedException(); }
        }

        public bool StartedSuccessfully
        {
            get { return _startedSuccessfully; }
        }

        public bool Successful
        {
            get { return _successful; }
        }

        /// <summary>
        /// Complete is passed as true for every result built here, whether the call succeeded or
        /// not; only the Cancelled and Exception outcomes are refused.
        /// </summary>
        internal static PortalDownloadResult CreateFrom(IWebResult<IFinalizeResult> webResult,
            bool startedSuccessfully)
        {
            ValidateWebResult(webResult);

            // A null Data yields an empty read-only list rather than null, so callers can
            // enumerate FilesTransferred without checking it.
            return new PortalDownloadResult(
                startedSuccessfully,
                true,
                webResult.Successful(),
                webResult.Data != null
                    ? webResult.Data.FilesTransferred
                    : new List<string>().AsReadOnly());
        }

        /// <summary>
        /// Same construction as the finalize overload, applied to file transfer results.
        /// </summary>
        internal static PortalDownloadResult CreateFrom(IWebResult<IFileTransferResult> webResult,
            bool startedSuccessfully)
        {
            ValidateWebResult(webResult);

            return new PortalDownloadResult(
                startedSuccessfully,
                true,
                webResult.Successful(),
                webResult.Data != null
                    ? webResult.Data.FilesTransferred
                    : new List<string>().AsReadOnly());
        }

        /// <summary>
        /// Throws InvalidOperationException only for the Cancelled and Exception outcomes; every
        /// other outcome, failures included, passes and is mapped through Successful() on the web
        /// result.
        /// </summary>
        private static void ValidateWebResult(IWebResult webResult)
        {
            if (webResult.Outcome == ServiceCallOutcome.Cancelled)
            {
                throw new InvalidOperationException(
                    "Should never try to create a download result when the web result was cancelled");
            }

            if (webResult.Outcome == ServiceCallOutcome.Exception)
            {
                throw new InvalidOperationException(
                    "Can't create a download result from a web result that encountered an exception");
            }
        }
    }
}
