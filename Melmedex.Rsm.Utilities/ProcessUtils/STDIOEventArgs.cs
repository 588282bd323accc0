#region using statements

using System;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// The EventArgs for the Standard Out and Standard Error events.  You
    /// can use this data to determine the standard out/error messages returned
    /// from any application you ran through this framework under the Command
    /// class.
    /// </summary>
    public class STDIOEventArgs : EventArgs
    {
        private string command;
        private string standardIOMessage;

        /// <summary>
        /// Constructs a standard event core input.
        /// </summary>
        /// <param name="command">The command given to the system for execution.</param>
        /// <param name="standardIOMessage">The value of the stdout or stderr message from the process.</param>
        public STDIOEventArgs(string command, string standardIOMessage)
        {
            // The command is passed on as given; the runner supplies it from the process's Command
            // property.
            this.command = command;
            // One line of output without its line ending, since ReadLine strips it.
            this.standardIOMessage = standardIOMessage;
        }

        /// <summary>
        /// The command given to the system for execution.
        /// </summary>
        public string Command
        {
            get { return command; }
        }

        /// <summary>
        /// Standard IO message from process.
        /// </summary>
        public string StandardIOMessage
        {
            get { return standardIOMessage; }
        }

    } // class STDIOEventArgs
}
