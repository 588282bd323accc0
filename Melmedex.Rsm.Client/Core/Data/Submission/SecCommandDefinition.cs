using System;
using System.Globalization;
using Melmedex.Rsm.Client.Sec;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Command definition specific to the sec scripting language.
    /// </summary>
    /// <remarks>
    /// The Sec scripting language has a hard coded reference to the input file which is currently
    /// only supported to be called "SecInput.txt". For Windows, runsec.py is used to accept the command
    /// line inputs and convert them into the required batch file inputs that runsec.bat understands.
    /// </remarks>
    public class SecCommandDefinition : CommandDefinition
    {
        private readonly String _secInputFileName;

        /// <summary>
        /// Constructor for creation of an instance of <see cref="SecCommandDefinition" />.
        /// </summary>
        public SecCommandDefinition(String commandName, String secInputFileName) : base(commandName)        
        {
            if (String.IsNullOrEmpty(secInputFileName))
                throw new ArgumentNullException("secInputFileName");

            // Sec command scripting language does not support an arguemnt only input file nanme. That could be done by
            // simply passing the argument always, but not sure it is figured out that scripts different than SecInput.txt
            // actually work properly.  For now, support is not implemented.
            if (secInputFileName != "SecInput.txt")
            {
                throw new NotImplementedException(
                    "Support for the non-standard input file name is not supported yet by runsec.py.  Can be implemented upon request");
            }
            _secInputFileName = secInputFileName;
        }

        /// <summary>
        /// Constructor for creation of an instance of <see cref="SecCommandDefinition" />
        /// with the standard SecInput.txt file.
        /// </summary>
        public SecCommandDefinition(String commandName)
            : this(commandName, "SecInput.txt")
        { }

        /// <summary>
        /// Default constructor for instance of a <see cref="SecCommandDefinition" /> that will not carry out any commands.
        /// </summary>
        public SecCommandDefinition() : this("N/A", "SecInput.txt")
        { }

        /// <summary>
        /// We always use this to launch the sec command on Windows.
        /// </summary>
        internal override string WindowsApplication
        {
            // Resolved on every read from SecUtilities, not stored.
            get { return SecUtilities.GetWindowsShellScriptPath(); }
        }

        /// <summary>
        /// Command arguments
        /// </summary>
        internal override string WindowsArguments
        {
            get
            {
                // Not even sure if this error condition can happen.
                if (String.IsNullOrEmpty(_secInputFileName))
                    return string.Empty;

                // Don't need any arguments if using the standard script name
                if (_secInputFileName == "SecInput.txt")
                    return string.Empty;

                // Include a non-standard input file script name
                return String.Format(CultureInfo.InvariantCulture, "\"{0}\"", _secInputFileName);
            }
        }

        /// <summary>
        /// We always use this to launch the sec command on Linux.
        /// </summary>
        internal override string LinuxApplication
        {
            get { return SecUtilities.GetLinuxShellScriptPath(); }
        }

        /// <summary>
        /// Command arguments
        /// </summary>
        internal override string LinuxArguments
        {
            // Both platforms share one argument string.
            get { return WindowsArguments; }
        }
    }
}
