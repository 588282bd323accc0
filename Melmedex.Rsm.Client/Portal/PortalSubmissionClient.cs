/*
 * Submits a job to the portal in two phases. DoSubmitAsync converts the job definition to portal
 * submit data, sets EKM_JOB to "1" and waits for a PortalCreationAsyncResult to finish, which
 * yields an interaction client whose persistable id carries the portal job id. That id is written
 * to a file for the testbench, and a PortalSubmissionAsyncResult is started with its web job id to
 * carry out the actual submit. With background submission allowed, the submit result is stored in
 * the global active-submit cache under the persisted id and the finished creation result is
 * returned; otherwise the submit result itself is returned.
 */
using System;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
    internal class PortalSubmissionClient : AbstractSubmissionClient
    {
        #region Fields

        private readonly IPortalService _portalService;

        #endregion

        #region Constructors

        internal PortalSubmissionClient(IPortalService portalService, IClientJobEventsListener jobCallbacks, ClientPollingDefaults clientPollingDefaults)
            : base(jobCallbacks, clientPollingDefaults)
        {
            if (portalService == null)
            {
                throw new ArgumentNullException("portalService");
            }
            _portalService = portalService;
        }

        #endregion

        #region SubmissionClient Methods
        #region Overrides of AbstractSubmissionClient

        internal override ClientArchitecture Architecture
        {
            get { return ClientArchitecture.Portal; }
        }

        protected override ISubmissionAsyncResult DoSubmitAsync(FullJobDefinition fullJobDefinition, IClientJobEventsListener jobCallbacks)
        {
            // Convert job definition
            var rsmSubmitData = fullJobDefinition.ToPortalForm();
            rsmSubmitData.EnvironmentVariables.Add("EKM_JOB", "1");

            // Ask the portal for a job id to use - the second phase of the submit will use it & return the full interaction client
            var createJob = new PortalCreationAsyncResult(_portalService, rsmSubmitData, jobCallbacks, PollingDefaults).Start();
            IInteractionClient interactionClient = null;
            try
            {
                // Blocks until creation finishes; an AggregateException is logged with its full
                // trace, and its base exception is rethrown so callers see the underlying error
                // rather than the wrapper.
                interactionClient = createJob.WaitForCompletion();
            }
            catch (AggregateException e)
            {
                LogService.Log(LogLevel.Error, "CreateJob threw exception", Melmedex.Rsm.Utilities.Diagnostics.FullExceptionTrace(e));
                throw e.GetBaseException();
            }
            // Round-trips the persisted form through ResumePersistableId to get a PortalJobId,
            // whose WebJobId is the id the second phase submits under.
            var portalJobId = PortalUtilities.ResumePersistableId(interactionClient.PersistableId.ToPersistableFormat());
            JobIdUtilities.PersistJobIdToFileForTestbench(portalJobId, fullJobDefinition.Data.DisplayName, fullJobDefinition.Data.ClientDirectory);

            // Set after creation has completed, on the same object that the submission phase then
            // receives.
            rsmSubmitData.ClientDirectory = fullJobDefinition.Data.ClientDirectory;
            // Started before the background check, so the submit is already running in either
            // branch.
            ISubmissionAsyncResult asyncResult = new PortalSubmissionAsyncResult(_portalService, portalJobId.WebJobId, rsmSubmitData, jobCallbacks, PollingDefaults).Start();

            if (!AllowBackgroundSubmission)
            {
                // Do not add it to ActiveSubmitCache and return the submission result directly.
                return asyncResult;
            }

            // Register the submission in the ActiveSubmitCache and return the creation result
            ActiveSubmitCache.GlobalActiveSubmitCache.Add(interactionClient.PersistableId.ToPersistableFormat(), asyncResult);
            // createJob has already completed, so the caller gets the interaction client at once
            // while the submit continues, tracked by the cache entry just added.
            return createJob;
        }

        #endregion
        #endregion
    }
}
