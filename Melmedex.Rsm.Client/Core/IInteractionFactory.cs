using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A RSM Client Interaction Factory produces interface based objects which are used to
    /// communicate with HPCS/HPCC clusters and can return information about RSM queue definitions
    /// as well as return job monitors or query the state of HPC managed services and other compute
    /// resources.
    /// </summary>
    public interface IInteractionFactory
    {
        #region Interaction Client Creation Functions

        /// <summary>
        /// Resume interaction with a job on this machine given an serialized String identifier
        /// </summary>
        /// <param name="persistedId">A persistable format job ID</param>
        /// <returns>An interaction client</returns>
        IInteractionClient ResumeInteraction(String persistedId);

        /// <summary>
        /// Resume interaction with a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="persistedId">A persistable format job ID</param>
        /// <param name="jobCallbacks">A RSM client callback interface for job specific events</param>
        /// <returns>An interaction client</returns>
        IInteractionClient ResumeInteraction(String persistedId, IClientJobEventsListener jobCallbacks);

        /// <summary>
        /// Resume interaction with a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="persistedId">A persistable format job ID</param>
        /// <param name="jobEvents">A RSM client callback interface for job specific events</param>
        /// <returns>An interaction client</returns>
        IInteractionClient ResumeInteraction(String persistedId, ClientJobEvents jobEvents);

        /// <summary>
        /// Resume interaction with a job on this machine given an serialized String identifier
        /// </summary>
        /// <param name="id">An object which implements <see cref="IPersistableId"/></param>
        /// <returns>An interaction client</returns>
        IInteractionClient ResumeInteraction(IPersistableId id);

        /// <summary>
        /// Resume interaction with a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="id">An object which implements <see cref="IPersistableId"/></param>
        /// <param name="jobCallbacks">A RSM client callback interface for job specific events</param>
        /// <returns>An interaction client</returns>
        IInteractionClient ResumeInteraction(IPersistableId id, IClientJobEventsListener jobCallbacks);

        /// <summary>
        /// Resume interaction with a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="id">A persistable format job ID</param>
        /// <param name="jobEvents">A RSM client callback interface for job specific events</param>
        /// <returns>An interaction client</returns>
        IInteractionClient ResumeInteraction(IPersistableId id, ClientJobEvents jobEvents);
        #endregion

        #region Finalization Client Creation Functions

        /// <summary>
        /// Resume finalizing a job on this machine given an serialized String identifier
        /// </summary>
        /// <param name="persistedId">A persistable format job ID</param>
        /// <returns>A finalization client</returns>
        IFinalizationClient ResumeFinalize(String persistedId);

        /// <summary>
        /// Resume finalizing a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="persistedId">A persistable format job ID</param>
        /// <param name="jobCallbacks">A RSM client callback interface for job specific events</param>
        /// <returns>A finalization client</returns>
        IFinalizationClient ResumeFinalize(String persistedId, IClientJobEventsListener jobCallbacks);

        /// <summary>
        /// Resume finalizing a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="persistedId">A persistable format job ID</param>
        /// <param name="jobEvents">A RSM client callback interface for job specific events</param>
        /// <returns>A finalization client</returns>
        IFinalizationClient ResumeFinalize(String persistedId, ClientJobEvents jobEvents);

        /// <summary>
        /// Resume finalizing a job on this machine given an serialized String identifier
        /// </summary>
        /// <param name="id">An object which implements <see cref="IPersistableId"/></param>
        /// <returns>A finalization client</returns>
        IFinalizationClient ResumeFinalize(IPersistableId id);

        /// <summary>
        /// Resume finalizing a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="id">An object which implements <see cref="IPersistableId"/></param>
        /// <param name="jobCallbacks">A RSM client callback interface for job specific events</param>
        /// <returns>A finalization client</returns>
        IFinalizationClient ResumeFinalize(IPersistableId id, IClientJobEventsListener jobCallbacks);

        /// <summary>
        /// Resume finalizing a job on this machine given an serialized String identifier and
        /// register for job specific callbacks
        /// </summary>
        /// <param name="id">A persistable format job ID</param>
        /// <param name="jobEvents">A RSM client callback interface for job specific events</param>
        /// <returns>A finalization client</returns>
        IFinalizationClient ResumeFinalize(IPersistableId id, ClientJobEvents jobEvents);
        #endregion
        #region Utility Functions

        /// <summary>
        /// Parse a persisted ID generated using IPersistableId.ToPersistableFormat() and return
        /// a usable IPersistableId object.
        /// </summary>
        /// <param name="persistedId">A persisted Id</param>
        /// <returns>A usable persistable Id</returns>
        /// <exception cref="System.ArgumentNullException">If persistable Id is corrupt</exception>
        /// <exception cref="XPlatformExceptions.InvalidPersistableIdException">If the object cannot be rehydrated</exception>
        IPersistableId ParseId(String persistedId);
        
        /// <summary>
        /// Try to parse a persisted ID generated using IPersistableId.ToPersistableFormat() and return
        /// a usable IPersistableId object.
        /// </summary>
        /// <param name="persistedId">A persisted Id</param>
        /// <param name="persistableId">The output persistable Id object</param>
        /// <returns>True on success, false on failure</returns>
        bool TryParseId(String persistedId, out IPersistableId persistableId);
        
        /// <summary>
        /// Returns an IJobInformation object which supports queries about job submission
        /// time, clustern configuration, queue name, client directory, and job's state.
        /// </summary>
        /// <param name="id">A persistable Id object</param>
        /// <returns>an IJobInformation instance</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If id refers to a job id which doesn't exist</exception>
        IJobInformation GetJobInformation(IPersistableId id);

        /// <summary>
        /// Try to get an IJobInformation object which supports queries about job submission
        /// time, clustern configuration, queue name, client directory, and job's state.
        /// </summary>
        /// <param name="id">A persistable Id object</param>
        /// <param name="jobInformation">The output job information object</param>
        /// <returns>True on success, false on failure</returns>
        Boolean TryGetJobInformation(IPersistableId id, out IJobInformation jobInformation);
        #endregion
    }
}
