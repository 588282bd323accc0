/*
 * Extends the basic configuration services with job listing and credential handling. Jobs can be
 * listed for every cluster configuration or for one named configuration, either as bare ids or as
 * full IJobInformation. Cached accounts come back as a read-only map from a string to a sequence
 * of strings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// Configuration services with job listing and per cluster configuration credentials.
    /// </summary>
    public interface IConfigurationServicesAdvanced : IConfigurationServices
    {
        ReadOnlyCollection<IPersistableId> GetAllJobs();
        ReadOnlyCollection<IPersistableId> GetAllJobs(string clusterConfiguration);
        ReadOnlyCollection<IJobInformation> GetAllJobInformation();
        ReadOnlyCollection<IJobInformation> GetAllJobInformation(string submissionDestination);
        Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, IEnumerable<string>> GetCachedAccounts();
        /// <summary>
        /// One account name and password are cached against every configuration in the sequence at
        /// once.
        /// </summary>
        void CacheCredentialsWithClusterConfigurations(IEnumerable<string> configurations, string accountName, SecureStringWrapper password);
        /// <summary>
        /// The flags choose whether a user proxy is launched and whether stored credentials are
        /// cleared when they are found invalid.
        /// </summary>
        bool ValidateCredentialsWithClusterConfiguration(string clusterConfigurationName, bool launchUserProxy, bool clearIfInvalid);
    }
}
