#region using statements

using System;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// This is the base abstract class for your application.
    /// </summary>
    public abstract class Command : IFinishableCommand
    {
        #region Methods

        /// <summary>
        /// The method you need to call from your application
        /// to start the process using this Command
        /// </summary>
        /// <returns>True if able to start, false otherwise</returns>
        [Obsolete("This method is not recommended as it may be in deadlock if an application writes to both [std]out and [std]err assuming the default redirection mode and does not redirect input.  Use AsyncRun() instead. This call may still be used if the application is not going to deadlock and a synchronous call is required.", false)]
        public abstract bool Run();

        /// <summary>
        /// The asynchronous call to start a process using this Command.
        /// </summary>
        /// <returns>True if able to start, false otherwise</returns>
        public abstract bool AsyncRun();

        /// <summary>
        /// Used to determine if this command has completed or not.
        /// </summary>
        /// <returns>True if this command is complete, false otherwise</returns>
        public abstract bool IsCommandDone();

        #endregion  // Methods
    }  // class Command
}
