using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Writes a default commands.xml file specifying no application to execute.
    /// </summary>
    /// <remarks>
    /// This class can be used for jobs that have nothing to execute, such as notification scripts, archiving and cleanup scripts.
    /// </remarks>
    public class EmptyCommandsXmlFile : CommandsXmlFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EmptyCommandsXmlFile" /> class.
        /// </summary>
        public EmptyCommandsXmlFile(string jobName, int cores) : base(jobName, cores, new List<Application>(), new List<Argument>(), new List<EnvironmentVariable>()) {}


        /// <summary>
        /// No application or arguments are written; only the cores value and the given environment
        /// variables go into the file.
        /// </summary>
        public EmptyCommandsXmlFile(string jobName, int cores, IEnumerable<EnvironmentVariable> environmentVariables) 
			: base(jobName, cores, new List<Application>(), new List<Argument>(), environmentVariables) {}
    }
}
