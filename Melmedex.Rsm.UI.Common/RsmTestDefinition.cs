/*
 * Holds the settings for one configuration test against a named queue, defaulting to a basic test
 * whose client directory is cleaned afterward.
 */
namespace Melmedex.Rsm.UI.Common
{
    internal class RsmTestDefinition
    {
        public string ConfiguredQueueName { get; set; }
        public AdvancedTestType TestType { get; set; }
        public string ClientDirectory { get; set; }
        public bool CleanClientDirectory { get; set; }
	    public long BigFileSizeInMegaBytes { get; set; }

        public RsmTestDefinition(string configuredQueueName)
        {
            ConfiguredQueueName = configuredQueueName;
            TestType = AdvancedTestType.Basic;
            // The client directory comes from ConfigurationTester at construction, so each new
            // definition makes that call.
            ClientDirectory = ClusterConfig.ConfigurationTester.CreateConfigTestDirectoryIfNeeded();
            CleanClientDirectory = true;
		    BigFileSizeInMegaBytes = 1; // set a default big file size (if used)
        }
    }
}
