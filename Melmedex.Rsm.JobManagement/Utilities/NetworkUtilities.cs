/*
 * Decides whether a host counts as local, and the ForceRemoting app setting makes every host count
 * as remote.
 */
namespace Melmedex.Rsm.JobManagement.Utilities
{
    using ManagementUtilities;
    using System;

    public static class NetworkUtilities
    {
        internal static bool IsLocalMachine(string submitHost)
        {
            // A null or empty host name throws rather than returning false.
            if (String.IsNullOrEmpty(submitHost))
            {
                throw new ArgumentNullException("submitHost");
            }

            if (GlobalProperties.GetAppSetting<bool>("ForceRemoting"))
            {
                return false;
            }
            return GeneralUtilities.NetworkUtilities.IsLocalMachine(submitHost);
        }
    }
}
