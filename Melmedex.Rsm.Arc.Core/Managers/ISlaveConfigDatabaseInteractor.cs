using System;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Provides exclusive access to the slave config db (includes both read and write access). 
    /// </summary>
    /// <remarks>
    /// All methods in this object can throw an SqlException if db is not accessible.
    /// </remarks>
    public interface ISlaveConfigDatabaseInteractor : IDatabaseInteractor
    {
        /// <summary>
        /// Ensure current slave node usage is within limits defined in the database.
        /// </summary>
        /// <returns>True if slave usage is valid.</returns>
        bool ValidateSlaveUsage();

        /// <summary>
        /// Get slave node config.
        /// </summary>
        /// <param name="info">Slave node config info.</param>
        /// <param name="ex">Exception, if any.</param>
        /// <returns>True if successful.</returns>
        bool TryGetSlaveNodeConfigInfo(out SlaveNodeConfigInfo info, out Exception ex);

        /// <summary>
        /// Set slave node config.
        /// </summary>
        /// <param name="info">Slave node config info.</param>
        /// <param name="ex">Exception, if any.</param>
        /// <returns>True if successful.</returns>
        bool TrySetSlaveNodeConfigInfo(SlaveNodeConfigInfo info, out Exception ex);
    }
}
