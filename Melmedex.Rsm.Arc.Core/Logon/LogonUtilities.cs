using System;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Logon;
using Melmedex.Rsm.Utilities.Locale;
using ProcessUtils = Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.Arc.Core.Logon
{
    public class LogonUtilities
    {
        /// <summary>
        /// Login the user given by username with the given password (pass phrase) and starts the user's environment
        /// </summary>
        /// <returns>
        /// Handle to the session that the user is logged on to
        /// </returns>
        public static IntPtr LoginUser(PasswordEntry credentials, GenericLogon logon, string workingDirectory, IDictionary<string, string> environment)
        {
            // Check user is valid
            CheckUserIsValid(credentials.GetUserNameForThisPlatform());

            // try to login as this user
            string domain, pureUserName;

            // Splits a domain-qualified name into its domain and bare user name for the logon
            // call.
            IdentityHelper.SplitIdentity(credentials.GetUserNameForThisPlatform(), out domain, out pureUserName);

            LogService.Debug(SystemMessage.Format("Logging on {0}. Domain:{1}  UserName:{2}", credentials.GetUserNameForThisPlatform(), domain, pureUserName));
            IntPtr sessionHandle = logon.LogonUser(IdentityHelper.CurrentIdentity, pureUserName, domain, credentials, ProcessUtils.LogonType.Interactive, ProcessUtils.LogonProvider.Default, true, environment);
            // Loads the profile after logon, so the user's environment is available to the
            // launched process.
            logon.LoadUserProfile(pureUserName);

            // only relevant for Windows
            if (logon is WindowsLogon)
                logon.WorkingDirectory = workingDirectory;

            return sessionHandle;
        }

        /// <summary>
        /// Checks the validity of the user
        /// </summary>
        /// <param name="logonIdentity"></param>
        public static void CheckUserIsValid(string logonIdentity)
        {
            // Check to see if the user is null or empty
            if (String.IsNullOrWhiteSpace(logonIdentity)) throw new ArgumentNullException(logonIdentity);

            // Do not allow the special administrator account for the local machine
            if (IdentityHelper.IsSpecialAdminAccount(logonIdentity))
                throw new InvalidOperationException(SystemMessage.Format("Melmedex Rsm Cluster Can not run jobs as {0}.", logonIdentity));
        }

    }
}
