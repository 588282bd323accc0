/*
 * Checks a user's credentials for a machine. A local machine passes without any check; otherwise a
 * user proxy is launched with the credentials and asked to validate them.
 */
namespace Melmedex.Rsm.JobManagement.Utilities
{
    using CredentialManagement;
    using GeneralUtilities;
    using ManagementUtilities;
    using UPUtilities;
    using Melmedex.Rsm.Utilities;

    public class DefaultCredentialValidator : ICredentialValidator
    {
        public bool ValidateCredentials(string userName, SecureStringWrapper password, string clusterConfigName, string machineIdentifier)
        {
            // A null or empty machine identifier throws ArgumentNullException inside
            // IsLocalMachine. The ForceRemoting setting sends local machines through the full
            // check.
            if (NetworkUtilities.IsLocalMachine(machineIdentifier))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(userName) || password == null)
            {
                return false;
            }

            // The launcher is disposed when the check returns, on every return path.
            using (var launcher = ManagementUtilities.Utilities.InitializeProxyLauncher(userName, password, machineIdentifier))
            {
                var result = launcher.LaunchProxyProcess(0);
                //when the UP cannot be started, the credentials cannot be confirmed on the remote machine
                if (!result.Item4 && result.Item2 != 0)
                {
                    return false;
                }

                return launcher.ValidateCredentials();
            }
        }
    }
}
