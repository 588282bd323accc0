using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Definition of a collection of commands.
    /// </summary>
    /// <remarks>
    /// This is a container of individual <see cref="CommandDefinition" /> objects. It does not
    /// only define a series of commands, but also ways the commands are executed, e.g. whether
    /// <see cref="Wait" /> should be used or not.
    /// </remarks>
    public class CommandCollectionDefinition
    {
        #region Private Variables
        private readonly ReadOnlyCollection<CommandDefinition> _commandCollection;
        private readonly String _generatedCommandsXmlFileName;
        private readonly Boolean _wait;
        private readonly Dictionary<String, String> _environmentVariables;
        #endregion

        #region Constructors

        /// <summary>
        /// Primary constructor.
        /// </summary>
        public CommandCollectionDefinition(IEnumerable<CommandDefinition> commandCollection, IDictionary<String, String> environmentVariables, Boolean wait, String generatedCommandsXmlFileName)
        {
            // An empty command sequence is accepted; only null is rejected.
            if (commandCollection == null)
                throw new ArgumentNullException("commandCollection");
            if (environmentVariables == null)
                throw new ArgumentNullException("environmentVariables");
            // An empty file name is rejected too, though the exception type names only null.
            if (String.IsNullOrEmpty(generatedCommandsXmlFileName))
                throw new ArgumentNullException("generatedCommandsXmlFileName");

            // The incoming sequence is copied into a new list, so later changes to the caller's
            // collection do not show through this read-only view.
            _commandCollection = commandCollection.ToList().AsReadOnly();
            // Copied so the caller cannot change this definition's variables afterwards; the
            // property still hands out this dictionary itself, which is mutable.
            _environmentVariables = new Dictionary<String, String>(environmentVariables);
            _generatedCommandsXmlFileName = generatedCommandsXmlFileName;
            _wait = wait;
        }

        /// <summary>
        /// Sets the environment variables to an empty collection.
        /// </summary>
        public CommandCollectionDefinition(IEnumerable<CommandDefinition> commandCollection, Boolean wait, String generatedCommandsXmlFileName) : this(commandCollection, new Dictionary<String, String>(), wait, generatedCommandsXmlFileName)
        { }

        /// <summary>
        /// Sets the command collection name to "commands.xml" and environment variables to an empty collection.
        /// </summary>
        public CommandCollectionDefinition(IEnumerable<CommandDefinition> commandCollection, Boolean wait) : this(commandCollection, wait, "commands.xml")
        { }

        /// <summary>
        /// Constructor with one command and non-default value for wait.
        /// </summary>
        public CommandCollectionDefinition(CommandDefinition command, Boolean wait)
            : this(new List<CommandDefinition> { command }, wait, "commands.xml")
        { }

        /// <summary>
        /// Constructor with one command and setting environment variables.
        /// </summary>
        public CommandCollectionDefinition(CommandDefinition command, IDictionary<String, String> environmentVariables)
            : this(new List<CommandDefinition> { command }, environmentVariables, true, "commands.xml")
        { }

        /// <summary>
        /// Create command collection containing a single command using all the default values.
        /// </summary>
        /// <param name="command"></param>
        public CommandCollectionDefinition(CommandDefinition command)
            : this(new List<CommandDefinition> { command }, true, "commands.xml")
        { }
        #endregion

        #region Public Properties

        /// <summary>
        /// Filename of the generated commands xml that will be created inside the job directory.
        /// </summary>
        public String GeneratedCommandsXmlFileName
        {
            get { return _generatedCommandsXmlFileName; }
        }

        /// <summary>
        /// <code>true</code> if the windows batch script should wait until all the commands complete.
        /// </summary>
        public Boolean Wait
        {
            get { return _wait; }
        }

        /// <summary>
        /// Collection of commands to execute.
        /// </summary>
        public ReadOnlyCollection<CommandDefinition> CommandCollection
        {
            get { return _commandCollection; }
        }

        /// <summary>
        /// Environment variables that are set for the commands.
        /// </summary>
        public IDictionary<String, String> EnvironmentVariables
        {
            // Returns the internal dictionary, so a caller that writes through it changes this
            // instance.
            get { return _environmentVariables; }
        }

        #endregion
    }
}
