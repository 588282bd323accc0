using System.Collections.Generic;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Provides access and dynamic update of the load database.
    /// </summary>
    /// <remarks>
    /// All methods in this object can throw an SqlException if db is not accessible.
    /// </remarks>
    public interface ILoadDatabaseInteractor : IDatabaseInteractor
    {
        /// <summary>
        /// Get a dictionary of all known machines and their currently available resources for a minimal single unit that can be allocated on any of them.
        /// </summary>
        /// <param name="minimumResources">Minimal resources that must be available on the machine.</param>
        /// <returns>A collection of (available) machines that are registered in the load db.</returns>
        IEnumerable<DataEntityPair<MachineResources>> GetAvailableMachines(MachineResources minimumResources);

        /// <summary>
        /// Calculate the maximum number of units of single unit resources available per machine.
        /// This method determines for each machine how many times a specified unit of resources would fit in the available resources.
        /// </summary>
        /// <param name="singleUnitResources">Resources required per atomic unit.</param>
        /// <returns>Information regarding how many units each machine can support.</returns>
        IEnumerable<MachineAvailablityTracker> GetAvailableUnitsPerMachine(MachineResources singleUnitResources);

        /// <summary>
        /// Add load information for the whole cluster.
        /// Note that the database will refer to the cluster as a whole and also to each machine within it.
        /// </summary>
        /// <param name="load">Dictionary containing the load for each of the cluster machines, including the all the cluster.</param>
        /// <returns>True is successful.</returns>
        bool AddClusterJobLoad(IEnumerable<DataEntityPair<MachineResources>> load);

        /// <summary>
        /// Update the current load for a given machine in the database.
        /// </summary>
        /// <param name="currentLoad">New load for the machine specified by <c>currentLoad.EntityIdentityName</c>.</param>
        void UpdateClusterLoad(DataEntityPair<MachineResources> currentLoad);

        /// <summary>
        /// Change the scheduling availability of a given machine.
        /// </summary>
        /// <param name="machineName">The machine of interest.</param>
        /// <param name="availability">Set to true if the machine should be bearing load, false otherwise.</param>
        /// <returns>True if successful.</returns>
        bool SetMachineAvailability(string machineName, bool availability);
    }
}
