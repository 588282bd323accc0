using System;
using System.Collections.Generic;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Provides access to the queue db.
    /// </summary>
    /// <remarks>
    /// All methods in this object can throw an SqlException if db is not accessible.
    /// </remarks>
    public interface IQueueDatabaseInteractor : IDatabaseInteractor
    {
        /// <summary>
        /// Get the list of all queues.
        /// </summary>
        /// <param name="jobList">List of queues.</param>
        /// <returns>True if successful.</returns>
        bool TryGetAllQueuesList(out string jobList);

        /// <summary>
        /// Returns the list of active queues in the database.
        /// </summary>
        /// <returns>The list of active queues.</returns>
        IEnumerable<DataEntityPair<QueueEntry>> GetActiveQueues();

        /// <summary>
        /// Returns the list of all queues in the database.
        /// </summary>
        /// <returns>The list of all queues.</returns>
        IEnumerable<DataEntityPair<QueueEntry>> GetAllQueues();

        /// <summary>
        /// Add the given machine to the default queue in the queue database.
        /// </summary>
        /// <param name="machineName">The machine name to add.</param>
        void AddMachineToDefaultQueue(string machineName);

        /// <summary>
        /// Adds the queue defined in the data entity pair to the database if it doesn't already exist.
        /// </summary>
        /// <param name="queuePair">Data entity pair that contains queue to be added.</param>
        /// <param name="ex">Exception in case something goes wrong.</param>
        /// <param name="alreadyExists">True if the queue successfully added to the database, or false if it already exists.</param>
        /// <returns>True if yes succeeds. if queue already exists, one should check the out parameter <c>alreadyExists</c>.</returns>
        bool TryAddQueue(DataEntityPair<QueueEntry> queuePair, out Exception ex, out bool alreadyExists);

        /// <summary>
        /// Modifies the name, status and/or description of the queue (according with the data provided) in the database.
        /// </summary>
        /// <param name="queuePair">Data entity pair that contains data and entity identity to fill the queue to be modified.</param>
        /// <param name="ex">Exception in case something goes wrong.</param>
        /// <returns>True if queue is successfully modified.</returns>
        bool TryModifyQueue(DataEntityPair<QueueEntry> queuePair, out Exception ex);

        /// <summary>
        /// Removes the queue with the specified key from the database.
        /// </summary>
        /// <param name="queue">Queue name.</param>
        /// <param name="ex">Exception in case something goes wrong.</param>
        /// <returns>True if queue is successfully removed.</returns>
        bool TryRemoveQueue(string queue, out Exception ex);
    }
}
