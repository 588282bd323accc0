/*
 * Credential validator that logs one notice and reports every user name and password as valid,
 * without looking at any argument.
 */
using Melmedex.Rsm.Utilities;



namespace Melmedex.Rsm.CredentialManagement
{
    internal class A365CredentialValidator : ICredentialValidator
    {
        public bool ValidateCredentials(string userName, SecureStringWrapper password, string clusterConfigName, string machineIdentifier)
        {
            LogService.Info("A365 Credential Handling is currently ignored.");
            return true;
        }
    }
}
