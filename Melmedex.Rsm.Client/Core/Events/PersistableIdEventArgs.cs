using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This is a base class for the events triggered by the internals of client requirements. It is likely
    /// that this class is not useful other than being a base class for other use.
    /// </summary>
    public abstract class PersistableIdEventArgs : System.EventArgs
    {
        /// <summary>
        /// The id is fixed at construction. A changed id needs a new args object, which is what the
        /// Clone methods do.
        /// </summary>
        private readonly IPersistableId _id;

        /// <summary>
        /// This constructs a base class for client events. The arguments will be defined by the child class.
        /// </summary>
        /// <param name="id">Persistent identifier that allows synchronization across processes or machines.</param>
        protected PersistableIdEventArgs(IPersistableId id)
        {
            // The id is not null-checked, so PersistableId may be null.
            _id = id;
        }

        /// <summary>
        /// Persistent identifier that allows synchronization across processes or machines.
        /// </summary>
        public IPersistableId PersistableId
        {
            get { return _id; }
        }
    }

    /// <summary>
    /// This is an abstract event that requires a finalization client.
    /// </summary>
    public abstract class FinalizationClientEventArgs : PersistableIdEventArgs
    {
        /// <summary>
        /// This is never null once constructed, because of the check below.
        /// </summary>
        private readonly IFinalizationClient _finalizationClient;

        /// <summary>
        /// This is a base class for an event involding a finalizable client.
        /// </summary>
        /// <param name="id">Persistent identifier that allows synchronization across processes or machines.</param>
        /// <param name="finalizationClient">This is a finalizable client from the source.</param>
        protected FinalizationClientEventArgs(IPersistableId id, IFinalizationClient finalizationClient)
            : base(id)
        {
            // The check runs after the base constructor has stored the id. A null client still
            // throws before the object is usable.
            if (finalizationClient == null) throw new System.ArgumentNullException("finalizationClient");
            _finalizationClient = finalizationClient;
        }

        /// <summary>
        /// This is a monitor role task finalization client for the source.
        /// </summary>
        public IFinalizationClient FinalizationClient
        {
            get { return _finalizationClient; }
        }
    }

    /// <summary>
    /// This is an abstract event that allows one to continue interacting with the job.
    /// </summary>
    public abstract class InteractionClientEventArgs : PersistableIdEventArgs
    {
        /// <summary>
        /// Unlike the finalization client, this may be null because no check is made.
        /// </summary>
        private readonly IInteractionClient _interactionClient;

        /// <summary>
        /// This is an abstract class that is based upon events where an interaction client is provided
        /// for future use.
        /// </summary>
        /// <param name="id">Persistent identifier that allows synchronization across processes or machines.</param>
        /// <param name="interactionClient">The interaction client used in the event.</param>
        protected InteractionClientEventArgs(IPersistableId id, IInteractionClient interactionClient)
            : base(id)
        {
            // The value is stored as given. Callers of InteractionClient should allow for null.
            _interactionClient = interactionClient;
        }

        /// <summary>
        /// This is the interaction client related to the source event.
        /// </summary>
        public IInteractionClient InteractionClient
        {
            get { return _interactionClient; }
        }
    }
}
