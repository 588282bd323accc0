/*
 * Creates portal interaction and finalization clients for persisted job ids. Every method that
 * takes an IPersistableId accepts only a PortalJobId and throws ArgumentException for anything
 * else, null included. Each such method creates a new portal service from the factory with the
 * stored requirements. ResumeFinalize refuses jobs that are still active and builds a finalization
 * client from placeholder download and finalize results. Requirements marked as limited are
 * rejected at construction.
 */
using System;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
    internal class PortalInteractionFactory : AbstractInteractionFactory
    {
        private readonly IPortalFactory _portalFactory;
        private readonly PortalClientRequirements _requirements;
        private readonly ClientPollingDefaults _clientPollingDefaults;

        internal PortalInteractionFactory(PortalClientRequirements requirements, IPortalFactory portalFactory,
            ClientPollingDefaults clientPollingDefaults)
        {
            if (requirements == null) { throw new ArgumentNullException("requirements"); }
            if (portalFactory == null) { throw new ArgumentNullException("portalFactory"); }
            if (clientPollingDefaults == null) { throw new ArgumentNullException("clientPollingDefaults"); }
            // Limited requirements are rejected after the null checks, so a null requirements
            // argument still gives ArgumentNullException.
            if (requirements.IsLimited)
            {
                throw new ArgumentException("A limited Requirements object cannot be used with the InteractionFactory");
            }

            _portalFactory = portalFactory;
            _requirements = requirements;
            _clientPollingDefaults = clientPollingDefaults;
        }

        /// <summary>
        /// Falls back to the polling defaults from ClientPollingDefaults.CreateDefault.
        /// </summary>
        internal PortalInteractionFactory(PortalClientRequirements requirements, IPortalFactory portalFactory)
            : this(requirements, portalFactory, ClientPollingDefaults.CreateDefault())
        {
        }

        /// <summary>
        /// Falls back to PortalFactory.Ekm as the service factory.
        /// </summary>
        internal PortalInteractionFactory(PortalClientRequirements requirements)
            : this(requirements, PortalFactory.Ekm)
        {
        }

        public override IInteractionClient ResumeInteraction(IPersistableId id, IClientJobEventsListener jobCallbacks)
        {
            // The as cast yields null both for a null id and for another id type, so both end in
            // the ArgumentException below.
            var portalJobId = id as PortalJobId;
            if (portalJobId != null)
            {
                var service = _portalFactory.CreateService(_requirements);
                return new PortalInteractionClient(portalJobId, service, jobCallbacks, _clientPollingDefaults);
            }
            throw new ArgumentException("id is not of a supported type");
        }

        public override IFinalizationClient ResumeFinalize(IPersistableId id, IClientJobEventsListener jobCallbacks)
        {
            var portalJobId = id as PortalJobId;
            if (portalJobId == null)
            {
                throw new ArgumentException("id is not of a supported type");
            }
            // A resumed finalization performs no download, so the download result is marked not
            // available.
            var notAvailableDownloadResult = new NotAvailableDownloadResult();
            // Every member of this placeholder throws NotSupportedException, so any read of the
            // finalize result on the returned client throws.
            var unknownFinalizeResult = new UnknownFinalizeResult();

            IJobStatus status;
            var service = _portalFactory.CreateService(_requirements);

            status = GetStatus(service, portalJobId);
            // An active job must be resumed through ResumeInteraction, since finalizing needs a
            // final status.
            if (status.IsActive)
            {
                throw new InvalidOperationException("ResumeFinalize can only be used on Jobs that are no longer actively running.  Use ResumeInteraction instead");
            }

            return new PortalFinalizationClient(service, portalJobId, notAvailableDownloadResult, status,
                unknownFinalizeResult, jobCallbacks);
        }

        /// <summary>
        /// The active-submit cache is consulted first. When its status is not successful, that
        /// status is returned as is; otherwise the status comes from the portal service, converted
        /// to client form.
        /// </summary>
        private static IJobStatus GetStatus(IPortalService portalService, PortalJobId jobId)
        {
            var status = ActiveSubmitCache.GlobalActiveSubmitCache.GetStatus(jobId.ToPersistableFormat());

            if (!status.Successful)
            {
                return status;
            }

            return portalService.GetJobStatus("", jobId.WebJobId).ToClientForm();
        }

        public override IPersistableId ParseId(string persistedId)
        {
            // Parsing is delegated to the ResumePersistableId extension on the string.
            return persistedId.ResumePersistableId();
        }

        public override Core.Data.Runtime.IJobInformation GetJobInformation(IPersistableId id)
        {
            var portalJobId = id as PortalJobId;
            if (portalJobId == null)
            {
                throw new ArgumentException("id is not of a supported type");
            }

            var service = _portalFactory.CreateService(_requirements);
            var result = service.GetJobInformation(portalJobId.WebJobId);
            // Exceptions carried by the result are thrown. Any other outcome than Success, or
            // missing data, gives null rather than an exception.
            result.ThrowIfException();
            if (result.Outcome != ServiceCallOutcome.Success || result.Data == null)
            {
                return null;
            }
            else
            {
                return result.Data.ToClientForm();
            }
        }

        /// <summary>
        /// Placeholder finalize result whose four getters all throw NotSupportedException.
        /// </summary>
        internal class UnknownFinalizeResult : IWebResult<IFinalizeResult>
        {
            public IFinalizeResult Data
            {
                get { throw new NotSupportedException(); }
            }

            public string FailureMessage
            {
                get { throw new NotSupportedException(); }
            }

            public ServiceCallOutcome Outcome
            {
                get { throw new NotSupportedException(); }
            }

            public string StackTrace
            {
                get { throw new NotSupportedException(); }
            }
        }
    }
}
