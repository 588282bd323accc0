using System;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.Utilities.Logon
{
    /// <summary>
    /// GenericLogon class that will be used for basic login tasks that will be done on both Windows and Linux.
    /// This class will be subclassed (we will probably need one for Linux and one for Windows).
    /// As RSM migrates to Linux, more logon, logoff tasks will be moving into this class.
    /// </summary>
    public abstract class GenericLogon
    {
        /// <summary>
        /// Logon User implementation is platform specific so windows and linux logon will implement them seperately
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="domain">domain</param>
        /// <param name="password">password</param>
        /// <param name="type">type</param>
        /// <param name="provider">provider</param>
        /// <param name="doRetry">doRetry</param>
        /// <returns>Returns a token handle on success</returns>
        public abstract IntPtr LogonUser(string user, string domain, SecureStringWrapper password, ProcessUtils.LogonType type, ProcessUtils.LogonProvider provider, bool doRetry);




        /// <summary>
        /// Logon User implementation is platform specific so windows and linux logon will implement them seperately
        /// </summary>
        public abstract IntPtr LogonUser(string currentuser, string user, string domain, PasswordEntry credentials, ProcessUtils.LogonType type, ProcessUtils.LogonProvider provider, bool doRetry, IDictionary<string, string> environment);

        /// <summary>
        /// Protected constructor. Client must construct appropriate subclass.
        /// </summary>
        protected GenericLogon()
        {
            // Null means no working directory has been chosen; the public setter is the only way
            // to give it a value.
            WorkingDirectory = null;
        }

        /// <summary>
        /// Working directory used for commands run as the logged on user.
        /// </summary>
        public string WorkingDirectory { get; set; }


        /// <summary>
        /// Adjust token privilege
        /// </summary>
        internal virtual void AdjustTokenPrivilege(ref IntPtr token, string privilege)
        {
        }

        /// <summary>
        /// load user profile
        /// </summary>
        public virtual void LoadUserProfile(string username)
        {
        }

        /// <summary>
        /// Log off user
        /// </summary>
        public virtual void LogOffUser()
        {
        }

        /// <summary>
        /// post login task
        /// </summary>
        public virtual void PostLogonTasks(string user, string domain, SecureStringWrapper password)
        {
        }

        /// <summary>
        /// Check if user is in group
        /// </summary>
        public virtual bool IsMemberOfGroup(string groupName, string name)
        {
            // There is no default answer here, so a caller gets NotSupportedException unless the
            // subclass overrides this check.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Log with different log levels
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        protected void LogMessage(LogLevel level, string message)
        {
            LogService.Log(level, message);
        }

        /// <summary>
        /// This overload logs at INFO.
        /// </summary>
        protected void LogMessage(string message)
        {
            LogMessage(LogLevel.INFO, message);
        }

        /// <summary>
        /// This goes to the same LogService call as LogMessage, so a displayed message is also a
        /// logged one at the given level.
        /// </summary>
        protected void DisplayMessage(LogLevel level, string message)
        {
            LogService.Log(level, message);
        }

        /// <summary>
        /// This overload displays at INFO.
        /// </summary>
        protected void DisplayMessage(string message)
        {
            DisplayMessage(LogLevel.INFO, message);
        }

        /// <summary>
        /// Create Logon throught factory pattern
        /// </summary>
        public static GenericLogon CreateLogonForCurrentPlatform()
        {
            // Only PlatformID.Unix selects LinuxLogon; every other platform value falls through to
            // WindowsLogon.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return new LinuxLogon();
            }

            return new WindowsLogon();
        }
    }
}
