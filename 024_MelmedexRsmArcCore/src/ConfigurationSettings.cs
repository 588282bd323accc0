namespace Melmedex.Rsm.Arc.Core
{
    /// <summary>
    /// Settings of the built-in cluster (ports, database names, timings). The ports and the node
    /// interval match the MelmedexRSMCluster section of MisaLix.AppSettings.config.
    /// </summary>
    public static class ConfigurationSettings
    {
        public static int CommandPort = 9150;
        public static int SlaveToMasterPort = 9151;
        public static int MasterToSlavePort = 9152;
        public static int CommunicationTime = 5000;

        public static bool AutoStartServicesEnabled = true;

        public static string DatabaseDirectory = string.Empty;
        public static string MasterJobDatabaseName = "MasterJobDatabase.xml";
        public static string MasterLoadDatabaseName = "MasterLoadDatabase.xml";
        public static string MasterConfigDatabaseName = "MasterConfigDatabase.xml";
        public static string SlaveJobDatabaseName = "SlaveJobDatabase.xml";
        public static string SlaveLoadDatabaseName = "SlaveLoadDatabase.xml";
        public static string SlaveConfigDatabaseName = "SlaveConfigDatabase.xml";
        public static string PwDatabaseName = "PasswordDatabase.xml";

        public static int DatabaseUpdateTimeMilliseconds = 5000;
        public static int DatabaseCleanupIntervalMilliseconds = 3600000;
        public static int DatabaseCleanupMinJobs = 100;
        public static int TimeBeforeFinishedJobsEligibleForCleanupMinutes = 1440;
        public static int TimeBeforeFailedJobsEligibleForCleanupMinutes = 1440;
    }
}
