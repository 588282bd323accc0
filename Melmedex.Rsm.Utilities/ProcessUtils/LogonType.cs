using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Type of logon permitted by the operating system for a user
    /// </summary>
    [Flags]
    public enum LogonType
    {
        /// <summary>
        /// This logon type is intended for users who will be interactively using the computer, 
        /// such as a user being logged on  by a terminal server, remote shell, 
        /// or similar process.
        /// This logon type has the additional expense of caching logon information for disconnected 
        /// operations; therefore, it is inappropriate for some client/server applications,
        /// such as a mail server.
        /// </summary>
        Interactive = 0x00000002,
        /// <summary>
        /// This logon type is intended for high performance servers to authenticate clear text 
        /// passwords. LogonUser does not cache credentials for this logon type.
        /// </summary>
        Network = 0x00000003,
        /// <summary>
        /// This logon type is intended for batch servers,	where processes may be executing 
        /// on behalf of a user without their direct intervention. This type is also for
        /// higher performance servers that process many plain-text authentication attempts
        /// at a time, such as mail or Web servers. LogonUser does not cache credentials for this logon type.
        /// </summary>
        Batch = 0x00000004,
        /// <summary>
        /// Network Services Logon Type.Indicates a service-type logon.The account 
        /// provided must have the service privilege enabled.
        /// </summary>
        Service = 0x00000005,
        /// <summary>
        /// A session created by unlocking a locked screen.
        /// </summary>
        Unlock = 0x00000007,
        /// <summary>
        /// Like Network, but the credentials are kept so the logon session can reach network resources.
        /// </summary>
        NetworkClear = 0x00000008,
    }
}
