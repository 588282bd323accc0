/*
 * Resumes a job interaction or finalization from a persisted id, adapting each convenience form
 * onto four abstract provider members. A string id is first turned into an IPersistableId by
 * ParseId. A missing listener becomes a NullClientJobEventsListener, and a ClientJobEvents object
 * is wrapped in a ClientJobEventsPublisher. Every Resume path therefore ends at one of the two
 * abstract overloads taking an id and a listener. The Try methods turn exceptions from parsing or
 * lookup into a false result.
 */
using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;

namespace Melmedex.Rsm.Client.Common
{
    internal abstract class AbstractInteractionFactory : IInteractionFactory
    {
        #region concrete methods

        public IInteractionClient ResumeInteraction(string persistedId)
        {
            // Unlike TryParseId, any exception thrown by ParseId propagates to the caller here.
            return ResumeInteraction(ParseId(persistedId));
        }

        public IInteractionClient ResumeInteraction(string persistedId, IClientJobEventsListener jobCallbacks)
        {
            return ResumeInteraction(ParseId(persistedId), jobCallbacks);
        }

        public IInteractionClient ResumeInteraction(string persistedId, ClientJobEvents jobEvents)
        {
            return ResumeInteraction(ParseId(persistedId), jobEvents);
        }

        public IInteractionClient ResumeInteraction(IPersistableId id)
        {
            // Resumes with a listener that has no callbacks attached.
            return ResumeInteraction(id, new NullClientJobEventsListener());
        }

        public IInteractionClient ResumeInteraction(IPersistableId id, ClientJobEvents jobEvents)
        {
            return ResumeInteraction(id, new ClientJobEventsPublisher(jobEvents));
        }

        public IFinalizationClient ResumeFinalize(string persistedId)
        {
            return ResumeFinalize(ParseId(persistedId));
        }

        public IFinalizationClient ResumeFinalize(string persistedId, IClientJobEventsListener jobCallbacks)
        {
            return ResumeFinalize(ParseId(persistedId), jobCallbacks);
        }

        public IFinalizationClient ResumeFinalize(string persistedId, ClientJobEvents jobEvents)
        {
            return ResumeFinalize(ParseId(persistedId), jobEvents);
        }

        public IFinalizationClient ResumeFinalize(IPersistableId id)
        {
            return ResumeFinalize(id, new NullClientJobEventsListener());
        }

        public IFinalizationClient ResumeFinalize(IPersistableId id, ClientJobEvents jobEvents)
        {
            return ResumeFinalize(id, new ClientJobEventsPublisher(jobEvents));
        }

        public bool TryParseId(string persistedId, out IPersistableId persistableId)
        {
            try
            {
                // The same parsing used by the string overloads of ResumeInteraction and
                // ResumeFinalize.
                persistableId = ParseId(persistedId);
                return true;
            }
            catch (Exception)
            {
                // Any exception, whatever its type, is swallowed, and the out value is set to
                // null.
                persistableId = null;
                return false;
            }
        }

        public bool TryGetJobInformation(IPersistableId id, out IJobInformation jobInformation)
        {
            try
            {
                jobInformation = GetJobInformation(id);
                // A provider that returns null without throwing still yields false, so callers can
                // test the return value alone.
                return jobInformation != null;
            }
            catch (Exception)
            {
                jobInformation = null;
                return false;
            }
        }

        #endregion

        #region abtract methods needing implementation by a provider

        public abstract IInteractionClient ResumeInteraction(IPersistableId id, IClientJobEventsListener jobCallbacks);

        public abstract IFinalizationClient ResumeFinalize(IPersistableId id, IClientJobEventsListener jobCallbacks);

        public abstract IPersistableId ParseId(string persistedId);

        public abstract IJobInformation GetJobInformation(IPersistableId id);

        #endregion
    }
}
