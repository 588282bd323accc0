using System.Collections.Generic;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Extension of the load interactor that allows configuration before and after slave is saturated.
    /// </summary>
    public interface IExtendedLoadDatabaseInteractor : ILoadDatabaseInteractor
    {
        /// <summary>
        /// Returns information about all machines known to this cluster, including their current load.
        /// </summary>
        /// <returns>Dictionary with all machines.</returns>
        IEnumerable<DataEntityPair<MachineResources>> GetAllMachines();

        /// <summary>
        /// Ensure current slave node usage is within limits defined in slave.config file.
        /// </summary>
        /// <returns>True if slave usage is valid.</returns>
        bool ValidateSlaveUsage();

        /// <summary>
        /// Returns the current load of the slave node.
        /// </summary>
        /// <returns>Current load of the slave node.</returns>
        DataEntityPair<MachineResources> GetSlaveLoad();

        /// <summary>
        /// Remove the specified job load information from the database.
        /// The database should keep track of the load information of each running job.
        /// </summary>
        /// <param name="load">the load information for a given job as it appears in the database.</param>
        void RemoveClusterJobLoad(IEnumerable<DataEntityPair<MachineResources>> load);
    }
}
