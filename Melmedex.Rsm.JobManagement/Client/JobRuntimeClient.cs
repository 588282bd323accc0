/*
 * Runtime operations on jobs that were already submitted: status queries, abort, interrupt and
 * inquiry, plus rebuilding an Id from its persisted string. Each single-job method rejects ids
 * that are empty or carry a cluster id, then builds its async result over the base class's history
 * manager and factories. It starts the result and returns it running, so callers observe progress
 * through the returned object.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.JobManagement.Client
{
    public class JobRuntimeClient : JobClientBase, IJobRuntimeClient
    {
        public JobRuntimeClient()
        {
        }

        internal JobRuntimeClient(string configurationDirectory)
            : base(configurationDirectory)
        {
        }

        #region IJobRuntimeClient Implementation

        public Id ResumeJobId(string persistedJobId)
        {
            // No validation here; the string is handed to Id.CreateFromPersistedId as is.
            return Id.CreateFromPersistedId(persistedJobId);
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        public IStatusAsyncResult GetStatusAsync(Id jobId)
        {
            ValidateClientJobId(jobId);

            var op = new StatusAsyncResult(jobId, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        /// <summary>
        /// Batch query: the ids are not validated here, shallow is passed through, and unlike the
        /// single-job methods no file handler factory is given.
        /// </summary>
        public IGetStatusesAsyncResult GetStatusesAsync(IEnumerable<Id> jobIds, bool shallow)
        {
            var op = new GetStatusesAsyncResult(jobIds, JobHistoryManager, JobInteractionFactory, shallow);
            op.Start();

            return op;
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        public ITerminateAsyncResult AbortAsync(Id jobId)
        {
            ValidateClientJobId(jobId);
            // Abort and interrupt share TerminateAsyncResult and differ only in the TerminateType
            // passed.
            var op = new TerminateAsyncResult(jobId, TerminateType.Abort, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        public ITerminateAsyncResult InterruptAsync(Id jobId)
        {
            ValidateClientJobId(jobId);

            var op = new TerminateAsyncResult(jobId, TerminateType.Interrupt, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        public IInquireAsyncResult InquireAsync(Id jobId, InquireType type, IEnumerable<string> tagsOrNames)
        {
            ValidateClientJobId(jobId);

            // type and tagsOrNames are passed to the operation unchanged.
            var op = new InquireAsyncResult(jobId, type, tagsOrNames, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        #endregion
    }
}
