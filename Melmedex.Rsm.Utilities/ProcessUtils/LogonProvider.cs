using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Type of logon providers
    /// </summary>
    [Flags]
    public enum LogonProvider
    {
        /// <summary>
        /// In Windows NT, the default provider is the windows NT provider
        /// <remarks>Best for Win2000 and higher</remarks>
        /// </summary>
        Default = 0,
        /// <summary>
        /// Specifies that the security negotiate system will be used
        /// <remarks>Best for Win2000 and Higher</remarks>
        /// </summary>
        Negotiate = 3,
        /// <summary>
        /// Specifies that the NTLM system will be used
        /// </summary>
        NTLM = 2,
        /// <summary>
        /// Specifies that the windows NT 35 will be used
        /// </summary>
        WinNT35 = 1
    }
}
