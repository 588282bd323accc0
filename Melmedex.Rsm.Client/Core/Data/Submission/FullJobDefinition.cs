using System;
using System.Collections.Generic;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Utilities.InjectableSettings;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Full definition of everything required to submit a job.
    /// </summary>
    /// <remarks>
    /// This contains the information about the destination, job data, 
    /// as well as information about how files should be handled.
    /// </remarks>
    public class FullJobDefinition
    {
        #region Private Variables

        private readonly JobDataDefinition _data;
        private readonly JobFileHandlingDefinition _fileHandling;
        private readonly JobDestinationDefinition _destination;
        private readonly JobSettings _jobSettings;
        private readonly string _commandsXmlFileName;
        private readonly IDictionary<string, string> _environmentVariables;
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor for and instance of <see cref="FullJobDefinition" />.
        /// </summary>
        public FullJobDefinition(JobDestinationDefinition destination, 
                                 JobDataDefinition data, 
                                 JobFileHandlingDefinition fileHandling)
            : this(destination,data,fileHandling,"commands.xml")
        { }

        /// <summary>
        /// Constructor with the desired name of the generated commands XML file.
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="data"></param>
        /// <param name="fileHandling"></param>
        /// <param name="commandsXmlFileName"></param>
        public FullJobDefinition(JobDestinationDefinition destination, 
                                 JobDataDefinition data, 
                                 JobFileHandlingDefinition fileHandling,
                                 string commandsXmlFileName)
            :this(destination, data, fileHandling, ConstantsAndDefaults.DefaultJobSettings, new Dictionary<string,string>(), commandsXmlFileName)
        { }

        /// <summary>
        /// The protected default constructor is included to support a derived class for testing.
        /// </summary>
        protected FullJobDefinition()
        { }

        /// <summary>
        /// Every public path ends here, so all the null checks live in this one place.
        /// </summary>
        internal FullJobDefinition(JobDestinationDefinition destination,
                                   JobDataDefinition data,
                                   JobFileHandlingDefinition fileHandling,
                                   JobSettings jobSettings,
                                   IDictionary<string,string> environmentVariables,
                                   string commandsXmlFileName)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (fileHandling == null)
                throw new ArgumentNullException("fileHandling");
            if (destination == null)
                throw new ArgumentNullException("destination");
            // This repeats the destination check above it; removing one changes nothing.
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (jobSettings == null)
                throw new ArgumentNullException("jobSettings");
            if (environmentVariables == null) 
                throw new ArgumentNullException("environmentVariables");
            if (string.IsNullOrEmpty(commandsXmlFileName))
                throw new ArgumentNullException("commandsXmlFileName");

            // The other references are stored as given, so a clone shares its data, file handling,
            // destination and settings objects with the source.
            _data = data;
            _fileHandling = fileHandling;
            _destination = destination;
            _jobSettings = jobSettings;
            _commandsXmlFileName = commandsXmlFileName;
            // The variables are copied, so a Clone with a new dictionary never shares state with
            // the source instance.
            _environmentVariables = new Dictionary<string, string>(environmentVariables);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Job data definition that is going to be serialized into the XML file.
        /// </summary>
        internal JobDataDefinition Data
        {
            get { return _data; }
        }

        /// <summary>
        /// Job file handling definition.  Needed to create the job files XML file.
        /// </summary>
        internal JobFileHandlingDefinition FileHandling
        {
            get { return _fileHandling; }
        }

        /// <summary>
        /// Job destination.  Includes queue and cluster configuration.
        /// </summary>
        internal JobDestinationDefinition Destination
        {
            get { return _destination; }
        }

        internal JobSettings JobSettings
        {
            get { return _jobSettings; }
        }

        internal string CommandsXmlFileName
        {
            get { return _commandsXmlFileName; }
        }

        internal IDictionary<string, string> EnvironmentVariables
        {
            get { return _environmentVariables; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Each Clone overload replaces one part and keeps the rest, and the new part goes through
        /// the same null checks as the constructor.
        /// </summary>
        internal FullJobDefinition Clone(IDictionary<string, string> newEnvironmentVariables)
        {
            return new FullJobDefinition(_destination, _data, _fileHandling, _jobSettings, newEnvironmentVariables, _commandsXmlFileName);
        }

        internal FullJobDefinition Clone(JobFileHandlingDefinition newFileHandlingDefinition)
        {
            return new FullJobDefinition(_destination, _data, newFileHandlingDefinition, _jobSettings, _environmentVariables, _commandsXmlFileName);
        }

        internal FullJobDefinition Clone(JobDataDefinition newDataDefinition)
        {
            return new FullJobDefinition(_destination, newDataDefinition, _fileHandling, _jobSettings, _environmentVariables, _commandsXmlFileName);
        }

        internal FullJobDefinition Clone(JobDestinationDefinition newDestination)
        {
            return new FullJobDefinition(newDestination, _data, _fileHandling, _jobSettings, _environmentVariables, _commandsXmlFileName);
        }

        #endregion
    }
}
