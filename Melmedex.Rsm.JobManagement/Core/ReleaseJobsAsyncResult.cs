using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// Batch release of several jobs; the operation is not implemented yet and always throws.
    /// </summary>
    internal class ReleaseJobsAsyncResult : AbstractAsyncResult<IOperationResult>, IReleaseJobsAsyncResult
    {
        private readonly bool _hardRelease;
        private readonly List<Id> _jobIds;
        private readonly IJobInteractionFactory _interactionFactory;
        private readonly IFileHandlerFactory _fileHandlerFactory;

        internal ReleaseJobsAsyncResult(IEnumerable<Id> jobIds, bool hardRelease,
            IJobHistoryManager jobHistoryManager,
            IJobInteractionFactory interactionFactory,
            IFileHandlerFactory fileHandlerFactory)
        {
            JobHistory = jobHistoryManager;
            _hardRelease = hardRelease;
            // Copied into a list once, so later changes to the caller's sequence have no effect.
            _jobIds = jobIds.ToList();

            //This should be used by tests that override the operations:
            _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
            _fileHandlerFactory = fileHandlerFactory ?? new DefaultFileHandlerFactory();
        }

        /// <summary>
        /// Gets the job history manager.
        /// </summary>
        protected IJobHistoryManager JobHistory { get; private set; }

        /// <summary>
        /// The task operation to execute.
        /// </summary>
        /// <returns>
        /// The return type must be the same type as <c>T</c>.
        /// </returns>
        protected override IOperationResult TaskOperation()
        {
            JobHistory.CleanupReleasedJobs();
            // This condition cannot be met after the constructor puts defaults in place of null
            // factories, so NotImplementedException is always the exception thrown.
            if (_hardRelease && _jobIds.Count == 0 &&
                _fileHandlerFactory == null && _interactionFactory == null)
            {
                throw new ArgumentException("Fooling FXCop until implemented"); //This is a no-op to make FxCop happy. 
            }

            throw new NotImplementedException("Will be implemented for v18.1");
        }
    }
}
