using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

// @cond
namespace Melmedex.Rsm.Utilities.Credentials
{
    /// <summary>
    /// Chooses the DPAPI scope for ProtectedData and passes the other arguments through unchanged.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class DataProtectionWrapper
    {
        /// <summary>
        /// Method to encrypt data with the Data Protection API using the LocalMachine scope.
        /// </summary>
        /// <param name="userData"></param>
        /// <param name="optionalEntropy"></param>
        /// <param name="useUserScope">
        /// Whether to the key should be encrypted using User Space or just based on the computer, this is for testing purposes as the check
        /// of the security principal can be different between the test environment and the production environment.
        /// </param>
        /// <returns>Encrypted byte array.</returns>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, bool useUserScope)
        {
            // CurrentUser data can be unprotected only by the same Windows user. LocalMachine data
            // can be unprotected by any process on the same machine.
            if (useUserScope)
            {
                return ProtectedData.Protect(userData, optionalEntropy, DataProtectionScope.CurrentUser);
            }
            return ProtectedData.Protect(userData, optionalEntropy, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Method to unprotect data with the Data Protection API using the LocalMachine scope.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="optionalEntropy"></param>
        /// <param name="useUserScope">
        /// Whether to the key should be encrypted using User Space or just based on the computer, this is for testing purposes as the check
        /// of the security principal can be different between the test environment and the production environment.
        /// </param>
        /// <returns>Decrypted byte array.</returns>
        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, bool useUserScope)
        {
            // Unprotect must use the same scope and the same entropy bytes as the matching Protect
            // call, or ProtectedData throws a CryptographicException.
            if (useUserScope)
            {
                return ProtectedData.Unprotect(encryptedData, optionalEntropy, DataProtectionScope.CurrentUser);
            }
            return ProtectedData.Unprotect(encryptedData, optionalEntropy, DataProtectionScope.LocalMachine);
        }
    }
}

// @endcond
