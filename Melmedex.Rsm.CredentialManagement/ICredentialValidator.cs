using System.Security;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.CredentialManagement
{
    /// <summary>
    /// Internal counterpart of IExternalCredentialValidator that takes SecureStringWrapper.
    /// CustomCredentialValidator adapts one to the other.
    /// </summary>
    internal interface ICredentialValidator
    {
        bool ValidateCredentials(string userName, SecureStringWrapper password, string clusterConfigName, string machineIdentifier);
    }

    /// <summary>
    /// This should be implemented externally if you wish to use credential validation.
    /// You should place your dlls on the computer and refer to them by their full path.
    /// </summary>
    public interface IExternalCredentialValidator
    {
        /// <summary>
        /// Returns whether the credentials are valid.
        /// </summary>
        bool ValidateCredentials(string userName, SecureString password, string clusterConfigName, string machineIdentifier);
    }
}
