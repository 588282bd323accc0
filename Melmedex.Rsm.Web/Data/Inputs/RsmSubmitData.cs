/*
 * Describes a job submission: names, job type, client directory, portal data, target queue, input
 * and output file definitions, and environment variables.
 */
using System.Collections.Generic;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class RsmSubmitData : AbstractSerializableData
    {
        /// <summary>
        /// Starts every collection empty rather than null. Callers can then add entries directly,
        /// and PortalSubmitData.CreateFrom can filter Outputs without a null check.
        /// </summary>
        public RsmSubmitData()
        {
            Inputs = new List<FileSearchDefinition>();
            Outputs = new List<FileSearchDefinition>();
            EnvironmentVariables = new Dictionary<string, string>();
        }

        public string ClientDirectory { get; set; }

        public bool CaptureClientDirectoryInitialContents { get; set; }

        public string DisplayName { get; set; }

        public string JobName { get; set; }

        public string JobType { get; set; }

        public string TemplateFileName { get; set; }

        public string CommandsXmlFileName { get; set; }

        public string PortalData { get; set; }

        public string ConfiguredQueue { get; set; }

        public List<FileSearchDefinition> Inputs { get; set; }

        /// <summary>
        /// Entries tagged "transcript" become the portal's transcript patterns.
        /// </summary>
        public List<FileSearchDefinition> Outputs { get; set; }

        public bool AutomaticInputs { get; set; }

        public bool AutomaticOutputs { get; set; }

        public Dictionary<string, string> EnvironmentVariables { get; set; }
    }
}
