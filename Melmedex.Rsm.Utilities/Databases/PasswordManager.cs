using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Databases
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class PasswordManager : AbstractDatabaseOperations<PasswordEntry>, IExtendedPasswordDatabaseInteractor
    {
        #region Constructors
        /// <summary>
        /// Create a new password manager object.  This object will be used on both the client and 
        /// service side of RSM to manage passwords.
        /// 
        /// The list of passwords will be loaded from disk as part of constructor processing
        /// </summary>
        public PasswordManager(string fileName)
            : base(fileName, false, "userDatabase", "1")
        {
            AutoSave = true;
        }

        /// <summary>
        /// Create a new password manager object, choosing whether changes are saved to disk immediately.
        /// 
        /// The list of passwords will be loaded from disk as part of constructor processing
        /// </summary>
        public PasswordManager(string fileName, bool autoSave)
            : base(fileName, false, "userDatabase", "1")
        {
            AutoSave = autoSave;
        }
        #endregion

        #region Properties
        public bool AutoSave { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// The password database has no default entry, so nothing is added.
        /// </summary>
        protected override void AddDefaultDatabaseEntry()
        {
        }

        #region IPasswordDatabaseInteractor Members

        /// <summary>
        /// This method will create a new passwordEntry on the current platform.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="encryptedPassword"></param>
        /// <param name="destinations"></param>
        public PasswordEntry AddPasswordEntry(string userName, byte[] encryptedPassword, IEnumerable<string> destinations)
        {
            // The entry is stamped with the identity of the current user.
            var localEntry = new PasswordEntry(IdentityHelper.CurrentIdentity, userName, encryptedPassword, destinations);
            return HandleDuplicateDestinationEntriesAndAdd(localEntry);
        }

        /// <summary>
        /// This method will create a new one or two PasswordEntries: one for Windows only and/or one for Linux only.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="encryptedPassword"></param>
        /// <param name="passwordScope">Identifies whether the password should apply to all machines, just Windows/Linux machines, or an individual machine</param>
        public PasswordEntry AddPasswordEntry(string userName, byte[] encryptedPassword, MachineScope passwordScope)
        {
            var localEntry = new PasswordEntry(IdentityHelper.CurrentIdentity, userName, encryptedPassword, passwordScope);
            return HandleDuplicateDestinationEntriesAndAdd(localEntry);
        }


        /// <summary>
        /// This call will create a new passwordEntry with the supplied destinations if the passwordEntry doesn't exist.
        /// If the password entry does exist, this method will move all matching destinations to
        /// the new passwordEntry.
        /// If, as a result of moving the destinations all other passwordEntries end up with zero destinations these
        /// passwordEntries will also be deleted.
        /// Finally, if as a result of moving destinations, another passwordEntry will have duplicate destinations
        /// these passwordEntries will be updated such that the new entry will have preference of any duplicate
        /// destinations.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="encryptedPassword"></param>
        /// <param name="destinations"></param>
        /// <returns></returns>
        public PasswordEntry AddOrUpdatePasswordEntry(string userName, byte[] encryptedPassword, IEnumerable<string> destinations)
        {
            // Only single-machine entries are considered, so broader-scope entries for the same
            // user are left alone.
            List<Guid> ids = GetPasswordEntriesForAccount(userName).Select(x => x.AccountId).ToList();
            var merged = new HashSet<string>();
            if (ids.Any())
            {
                // The first matching entry keeps its id; all matching entries are removed and
                // their destinations pooled into one set, which drops duplicates.
                Guid usedId = ids.First();
                PasswordEntry oldpe = GetPasswordEntry(usedId);
                foreach (Guid id in ids)
                {
                    PasswordEntry removee = GetPasswordEntry(id);
                    foreach (string dest in removee.Destinations)
                        merged.Add(dest);
                    RemovePasswordEntry(id);
                }
                foreach (string dest in destinations)
                    merged.Add(dest);
                // The saved copy of the kept entry is re-added, which also strips its destinations
                // from other entries and removes other single-machine entries for that user name.
                HandleDuplicateDestinationEntriesAndAdd(oldpe);
                ModifyPassword(usedId, encryptedPassword);
                // The merged set holds the old destinations plus the new ones, so the single entry
                // ends up with all of them.
                ModifyDestinationList(usedId, merged);
                return GetPasswordEntry(usedId);
            }
            return AddPasswordEntry(userName, encryptedPassword, destinations);
        }


        /// <summary>
        /// Remove a PasswordEntry from persistent storage.
        /// </summary>
        public void RemovePasswordEntry(Guid accountId)
        {
            // Throws for the empty Guid or an unknown id, so callers never silently remove
            // nothing.
            PasswordEntry perToRemove = ValidateAccountId(accountId);

            Database.Remove(perToRemove);

            if (AutoSave)
                Save();
        }

        /// <summary>
        /// Delete the old password and encrypt and store a new password for the passwordEntry.
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="newEncryptedPassword"></param>
        public void ModifyPassword(Guid accountId, byte[] newEncryptedPassword)
        {
            PasswordEntry per = ValidateAccountId(accountId);

            per.ChangePassword(newEncryptedPassword);

            if (AutoSave)
                Save();
        }

        /// <summary>
        /// Modify the password based on armored password and username.
        /// </summary>
        public void ModifyPassword(Guid accountId, SecureStringWrapper password)
        {
            PasswordEntry per = ValidateAccountId(accountId);

            // The check runs before encrypting so a user who cannot encrypt fails before the entry
            // is touched.
            Credentials.Utilities.CheckIfCurrentUserCanEncryptCredentials(true);
            byte[] encryptedPassword = null;
            try
            {
                encryptedPassword = EncryptionUtilities.EncryptSecureString(password, per.GetUserNameForThisPlatform(), true);
                per.ChangePassword(encryptedPassword);
            }
            finally
            {
                // The encrypted bytes are cleared even if encryption or the change fails, so the
                // local buffer is wiped in every case.
                EncryptionHelper.SecureClear(encryptedPassword);
            }

            if (AutoSave)
                Save();
        }

        /// <summary>
        /// Modify the list of destinations associated with a given passwordEntry.
        /// All duplicates will be removed from this list.
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="updatedDestinationList"></param>
        public void ModifyDestinationList(Guid accountId, IEnumerable<string> updatedDestinationList)
        {
            PasswordEntry pe = ValidateAccountId(accountId);
            pe.Destinations.Clear();
            // Other entries lose any destination in the new list before it is added here, so each
            // destination belongs to one entry.
            RemoveDuplicateDestinationEntries(updatedDestinationList);
            pe.Destinations.AddRange(updatedDestinationList);
            if (AutoSave)
                Save();
        }

        /// <summary>
        /// Remove a passwordEntry from persistent storage which is associated with a destination.
        /// </summary>
        public void RemoveDestinationFromFirstMatch(string destination, string userName = null)
        {
            // The lookup falls back to an all-machines entry when no entry names the destination.
            PasswordEntry pe = GetPasswordEntry(destination);
            if (userName != null)
            {
                if (pe == null)
                {
                    throw new InvalidOperationException(Message.Format("No Account associated with the destination '{0}'", destination));
                }
                // Only the first user name of the entry is compared with the given one.
                if (userName != pe.UserName[0].ToString())
                {
                    throw new InvalidOperationException(Message.Format("Unexpected Account associated with the destination '{0}'", destination));
                }
            }
            if (pe == null) return;
            Guid guid = pe.AccountId;
            if (guid == default(Guid)) return;
            var destinations = new List<string>(pe.Destinations);
            // An all-machines fallback entry does not list the destination, so this returns
            // without changing anything.
            if (!destinations.Contains(destination)) return;
            // Removing the last destination removes the whole entry rather than leaving one with
            // none.
            if (destinations.Count == 1)
            {
                RemovePasswordEntry(guid);
                return;
            }
            destinations.Remove(destination);
            ModifyDestinationList(guid, destinations);
        }

        /// <summary>
        /// Returns a deep copy of the first password entry in the database or null if the database is empty.
        /// </summary>
        /// <returns>Null if no entry is found, otherwise a valid PasswordEntry</returns>
        public PasswordEntry GetPasswordEntry()
        {
            PasswordEntry pe = Database.FirstOrDefault();
            if (pe != null)
            {
                // A copy is returned, so changes by the caller do not reach the store.
                return pe.Duplicate(IdentityHelper.CurrentIdentity);
            }
            return null;
        }


        /// <summary>
        /// Returns a deep copy of the first usable PasswordEntry on disk or 'null' if none is found.  The first PasswordEntry is defined as 
        /// either the first PasswordEntry whose destinations contain the supplied destination or if no match is found then
        /// the first PasswordEntry which applies to all machines.  If there are no matches return null.
        /// </summary>
        /// <param name="destinationName"></param>
        /// <returns>Null if no entry is found, otherwise a valid PasswordEntry</returns>
        public PasswordEntry GetPasswordEntry(string destinationName)
        {
            // Destinations match regardless of case.
            PasswordEntry pe = Database.FirstOrDefault(x => x.Destinations.Contains(destinationName, StringComparer.InvariantCultureIgnoreCase));

            if (pe == null)
                pe = Database.FirstOrDefault(x => x.PasswordScope[0] == MachineScope.AllMachines);

            if (pe != null)
            {
                return pe.Duplicate(IdentityHelper.CurrentIdentity);
            }
            return null;
        }

        /// <summary>
        /// Returns a deep copy of the PasswordEntry on disk with the accountId specified or throws if none is found.
        /// </summary>
        /// <returns>a valid PasswordEntry</returns>
        public PasswordEntry GetPasswordEntry(Guid accountId)
        {
            return ValidateAccountId(accountId).Duplicate(IdentityHelper.CurrentIdentity);
        }

        /// <summary>
        /// Returns a copy of all PasswordEntries identified as single machine entries available on disk
        /// </summary>
        /// <returns>an array of machine-specific PasswordEntry</returns>
        public ReadOnlyCollection<PasswordEntry> GetAllMachineLevelPasswordEntries()
        {
            var pe = Database.Where(x => x.PasswordScope[0] == MachineScope.SingleMachine).Select(x => x.Duplicate(IdentityHelper.CurrentIdentity)).ToList();
            return pe.AsReadOnly();
        }


        /// <summary>
        /// Returns a copy of all machine level PasswordEntries where the supplied destination is in the destination list.
        /// </summary>
        /// <param name="destination"></param>
        /// <returns></returns>
        public ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForDestination(string destination)
        {
            ReadOnlyCollection<PasswordEntry> accounts = GetAllMachineLevelPasswordEntries();

            if (String.IsNullOrEmpty(destination))
                return accounts;

            // Unlike the lookup by destination, this match is case sensitive.
            var results = accounts.Where(passwordEntry => passwordEntry.Destinations.Count > 0 && passwordEntry.Destinations.Contains(destination)).ToList();

            return results.AsReadOnly();
        }

        /// <summary>
        /// Returns a copy of all machine level PasswordEntries where the supplied account exists.
        /// </summary>
        /// <param name="account">user name</param>
        /// <returns></returns>
        public ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForAccount(string account)
        {
            ReadOnlyCollection<PasswordEntry> accounts = GetAllMachineLevelPasswordEntries();

            // An entry matches if any of its user names equals the account exactly.
            var results = accounts.Where(passwordEntry => passwordEntry.UserName.Count > 0 && passwordEntry.UserName.Select(s => s.ToString()).Contains(account)).ToList();

            return results.AsReadOnly();
        }
        #endregion

        #endregion
        #region Private members

        /// <summary>
        /// This method will remove preexisting entries and add an entry to the database.
        /// If the passwordEntry creates duplicate destination entries all preexisting entries will have
        /// the destination removed and existing passwordEntries may be remove because of lack of remaining destinations.
        /// The caller is assumed to be Locking the database while queries are performed.
        /// </summary>
        /// <param name="passwordEntry"></param>
        PasswordEntry HandleDuplicateDestinationEntriesAndAdd(PasswordEntry passwordEntry)
        {
            var perToRemoveOnSave = new List<PasswordEntry>();
            // The scope decides which existing entries are replaced: all-machines wipes the whole
            // store, while a platform-wide scope removes the same platform scope, all-machines and
            // single-machine entries.
            switch (passwordEntry.PasswordScope[0])
            {
                case MachineScope.AllMachines:
                    Database.Clear();
                    break;
                case MachineScope.AllLinuxMachines:
                    perToRemoveOnSave =
                        Database.Where(
                            x =>
                            x.PasswordScope[0] == MachineScope.AllLinuxMachines ||
                            x.PasswordScope[0] == MachineScope.AllMachines || x.PasswordScope[0] == MachineScope.SingleMachine).ToList();
                    break;
                case MachineScope.AllWindowsMachines:
                    perToRemoveOnSave =
                        Database.Where(
                            x =>
                            x.PasswordScope[0] == MachineScope.AllWindowsMachines ||
                            x.PasswordScope[0] == MachineScope.AllMachines || x.PasswordScope[0] == MachineScope.SingleMachine).ToList();
                    break;
                case MachineScope.SingleMachine:
                    perToRemoveOnSave =
                        Database.Where(
                            x =>
                            x.PasswordScope[0] == MachineScope.AllWindowsMachines ||
                            x.PasswordScope[0] == MachineScope.AllLinuxMachines || x.PasswordScope[0] == MachineScope.AllMachines).ToList();
                    // Throws if the user already has a single-machine entry; on success the new
                    // destinations are stripped from every other entry.
                    RemoveDuplicateEntriesFromDatabase(passwordEntry.Destinations, passwordEntry.GetUserNameForThisPlatform(), true);

                    break;
                default:
                    throw new InvalidOperationException("Unknown MachineScope Enumeration.");
            }

            foreach (PasswordEntry per in perToRemoveOnSave)
                Database.Remove(per);


            // A copy is stored, so the entry returned to the caller is not the stored object.
            Database.Add(passwordEntry.Duplicate(IdentityHelper.CurrentIdentity));

            if (AutoSave)
                Save();

            return passwordEntry;
        }

        /// <summary>
        /// This method will remove passwordEntries and update passwordEntries such that the supplied collection of
        /// destinations does not exist in any passwordEntry.  If a passwordEntry doesn't have any destinations left it
        /// will be removed from persistent storage.
        /// The caller is assumed to be Locking the database while queries are performed.
        /// </summary>
        /// <param name="destinationList"></param>
        void RemoveDuplicateDestinationEntries(IEnumerable<string> destinationList)
        {
            RemoveDuplicateEntriesFromDatabase(destinationList, null, true);
        }

        /// <summary>
        /// This method will remove passwordEntries and update passwordEntries such that the supplied collection of
        /// destinations does not exist in any passwordEntry.  If a passwordEntry doesn't have any destinations left it
        /// will be removed from persistent storage.
        /// The caller is assumed to be Locking the database while queries are performed.
        /// </summary>
        /// <param name="destinationList"></param>
        /// <param name="accountName">name of associated account whose entries are exempt from cleaning</param>
        /// <param name="throwOnDuplicateAccountName">wheteher to throw if an entry with duplicate account exists</param>
        /// <returns>all the destinations which were remove from the database that didn't already exist in the passed in list</returns>
        IEnumerable<string> RemoveDuplicateEntriesFromDatabase(IEnumerable<string> destinationList, string accountName, bool throwOnDuplicateAccountName)
        {
            // The returned set holds the given destinations plus those of the removed entries for
            // the account.
            var mergedDestinations = new HashSet<string>(destinationList);

            if (!string.IsNullOrEmpty(accountName))
            {
                // Matched entries are gathered into a list before removal so the collection is not
                // changed while it is being enumerated.
                var entriesForAccount = Database.Where(x => x.GetUserNameForThisPlatform() == accountName && x.PasswordScope[x.GetPasswordIndex] == MachineScope.SingleMachine).ToList();
                if (throwOnDuplicateAccountName && entriesForAccount.Any())
                    throw new InvalidOperationException("Can not add a new passwordEntry with a duplicate account name.");

                foreach (PasswordEntry pe in entriesForAccount)
                {
                    foreach (string destination in pe.Destinations)
                    {
                        mergedDestinations.Add(destination);
                    }
                    Database.Remove(pe);
                }
            }
            foreach (string destination in destinationList)
            {
                // Entries emptied here are removed, so no entry is left with no
                // destinations.
                IEnumerable<PasswordEntry> entriesWhichContainDestination = Database.Where(x => x.Destinations.Contains(destination, StringComparer.InvariantCultureIgnoreCase)).ToList();
                foreach (PasswordEntry pe in entriesWhichContainDestination)
                {
                    pe.Destinations.RemoveAll(x => x.Equals(destination, StringComparison.InvariantCultureIgnoreCase));
                    if (pe.Destinations.Count == 0)
                        Database.Remove(pe);
                }
            }
            return mergedDestinations;
        }

        /// <summary>
        /// Return the passwordEntry with the specified accountId or throw an exception if not found.
        /// </summary>
        PasswordEntry ValidateAccountId(Guid accountId)
        {
            // The empty Guid is rejected outright because entries are identified only by their id.
            if (accountId == default(Guid))
                throw new ArgumentException("accountId is not allowed to be null or default.");

            PasswordEntry pf = Database.FirstOrDefault(x => x.AccountId.Equals(accountId));

            if (pf == null)
                throw new InvalidOperationException("No Account found with the supplied accountId");
            return pf;
        }
        #endregion
    }
}
