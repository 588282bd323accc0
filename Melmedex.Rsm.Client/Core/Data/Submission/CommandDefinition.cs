namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Definition of a command.
    /// </summary>
    /// <remarks>
    /// Command definition contains information about which applications one would like to excute
    /// and what their arguments should be. This is done separately for Windows and Linux. Linux is
    /// using Python scripts to give a common operating system API.
    /// <para/>
    /// If you need to execute a series of commands, use the command collection class instead.
    /// <para/>
    /// The command definition can also be used on an a derived class that have more specific knowledge
    /// about how a command is to be executed, such as the <see cref="SecCommandDefinition" />.
    /// </remarks>
    public class CommandDefinition
    {
        private readonly string _commandName;
        private readonly string _windowsApplication;
        private readonly string _windowsArguments;
        private readonly string _linuxApplication;
        private readonly string _linuxArguments;

        /// <summary>
        /// Protected method, so that this include information that allows for specific settings
        /// in deriving classes.
        /// </summary>
        protected CommandDefinition(string commandName)
        {
            // Only the name is set here, so the four application and argument fields stay null
            // unless a derived class overrides the properties.
            _commandName = commandName;
        }

        /// <summary>
        /// Specify command name as well as Windows and Linux applications and arguments. 
        /// </summary>
        public CommandDefinition(string commandName, string windowsApplication, string windowsArguments, string linuxApplication, string linuxArguments)
            : this(commandName)
        {
            // Any of the four values may be null or empty; nothing here checks them.
            _windowsApplication = windowsApplication;
            _windowsArguments = windowsArguments;
            _linuxApplication = linuxApplication;
            _linuxArguments = linuxArguments;
        }

        /// <summary>
        /// Specify command with arguments common to Windows and Linux.
        /// </summary>
        /// <param name="commandName"></param>
        /// <param name="windowsApplication"></param>
        /// <param name="linuxApplication"></param>
        /// <param name="commonArguments"></param>
        public CommandDefinition(string commandName, string windowsApplication, string linuxApplication, string commonArguments)
            : this(commandName, windowsApplication, commonArguments, linuxApplication, commonArguments)
        { }

        /// <summary>
        /// Default constructor for command with everything empty.
        /// </summary>
        public CommandDefinition()
            : this("N/A")
        { }

        #region Public Properties

        /// <summary>
        /// Command name
        /// </summary>
        public string Name
        {
            get { return _commandName; }
        }

        /// <summary>
        /// Command application - virtual to allow deriving classes to do something else.
        /// </summary>
        internal virtual string WindowsApplication
        {
            get { return _windowsApplication; }
        }

        /// <summary>
        /// Command arguments - virtual to allow deriving classes to do something else.
        /// </summary>
        internal virtual string WindowsArguments
        {
            get { return _windowsArguments; }
        }

        /// <summary>
        /// Command application - virtual to allow deriving classes to do something else.
        /// </summary>
        internal virtual string LinuxApplication
        {
            get { return _linuxApplication; }
        }

        /// <summary>
        /// Command arguments - virtual to allow deriving classes to do something else.
        /// </summary>
        internal virtual string LinuxArguments {
            get { return _linuxArguments; }
        }

        #endregion
    }
}
