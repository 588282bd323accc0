/*
 * Picks the concrete interaction factory for a persisted job id and forwards each call to it.
 * Every public operation re-reads the id: the architecture stored in it chooses the native path or
 * the portal path, and for portal jobs the web architecture and connection name read from the
 * persisted string choose the EKM or XML-RPC factory. Supplied requirements are checked against
 * the job's architecture and, for portal jobs, its connection name. Null requirements skip the
 * native check, and for portal jobs they are replaced by portal requirements built from the job's
 * connection name. The creation delegates let callers supply their own native and EKM factories.
 */
using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities;
namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// Factory for auto detecting interaction clients
    /// </summary>
    internal class AutoInteractionFactory : AbstractInteractionFactory
    {
        #region Fields

        /// <summary>
        /// May be null. Null is passed through to the checks in DetermineFactory, where it means
        /// there are no requirements to match.
        /// </summary>
        private readonly IClientRequirements _requirements;
        /// <summary>
        /// Called only for portal jobs whose web architecture is EKM, with the resolved portal
        /// requirements; XML-RPC jobs are built through InteractionFactoryAdvanced.CreateXmlRpc
        /// instead.
        /// </summary>
        private readonly Func<PortalClientRequirements, IInteractionFactory> _createEkm;
        /// <summary>
        /// Called with no arguments, and only for jobs whose id reports the native architecture.
        /// </summary>
        private readonly Func<IInteractionFactory> _createNative;

        #endregion

        #region Constructors

        /// <summary>
        /// Create an auto interaction factory; the default factories will be used if none can be determined
        /// </summary>
        /// <param name="requirements">Same requirements as normal</param>
        /// <param name="createEkm">How to create the ISC EKM</param>
        /// <param name="createNative">How to create the ISC Native</param>
        internal AutoInteractionFactory(IClientRequirements requirements,
            Func<IInteractionFactory> createNative,
            Func<PortalClientRequirements, IInteractionFactory> createEkm
            )
        {
            // No argument is checked here; a null delegate only fails when a job of that
            // architecture is resolved.
            _requirements = requirements;
            _createEkm = createEkm;
            _createNative = createNative;
        }

        /// <summary>
        /// Create an auto interaction factory; the default factories will be used if none can be determined
        /// </summary>
        /// <param name="requirements">Same requirements as normal</param>
        /// <param name="createEkm">How to create the ISC EKM</param>
        internal AutoInteractionFactory(IClientRequirements requirements,
            Func<PortalClientRequirements, IInteractionFactory> createEkm)
            : this(requirements, InteractionFactoryAdvanced.CreateNative, createEkm)
        {
        }

        /// <summary>
        /// Create an auto interaction factory; the default factories will be used if none can be determined
        /// </summary>
        /// <param name="requirements">Same requirements as normal</param>
        internal AutoInteractionFactory(IClientRequirements requirements)
            : this(requirements, InteractionFactoryAdvanced.CreateEkm)
        {
        }

        #endregion

        #region Implementation

        /// <summary>
        /// The factory is resolved from the id on each call rather than cached, so one instance can
        /// serve native and portal jobs alike.
        /// </summary>
        public override IJobInformation GetJobInformation(IPersistableId id)
        {
            var actual = DetermineFactory(_requirements, id, _createNative, _createEkm);
            return actual.GetJobInformation(id);
        }

        /// <summary>
        /// Parse the persisted id and return an IPersistableId
        /// </summary>
        /// <param name="persistedId">The persisted id to parse</param>
        /// <returns>An ID</returns>
        public override IPersistableId ParseId(string persistedId)
        {
            // The architecture and web details are peeked from the raw string before any id object
            // exists, so parsing itself is done by the factory that owns that format.
            var actual = DetermineFactory(_requirements, persistedId, _createNative, _createEkm);
            return actual.ParseId(persistedId);
        }

        public override IFinalizationClient ResumeFinalize(IPersistableId id, IClientJobEventsListener jobCallbacks)
        {
            var actual = DetermineFactory(_requirements, id, _createNative, _createEkm);
            return actual.ResumeFinalize(id, jobCallbacks);
        }

        public override IInteractionClient ResumeInteraction(IPersistableId id, IClientJobEventsListener jobCallbacks)
        {
            var actual = DetermineFactory(_requirements, id, _createNative, _createEkm);
            return actual.ResumeInteraction(id, jobCallbacks);
        }

        #endregion

        #region Get the Right Factory

        /// <summary>
        /// Overload for callers without an instance; it supplies the default native and EKM
        /// creators from InteractionFactoryAdvanced.
        /// </summary>
        internal static IInteractionFactory DetermineFactory(IClientRequirements requirements, IPersistableId id)
        {
            return DetermineFactory(requirements, id, InteractionFactoryAdvanced.CreateNative,
                InteractionFactoryAdvanced.CreateEkm);
        }

        internal static IInteractionFactory DetermineFactory(IClientRequirements requirements,
            IPersistableId id,
            Func<IInteractionFactory> createNative,
            Func<PortalClientRequirements, IInteractionFactory> createEkm)
        {
            // Only ids implementing IPersistableIdInternal expose their architecture; any other
            // implementation, and null, is rejected with ArgumentException.
            var internalId = id as IPersistableIdInternal;
            if (internalId == null)
                throw new ArgumentException(
                    "id is not a valid persistableId implementation.  It must implement IPersistableIdInternal.");

            var realArchitecture = internalId.Architecture;

            // The id is turned back into its persisted string because the portal branch reads its
            // web architecture and connection name from that string, not from the object.
            return DetermineFactory(requirements, realArchitecture, id.ToPersistableFormat(), createNative,
                createEkm);
        }

        internal static IInteractionFactory DetermineFactory(IClientRequirements requirements, string persistedId)
        {
            return DetermineFactory(requirements, persistedId, InteractionFactoryAdvanced.CreateNative,
                InteractionFactoryAdvanced.CreateEkm);
        }

        internal static IInteractionFactory DetermineFactory(IClientRequirements requirements,
            string persistedId,
            Func<IInteractionFactory> createNative,
            Func<PortalClientRequirements, IInteractionFactory> createEkm)
        {
            // Only the architecture is read here; the whole string is passed on for the portal
            // branch.
            var realArchitecture = JobIdUtilities.PeekArchitecture(persistedId);
            return DetermineFactory(requirements, realArchitecture, persistedId, createNative, createEkm);
        }

        private static IInteractionFactory DetermineFactory(IClientRequirements requirements,
            ClientArchitecture architecture,
            string persistedId,
            Func<IInteractionFactory> createNative,
            Func<PortalClientRequirements, IInteractionFactory> createEkm)
        {
            return DetermineFactoryForRealArchitecture(requirements, architecture, persistedId, createNative, createEkm);
        }

        private static IInteractionFactory DetermineFactoryForRealArchitecture(IClientRequirements requirements,
            ClientArchitecture architecture,
            string persistedId,
            Func<IInteractionFactory> createNative,
            Func<PortalClientRequirements, IInteractionFactory> createEkm)
        {
            // Native jobs need only a requirements check, while portal jobs also need the
            // persisted string; any other architecture value throws InvalidOperationException.
            switch (architecture)
            {
                case ClientArchitecture.Native:

                    return ValidateAndCreateForNative(requirements, createNative);

                case ClientArchitecture.Portal:

                    return ValidateAndCreateForPoral(requirements, persistedId, createEkm);

                default:
                    throw new InvalidOperationException("Unknown arch : " + architecture);
            }
        }

        private static IInteractionFactory ValidateAndCreateForNative(IClientRequirements requirements,
            Func<IInteractionFactory> createFunc)
        {
            // Null requirements pass. Any non-null value must be RsmClientRequirements, so portal
            // requirements paired with a native job id throw.
            if (requirements != null && !(requirements is RsmClientRequirements))
                throw new InvalidOperationException(
                    "Mismatch between the architecture of the requirements and the architecture of the job");

            return createFunc();
        }

        private static IInteractionFactory ValidateAndCreateForPoral(IClientRequirements requirements,
            string persistedId,
            Func<PortalClientRequirements, IInteractionFactory> createEkm)
        {
            // Item1 selects the web architecture in the switch below, and Item2 is the job's
            // connection name compared with the requirements.
            var webDetails = PortalUtilities.PeekWebDetails(persistedId);

            //Are we auto connecting?
            PortalClientRequirements portalRequirements;

            // With no requirements, portal requirements are created from the job's own connection
            // name, so resuming needs nothing but the id.
            if (requirements == null)
            {
                //yes
                portalRequirements = RequirementsAdvanced.CreatePortal(webDetails.Item2);
            }
            else
            {
                //must cast
                portalRequirements = requirements as PortalClientRequirements;
                // Non-portal requirements throw, and so do portal requirements whose connection
                // name differs from the job's. The comparison is ordinal and case-sensitive, so
                // names differing only in case do not match.
                if (portalRequirements == null)
                    throw new InvalidOperationException("Invalid requirements");

                //verify that the connection names match
                if (webDetails.Item2 != portalRequirements.ConnectionName)
                    throw new InvalidOperationException(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "The supplied connection name, {0}, differs from the connection name of the job, {1}.",
                            portalRequirements.ConnectionName, webDetails.Item2));
            }

            // EKM goes through the injected delegate and XML-RPC always through
            // InteractionFactoryAdvanced.CreateXmlRpc; any other web architecture throws.
            switch (webDetails.Item1)
            {
                case Web.Portal.PortalArchitecture.Ekm:

                    return createEkm(portalRequirements);

                case Web.Portal.PortalArchitecture.XmlRpc:

                    return InteractionFactoryAdvanced.CreateXmlRpc(portalRequirements);

                default:
                    throw new InvalidOperationException("Unknown web arch : " + webDetails.Item1);
            }
        }

        #endregion
    }
}
