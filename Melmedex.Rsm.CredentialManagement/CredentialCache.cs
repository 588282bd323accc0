/*
 * Chooses and implements the credential cache that stores passwords against named destinations.
 * CredentialCacheFactory reads the PasswordCachingImplementation client setting. A blank value
 * gives a DefaultCredentialCache; any other value is taken as the full path of a DLL whose
 * exported IExternalCredentialCache type is wrapped by CustomCredentialCache. Every
 * DefaultCredentialCache shares one static PasswordManager, which is created from the client user
 * password file on first construction and reloaded by later constructions that find it already
 * set. CustomCredentialCache forwards only the basic operations, converting between
 * SecureStringWrapper and SecureString, and its advanced members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Security;
using System.Security.Authentication;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.CredentialManagement
{
    public static class CredentialCacheFactory
    {
        /// <summary>
        /// Each call builds a new cache object. Null, empty and whitespace-only values all select
        /// the file-based default, so only a non-blank value triggers assembly loading.
        /// </summary>
        public static IAdvancedCredentialCache GetCredentialCache()
        {
            var dllFile = ApplicationConfiguration.AppSettingsConfiguration.ClientSettings.Get<string>("PasswordCachingImplementation");

            if (string.IsNullOrWhiteSpace(dllFile))
            {
                return new DefaultCredentialCache();
            }
            return new CustomCredentialCache(dllFile);
        }

        /// <summary>
        /// Replaces the static PasswordManager shared by every DefaultCredentialCache. Caches
        /// constructed afterwards find it set, so they call Load on the given manager instead of
        /// creating one from the password file.
        /// </summary>
        public static void ForceStaticTestingCredentialCache(PasswordManager manager)
        {
            DefaultCredentialCache.ForceUseOfSpecificManagerForTesting(manager);
        }
    }

    /// <summary>
    /// Adapter over an external IExternalCredentialCache instance that is loaded from a DLL once,
    /// in the constructor, and kept for the adapter's lifetime.
    /// </summary>
    internal class CustomCredentialCache : IAdvancedCredentialCache
    {
        private readonly IExternalCredentialCache _cache;

        public CustomCredentialCache(string dllFileName)
        {
            // Only rooted paths are accepted, so a bare name such as Cache.dll throws here before
            // any assembly is loaded.
            if (!Path.IsPathRooted(dllFileName))
            {
                throw new InvalidOperationException("dll file name for credential caching must be a full path.");
            }
            Assembly assembly = Assembly.LoadFile(dllFileName);
            Type[] types = assembly.GetExportedTypes();
            Type foundType = null;
            // The first exported type whose interface list includes IExternalCredentialCache wins.
            // Any later implementing types in the same assembly are ignored, so the order returned
            // by GetExportedTypes decides between them.
            foreach (Type type in types)
            {
                if (type.GetInterfaces().Contains(typeof(IExternalCredentialCache)))
                {
                    foundType = type;
                    break;
                }
            }
            if (foundType == null)
            {
                throw new ReflectionTypeLoadException(types, new Exception[0],
                    "Type Implementing Melmedex.Rsm.Utilities.Credentials.IBasicCredentialCache not found.");
            }
            // Activator.CreateInstance needs a public parameterless constructor on the chosen
            // type, otherwise construction of the adapter fails here.
            object instance = Activator.CreateInstance(foundType);

            _cache = instance as IExternalCredentialCache;
            if (_cache == null)
            {
                throw new InvalidCastException(SystemMessage.Format(
                                                   "Failed to cast {0} to IBasicCredentialCache", foundType.ToString()));
            }
        }

        #region IBasicCredentialCache Members

        public void CacheCredentials(IEnumerable<string> cacheDestinations, string accountName, SecureStringWrapper password)
        {
            // The external contract takes a plain SecureString, so the wrapper is converted before
            // forwarding.
            _cache.CacheCredentials(cacheDestinations, accountName, password.ToSecureString());
        }

        public void RemoveAllPasswordEntriesForAccount(string accountName)
        {
            _cache.RemoveAllPasswordEntriesForAccount(accountName);
        }

        public bool TryGetCredentialsFromCache(string cacheDestination, out string accountName,
            out SecureStringWrapper password)
        {
            // The out password is a non-null wrapper even when the lookup fails. It is filled from
            // the external SecureString only when the external cache reports success.
            password = new SecureStringWrapper(false);
            SecureString ss;
            if (!_cache.TryGetCredentialsFromCache(cacheDestination, out accountName, out ss))
            {
                return false;
            }
            password.FromSecureString(ss);
            return true;
        }

        public void RemoveDestinationFromFirstMatch(string destination, string accountName)
        {
            // Maps onto the external RemoveDestination call. Which and how many entries are
            // affected is left entirely to the external implementation.
            _cache.RemoveDestination(destination, accountName);
        }

        #endregion

        #region IAdvancedCredentialCache Members

        /// <summary>
        /// The external contract offers no entry-level access, so this and every other advanced
        /// member of the adapter throws NotSupportedException. Only DefaultCredentialCache supports
        /// them.
        /// </summary>
        public ReadOnlyCollection<PasswordEntry> GetAllPasswordEntriesForDestination(string cacheDestination)
        {
            throw new NotSupportedException();
        }

        public ReadOnlyCollection<PasswordEntry> GetAllPasswordEntries()
        {
            throw new NotSupportedException();
        }

        public PasswordEntry GetPasswordEntryFromCache(string cacheDestination, bool throwOnNotFound)
        {
            throw new NotSupportedException();
        }

        public PasswordEntry GetPasswordEntry(Guid accountId)
        {
            throw new NotSupportedException();
        }

        public void RemovePasswordEntry(Guid accountId)
        {
            throw new NotSupportedException();
        }

        public ReadOnlyCollection<PasswordEntry> GetAllMachineLevelPasswordEntries()
        {
            throw new NotSupportedException();
        }

        public PasswordEntry GetPasswordEntry(string destinationName)
        {
            throw new NotSupportedException();
        }

        public void ModifyDestinationList(Guid accountId, IEnumerable<string> updatedDestinationList)
        {
            throw new NotSupportedException();
        }

        public ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForAccount(string account)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// Default caching operation. Uses the local client user password file.
    /// </summary>
    internal class DefaultCredentialCache : IAdvancedCredentialCache
    {
        /// <summary>
        /// Double-checked creation of the shared manager. A caller that sees it unset takes the
        /// lock and checks again, so only one thread creates and loads it. A caller that already
        /// sees it set outside the lock calls Load again to pick up the file's current contents.
        /// </summary>
        public DefaultCredentialCache()
        {
            if (_passwordManager != null)
            {
                _passwordManager.Load();
                return;
            }
            lock (SingletonLock)
            {
                if (_passwordManager != null)
                {
                    return;
                }
                _passwordManager = new PasswordManager(ApplicationConfiguration.ClientUserPasswordPath, true);
                _passwordManager.Load();
            }
        }


        internal static void ForceUseOfSpecificManagerForTesting(PasswordManager testingManager)
        {
            _passwordManager = testingManager;
        }

        #region IBasicCredentialCache Members

        /// <summary>
        /// Caches the credentials. Throws if password is not read only (somewhere else needs to decrypt it)
        /// </summary>
        /// <param name="cacheDestinations">All destinations to cache to</param>
        /// <param name="accountName">the Account to cache with</param>
        /// <param name="password">The password must be read only before you can pass it</param>
        public void CacheCredentials(IEnumerable<string> cacheDestinations, string accountName,
           SecureStringWrapper password)
        {
            // A modifiable wrapper is rejected before any identity checks or encryption take
            // place.
            if (!password.IsReadOnly)
            {
                throw new InvalidCredentialException(Message.Format("Secure password is not read only"));
            }
            // Refuses to cache when user-level encryption is unavailable, and names the current
            // identity in the exception message.
            if (!EncryptionUtilities.CanUseUserLevelEncryption)
            {
                throw new InvalidCredentialException(Message.Format("{0} user is not allowed to cache a password",
                    IdentityHelper.CurrentIdentity));
            }
            Utilities.Credentials.Utilities.CheckIfCurrentUserCanEncryptCredentials(true);

            //empty, but not null.
            var encryptedPassword = new byte[0];
            // If encryption throws, the finally block still gets the empty array rather than null.
            // On success the encrypted bytes are wiped after AddOrUpdatePasswordEntry returns or
            // throws.
            try
            {
                encryptedPassword = EncryptionUtilities.EncryptSecureString(password, accountName, true);
                _passwordManager.AddOrUpdatePasswordEntry(accountName, encryptedPassword, cacheDestinations);
            }
            finally
            {
                EncryptionHelper.SecureClear(encryptedPassword);
            }
        }

        //just removes from the list, instead of deletion.
        
        public void RemoveDestinationFromFirstMatch(string destination, string accountName)
        {
            _passwordManager.RemoveDestinationFromFirstMatch(destination, accountName);
        }

        public void RemoveAllPasswordEntriesForAccount(string accountName)
        {
            // Each matching entry is removed by its AccountId. For an account with no entries the
            // loop removes nothing and no exception is raised.
            ReadOnlyCollection<PasswordEntry> entries = _passwordManager.GetPasswordEntriesForAccount(accountName);
            foreach (PasswordEntry entry in entries)
            {
                _passwordManager.RemovePasswordEntry(entry.AccountId);
            }
        }

        /// <summary>
        /// Returns the account name and password for a given destination.
        /// </summary>
        public bool TryGetCredentialsFromCache(string cacheDestination, out string accountName,
                                               out SecureStringWrapper password)
        {
            // Both outs are set to null first so they hold a defined value on the not-found path,
            // which returns false.
            accountName = null;
            password = null;
            // The entry is disposed when the block exits, after the helper has pulled the account
            // name and password out of it, so callers receive only the extracted values.
            using (PasswordEntry match = _passwordManager.GetPasswordEntry(cacheDestination))
            {
                if (match == null)
                {
                    return false;
                }
                return Utilities.Credentials.Utilities.TryGetPasswordAndUsernameFromPasswordEntry(match, out accountName, out password);
            }


        }

        #endregion

        #region IAdvancedCredentialCache Members

        public PasswordEntry GetPasswordEntry(Guid accountId)
        {
            return _passwordManager.GetPasswordEntry(accountId);
        }

        public void RemovePasswordEntry(Guid accountId)
        {
            _passwordManager.RemovePasswordEntry(accountId);
        }

        public PasswordEntry GetPasswordEntry(string destinationName)
        {
            return _passwordManager.GetPasswordEntry(destinationName);
        }



        public void ModifyDestinationList(Guid accountId, IEnumerable<string> updatedDestinationList)
        {
            _passwordManager.ModifyDestinationList(accountId, updatedDestinationList);
        }

        /// <summary>
        /// Returns all entries related to a certain account.
        /// </summary>
        /// <param name="account">Any combination account@domain or Domain\account is accepted</param>
        public ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForAccount(string account)
        {
            return _passwordManager.GetPasswordEntriesForAccount(account);
        }

        public ReadOnlyCollection<PasswordEntry> GetAllMachineLevelPasswordEntries()
        {
            return _passwordManager.GetAllMachineLevelPasswordEntries();
        }

        /// <summary>
        /// Returns all the password entries for a certain destination. 0 or 1 machine level password entries are expected.
        /// 0+ user level password entries.
        /// </summary>
        public ReadOnlyCollection<PasswordEntry> GetAllPasswordEntriesForDestination(string cacheDestination)
        {
            return _passwordManager.GetPasswordEntriesForDestination(cacheDestination);
        }

        /// <summary>
        /// Gets the machine level entries.
        /// </summary>
        public ReadOnlyCollection<PasswordEntry> GetAllPasswordEntries()
        {
            // Makes the same manager call as GetAllMachineLevelPasswordEntries, so both members
            // return identical results.
            return _passwordManager.GetAllMachineLevelPasswordEntries();
        }

        public PasswordEntry GetPasswordEntryFromCache(string cacheDestination, bool throwOnNotFound)
        {
            PasswordEntry entry = _passwordManager.GetPasswordEntry(cacheDestination);
            // When throwOnNotFound is false, a missing destination returns null and callers must
            // check for it. When it is true, an InvalidCredentialException naming the destination
            // is thrown.
            if (entry == null)
            {
                if (throwOnNotFound)
                {
                    throw new InvalidCredentialException(Message.Format("No cached credentials for destination {0}",
                        cacheDestination));
                }
            }
            return entry;
        }

      



        #endregion

        /// <summary>
        /// Shared by all DefaultCredentialCache instances. It is set once under SingletonLock, or
        /// replaced directly by the testing hook without taking the lock.
        /// </summary>
        private static PasswordManager _passwordManager = null;

        /// <summary>
        /// Guards only the first creation of _passwordManager; later reads and loads run without
        /// it.
        /// </summary>
        private static readonly object SingletonLock = new object();
    }
}
