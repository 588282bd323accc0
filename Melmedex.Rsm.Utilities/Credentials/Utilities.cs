using System.Management;
using System.Security.Authentication;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Credentials
{
    /// <summary>
    /// Utility class to support working with password entries
    /// </summary>
    public static class Utilities
    {
        internal static bool TryGetPasswordAndUsernameFromPasswordEntry(PasswordEntry entry, out string username, out SecureStringWrapper password)
        {
            username = null;
            password = null;
            if(entry == null)
            {
                return false;
            }
            username = entry.GetUserNameForThisPlatform();
            // The password is decrypted before the name is checked, so a blank user name still
            // costs one decryption before false is returned.
            password = EncryptionUtilities.GetPassword(username, entry.GetEncryptedPasswordForThisPlatform(), true); 
            if(string.IsNullOrWhiteSpace(username))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines whether or not the current identity is allowed to perform cashing operations.  Currently, this requires
        /// that the identity logged in is not LocalSystem (defnied as NT AUTHORITY\SYSTEM).
        /// </summary>
        /// <returns></returns>
        public static bool CheckIfCurrentUserCanEncryptCredentials(bool throwOnFailure)
        {

            // When throwOnFailure is false, the result is only reported and never enforced here.
            var canEncrypt = EncryptionUtilities.CanUseUserLevelEncryption;
            if(!canEncrypt)
            {
                if(throwOnFailure)
                {
                    throw new InvalidCredentialException(
                        Message.Format("{0} user is not allowed to cache a password", IdentityHelper.CurrentIdentity));
                }
            }
            return canEncrypt;
        }
    }
}
