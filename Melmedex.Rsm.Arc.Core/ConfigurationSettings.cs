/*
 * Exposes the built-in cluster's settings as static readonly fields. Each field is filled by the
 * private Get helper from one key of the cluster section when the class is first used;
 * CommunicationTime is the exception and is copied from CommunicationConfiguration. The values are
 * read once, during type initialization, so edits to the settings file are not seen until the
 * process restarts. A read that throws makes every later access to the class fail with a type
 * initialization error.
 */
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;

namespace Melmedex.Rsm.Arc.Core
{
    /// <summary>
    /// Settings of the built-in cluster (ports, database names, timings), read once from the
    /// "MelmedexRSMCluster" section of the application settings file.
    /// </summary>
    public static class ConfigurationSettings
    {
        private static T Get<T>(string settingName)
        {
            // Looks up the cluster section again on every call and reads one key from it as T. It
            // is private, and only the field initializers below call it.
            return ApplicationConfiguration.AppSettingsConfiguration.GetSection(ApplicationSettingsConstants.NativeClusterSectionName).Get<T>(settingName);
        }

        public static readonly int CommandPort = Get<int>(ApplicationSettingsConstants.CommandCommunicationPort);
        /// <summary>
        /// The field names say Slave while the keys say Node: SlaveToMasterPort reads the
        /// node-to-master key, and MasterToSlavePort reads the master-to-node key.
        /// </summary>
        public static readonly int SlaveToMasterPort = Get<int>(ApplicationSettingsConstants.NodeToMasterCommunicationPort);
        public static readonly int MasterToSlavePort = Get<int>(ApplicationSettingsConstants.MasterToNodeCommunicationPort);
        public static readonly uint CommunicationTime = CommunicationConfiguration.CommunicationTime;

        public static readonly bool AutoStartServicesEnabled = Get<bool>(ApplicationSettingsConstants.NativeClusterAutoStartServices);

        public static readonly string DatabaseDirectory = Get<string>(ApplicationSettingsConstants.JobDatabaseDirectory);
        public static readonly string MasterJobDatabaseName = Get<string>(ApplicationSettingsConstants.JobDatabaseName);
        public static readonly string MasterLoadDatabaseName = Get<string>(ApplicationSettingsConstants.LoadDatabaseName);
        public static readonly string MasterConfigDatabaseName = Get<string>(ApplicationSettingsConstants.ConfigDatabaseName);
        public static readonly string SlaveJobDatabaseName = Get<string>(ApplicationSettingsConstants.NodeJobDatabaseName);
        public static readonly string SlaveLoadDatabaseName = Get<string>(ApplicationSettingsConstants.NodeLoadDatabaseName);
        public static readonly string SlaveConfigDatabaseName = Get<string>(ApplicationSettingsConstants.NodeConfigDatabaseName);
        public static readonly string PwDatabaseName = Get<string>(ApplicationSettingsConstants.PasswordDatabaseName);

        /// <summary>
        /// The setting is in seconds and is turned into milliseconds, so 5 becomes 5000. In an
        /// unchecked context the int product wraps for values above 2147483 seconds.
        /// </summary>
        public static readonly int DatabaseUpdateTimeMilliseconds = Get<int>(ApplicationSettingsConstants.DatabaseUpdateIntervalSeconds) * 1000;
        /// <summary>
        /// The setting is in minutes and is turned into milliseconds, so 10 becomes 600000. Values
        /// above 35791 minutes exceed the int range.
        /// </summary>
        public static readonly int DatabaseCleanupIntervalMilliseconds = Get<int>(ApplicationSettingsConstants.DatabaseCleanupIntervalMinutes) * 60000;
        public static readonly int DatabaseCleanupMinJobs = Get<int>(ApplicationSettingsConstants.DatabaseCleanupMinNumberOfJobsToKeep);
        /// <summary>
        /// Unlike the two intervals above, this value and the next stay in minutes.
        /// </summary>
        public static readonly int TimeBeforeFinishedJobsEligibleForCleanupMinutes = Get<int>(ApplicationSettingsConstants.TimeBeforeFinishedEligibleForCleanupMinutes);
        public static readonly int TimeBeforeFailedJobsEligibleForCleanupMinutes = Get<int>(ApplicationSettingsConstants.TimeBeforeFailedEligibleForCleanupMinutes);
    }
}
