/*
 * Declares the credential cache contracts. IBasicCredentialCache holds the basic operations and
 * passes passwords as SecureStringWrapper. IAdvancedCredentialCache adds entry-level access by
 * account id, destination or account. IExternalCredentialCache is the contract a separately built
 * DLL implements, using plain SecureString and a RemoveDestination call that CustomCredentialCache
 * maps RemoveDestinationFromFirstMatch onto.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.CredentialManagement
{
    /// <summary>
    /// Allows for the credential cache to be reused with various different backends.
    /// Melmedex RSM currently uses a local password manager.
    /// </summary>
    public interface IBasicCredentialCache
    {
        void CacheCredentials(IEnumerable<string> cacheDestinations, string accountName,
            SecureStringWrapper password);

        void RemoveAllPasswordEntriesForAccount(string accountName);

        /// <summary>
        /// Returns false when the destination has no cached entry. The default cache then leaves
        /// password null, while the DLL-backed cache hands back an empty wrapper.
        /// </summary>
        bool TryGetCredentialsFromCache(string cacheDestination, out string accountName,
            out SecureStringWrapper password);

        void RemoveDestinationFromFirstMatch(string destination, string accountName);
    }

    /// <summary>
    /// Extra functionality supported by us (GUI etc)
    /// </summary>
    public interface IAdvancedCredentialCache : IBasicCredentialCache
    {
        ReadOnlyCollection<PasswordEntry> GetAllPasswordEntriesForDestination(string cacheDestination);

        ReadOnlyCollection<PasswordEntry> GetAllPasswordEntries();

        /// <summary>
        /// When throwOnNotFound is false, a missing destination yields null instead of an
        /// exception.
        /// </summary>
        PasswordEntry GetPasswordEntryFromCache(string cacheDestination, bool throwOnNotFound);

        PasswordEntry GetPasswordEntry(Guid accountId);

        void RemovePasswordEntry(Guid accountId);

        ReadOnlyCollection<PasswordEntry> GetAllMachineLevelPasswordEntries();

        PasswordEntry GetPasswordEntry(string destinationName);

        void ModifyDestinationList(Guid accountId, IEnumerable<string> updatedDestinationList);

        ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForAccount(string account);
    }




    /// <summary>
    /// Implemented by external caching DLLs named in the PasswordCachingImplementation setting. The
    /// loader instantiates the first exported type that lists this interface.
    /// </summary>
    public interface IExternalCredentialCache
    {
        void CacheCredentials(IEnumerable<string> cacheDestinations, string accountName,
            System.Security.SecureString password);

        void RemoveAllPasswordEntriesForAccount(string accountName);

        bool TryGetCredentialsFromCache(string cacheDestination, out string accountName,
            out System.Security.SecureString password);

        void RemoveDestination(string destination, string accountName);
    }
}
