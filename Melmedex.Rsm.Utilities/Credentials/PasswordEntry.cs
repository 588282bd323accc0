using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Credentials
{
    /// <summary>
    /// A wire transportable password entry.
    /// </summary>
    public class PasswordEntry : AbstractPacketDataHandler<PasswordEntry>, IDisposable
    {
        /// <summary>
        /// Marker stored in the transport slots when no transport encryption is done; the receiving
        /// side compares slot 0 against it to skip decryption.
        /// </summary>
        private static readonly byte[] LocalTransportBytes = new byte[] { 0xF, 0x61, 0x17, 0xF3, 0x13, 0x2D, 0x9A };
        private const bool Debug = false;

        private bool _dummyEntry;
        private bool _dualEntries;

        private bool _disposed;

        /// <summary>
        /// The PasswordEntry constructor (empty version used for initialization)
        /// </summary>
        public PasswordEntry()
        {
            // Every list starts with exactly one entry so index 0 is always readable, even on an
            // instance that ReadFromXml will fill later.
            Destinations = new List<string>();
            UserNameAsLaunched = string.Empty;
            UserName = new ReadOnlyCollection<StringBuilder>(new List<StringBuilder> { new StringBuilder() });
            PasswordScope = new ReadOnlyCollection<MachineScope>(new List<MachineScope> { MachineScope.AllMachines });
            EncryptedPassword = new ReadOnlyCollection<byte[]>(new List<byte[]> { new byte[] { } });
            TransportEncryptedPassword = new List<byte[]> { new byte[] { } };
            AccountId = new Guid();
        }

        /// <summary>
        /// The PasswordEntry constructor
        /// </summary>
        internal PasswordEntry(Guid accountId, string userNameAsLaunched, string userName, byte[] encryptedPassword, MachineScope passwordScope, IEnumerable<string> destinations)
            : this()
        {
            if (destinations == null)
            {
                throw new ArgumentNullException("destinations");
            }
            // The caller's array is copied into a fresh buffer, so clearing this entry's bytes
            // later leaves the caller's array intact, and the other way round.
            EncryptedPassword = new ReadOnlyCollection<byte[]>(new List<byte[]> { new byte[encryptedPassword.Length] });
            Buffer.BlockCopy(encryptedPassword, 0, EncryptedPassword[0], 0, encryptedPassword.Length);
            UserNameAsLaunched = userNameAsLaunched;
            UserName = new ReadOnlyCollection<StringBuilder>(new List<StringBuilder> { new StringBuilder(userName) });
            PasswordScope = new ReadOnlyCollection<MachineScope>(new List<MachineScope> { passwordScope });
            Destinations = new List<string>(destinations);
            AccountId = accountId;
        }

        /// <summary>
        /// The PasswordEntry constructor
        /// </summary>
        private PasswordEntry(Guid accountId, string userNameAsLaunched, List<string> userName, List<byte[]> encryptedPassword, List<MachineScope> passwordScope, IEnumerable<string> destinations)
            : this()
        {
            if (destinations == null)
            {
                throw new ArgumentNullException("destinations");
            }
            // One password means a single platform and two means a Windows and a Linux password;
            // each user name and scope must line up by index with its password.
            if (encryptedPassword.Count == 1)
            {
                EncryptedPassword = new ReadOnlyCollection<byte[]>(new List<byte[]>
                {
                    new byte[encryptedPassword[0].Length],
                });
                Buffer.BlockCopy(encryptedPassword[0], 0, EncryptedPassword[0], 0, encryptedPassword[0].Length);
                TransportEncryptedPassword = new List<byte[]>
                {
                    new byte[] { }
                };
                if (userName.Count != 1)
                {
                    throw new InvalidOperationException("userName list must be the same length as the password list");
                }
                if (passwordScope.Count != 1)
                {
                    throw new InvalidOperationException("passwordScope list must be the same length as the password list");
                }
            }
            else if (encryptedPassword.Count == 2)
            {
                _dualEntries = true;
                EncryptedPassword = new ReadOnlyCollection<byte[]>(new List<byte[]>
                {
                    new byte[encryptedPassword[0].Length],
                    new byte[encryptedPassword[1].Length]
                });
                Buffer.BlockCopy(encryptedPassword[0], 0, EncryptedPassword[0], 0, encryptedPassword[0].Length);
                Buffer.BlockCopy(encryptedPassword[1], 0, EncryptedPassword[1], 0, encryptedPassword[1].Length);
                TransportEncryptedPassword = new List<byte[]>
                {
                    new byte[] { },
                    new byte[] { }
                };
                if (userName.Count != 2)
                {
                    throw new InvalidOperationException("userName list must be the same length as the password list");
                }
                if (passwordScope.Count != 2)
                {
                    throw new InvalidOperationException("passwordScope list must be the same length as the password list");
                }
            }
            else if (encryptedPassword.Count > 2 || userName.Count > 2 || passwordScope.Count > 2)
            {
                throw new InvalidOperationException("Cannot pass more than a linux and windows password at one time.");
            }

            UserNameAsLaunched = userNameAsLaunched;
            // Each name is rebuilt as a new StringBuilder, so clearing this entry's names does not
            // touch the source strings' builders.
            UserName =
                new ReadOnlyCollection<StringBuilder>(
                    userName.Select(s => new StringBuilder(s)).ToList());
            PasswordScope = new ReadOnlyCollection<MachineScope>(new List<MachineScope>(passwordScope));
            Destinations = new List<string>(destinations);
            AccountId = accountId;
        }

        /// <summary>
        /// A constructor of the PasswordEntry class
        /// </summary>
        /// <param name="userNameAsLaunched">The name of the user that launched the client process</param>
        /// <param name="userName">The user associated with the cached credential</param>
        /// <param name="encryptedPassword">The encrypted password</param>
        /// <param name="passwordScope">The machines on which the password will be used</param>
        public PasswordEntry(string userNameAsLaunched, string userName, byte[] encryptedPassword, MachineScope passwordScope)
            : this(Guid.NewGuid(), userNameAsLaunched, userName, encryptedPassword, passwordScope, new List<string>())
        {
            // SingleMachine needs a destination list, and this constructor always passes an empty
            // one.
            if (passwordScope == MachineScope.SingleMachine)
            {
                throw new InvalidOperationException("Can not use machineNameless constructor with a Machine Scope of SingleMachine");
            }
        }

        /// <summary>
        /// A constructor of the PasswordEntry class
        /// </summary>
        /// <param name="userNameAsLaunched">The name of the user that launched the client process</param>
        /// <param name="userName">The user associated with the cached credential</param>
        /// <param name="encryptedPassword">The encrypted password</param>
        /// <param name="destinations">A machine on which the password will be used</param>
        public PasswordEntry(string userNameAsLaunched, string userName, byte[] encryptedPassword, IEnumerable<string> destinations)
            : this(Guid.NewGuid(), userNameAsLaunched, userName, encryptedPassword, MachineScope.SingleMachine, destinations)
        {
        }

        /// <summary>
        /// This is used to figure out what the operating system is in a dual authentication environment.
        /// </summary>
        public int GetPasswordIndex
        {
            get
            {
                // In dual mode the index chosen depends on the running platform: Mono picks the
                // Linux slot and anything else picks the Windows slot. The order of the slots is
                // not fixed.
                if (_dualEntries)
                {
                    if (PasswordScope.Count < 2)
                    {
                        throw new InvalidCredentialException("Malformed credential object found. Please re-cache your password.");
                    }

                    if (PlatformHelper.IsOnMono)
                    {
                        if (PasswordScope[0] == MachineScope.AllLinuxMachines) return 0;
                        if (PasswordScope[1] == MachineScope.AllLinuxMachines) return 1;
                        throw new InvalidCredentialException("Windows/Linux Split caching mode found but no Linux password was cached.  Please cache a Linux password.");
                    }
                    else
                    {
                        if (PasswordScope[0] == MachineScope.AllWindowsMachines) return 0;
                        if (PasswordScope[1] == MachineScope.AllWindowsMachines) return 1;
                        throw new InvalidCredentialException("Windows/Linux Split caching mode found but no Linux password was cached.  Please cache a Windows password.");

                    }

                }
                // A single entry always uses slot 0, whatever its scope.
                return 0;
            }
        }

        /// <summary>
        /// The unique ID of the account
        /// </summary>
        public Guid AccountId { get; private set; }

        /// <summary>
        /// A list of the machines (name or IP address) for which this credential may be used, or an empty list to indicate that the
        /// credential may be used for all machines (or its not applicable for the credential?)
        /// </summary>
        public List<string> Destinations { get; private set; }

        /// <summary>
        /// The account user name portion of the credential
        /// </summary>
        internal ReadOnlyCollection<StringBuilder> UserName { get; private set; }

        /// <summary>
        /// The account user name portion of the credential as launched - this is not used to construct a login attempt.
        /// </summary>
        public string UserNameAsLaunched { get; private set; }

        /// <summary>
        /// The scope of this password (server, operating system, all machines).
        /// </summary>
        public ReadOnlyCollection<MachineScope> PasswordScope { get; private set; }

        /// <summary>
        /// For submitting jobs to an essentially diskless RSM instance.
        /// </summary>
        public bool DummyEntry
        {
            get
            {
                return _dummyEntry;
            }
        }

        /// <summary>
        /// Sets the value of the DummyEntry
        /// </summary>
        public void SetDummyEntry()
        {
            // The current process identity replaces every user name, and the number of name slots
            // is kept so the user name and the password lists stay the same length.
            _dummyEntry = true;
            UserNameAsLaunched = IdentityHelper.CurrentIdentity;
            UserName = new ReadOnlyCollection<StringBuilder>(UserName.Select(s => new StringBuilder(IdentityHelper.CurrentIdentity)).ToList());
        }

        /// <summary>
        /// Changes the password. DO NOT USE ON A PASSWORD ENTRY initialized TO MORE THAN ONE PASSWORD.
        /// </summary>
        public void ChangePassword(byte[] encryptedPassword)
        {
            if (_dualEntries)
            {
                throw new NotImplementedException("Can not change the password on complex Password Entries");
            }
            // The stale transport bytes are dropped so they cannot be sent together with the new
            // password.
            EncryptedPassword = new ReadOnlyCollection<byte[]>(new List<byte[]> { new byte[encryptedPassword.Length] });
            TransportEncryptedPassword = new List<byte[]> { new byte[] { } };
            Buffer.BlockCopy(encryptedPassword, 0, EncryptedPassword[0], 0, encryptedPassword.Length);
        }

        /// <summary>
        /// The encrypted password portion of a credential
        /// </summary>
        internal ReadOnlyCollection<byte[]> EncryptedPassword { get; private set; }

        private List<byte[]> TransportEncryptedPassword { get; set; }

        /// <summary>
        /// Returns the username as a clear text string
        /// </summary>
        public string GetUserNameForThisPlatform()
        {
            return UserName[GetPasswordIndex].ToString();
        }

        /// <summary>
        /// Returns the encrypted password as a byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] GetEncryptedPasswordForThisPlatform()
        {
            return EncryptedPassword[GetPasswordIndex];
        }


        /// <summary>
        /// Try to move the data encrypted in the "transport format" to the local dpapi encrypted format.
        /// </summary>
        /// <exception cref="InvalidDataException"/>
        public bool TryChangeEncryptionFromTransportToLocalMachine(string cryptographicStoreName, byte[] encryptedSymmetricKeyAndIv, bool useUserLevelEncryption)
        {
            // If the data was encrypted for transport on self (in the same process), don't bother to convert the data encrpytion style.
            var iterations = _dualEntries ? 2 : 1;
            // Only slot 0 is compared with the marker. ChangeEncryptionFromLocalToTransport writes
            // the marker to every slot at once, so checking one slot is enough.
            if (System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(TransportEncryptedPassword[0], LocalTransportBytes))
            {
                for (int i = 0; i < iterations; i++)
                {
                    // Each slot holds its own copy of the marker, so clearing it here leaves the
                    // shared marker intact.
                    EncryptionHelper.SecureClear(TransportEncryptedPassword[i]);
                    LogService.Info("Got encrypted data from local machine.");
                }
                return true;
            }

            // Do some validation
            if (cryptographicStoreName == null)
            {
                LogService.Error("Store name should not be null.");
            }

            CspParameters cryptographicStore;
            try
            {
                // The local copies are wiped before decryption is attempted. If a later step
                // fails, the entry is left with no usable local password.
                for (int i = 0; i < iterations; i++)
                {
                    EncryptionHelper.SecureClear(EncryptedPassword[i]);
                }

                cryptographicStore = EncryptionHelper.GetCryptographicStore(cryptographicStoreName, IdentityHelper.IsCurrentIdentitySystemAccount);
            }
            catch (Exception e)
            {
                LogService.Error(e.ToFullStackTrace());
                return false;
            }

            var passwordToEncryptForOSI = new List<byte[]>
            {
                new byte[]{},
                new byte[]{},
            };

            try
            {
                // Decrypt the new data
                for (int i = 0; i < iterations; i++)
                {
                    // Each slot is decrypted with the same symmetric key and IV that the sender
                    // produced for all slots.
                    passwordToEncryptForOSI[i] = EncryptionHelper.DecryptTransportEncryptedData(encryptedSymmetricKeyAndIv, TransportEncryptedPassword[i], cryptographicStore, true, true);
                }
            }
            catch (Exception e)
            {
                LogService.Error(e.ToFullStackTrace());
                // On a failed decrypt, both the partial plaintext and the already-cleared local
                // data are cleared, and false is returned instead of throwing.
                EncryptionHelper.SecureClear(passwordToEncryptForOSI);
                EncryptionHelper.SecureClear(EncryptedPassword);
                return false;
            }

            // Encrypt with different encryption
            try
            {
                var list = new List<byte[]>();

                for (int i = 0; i < iterations; i++)
                {
                    // The password is re-protected under the same-index user name, so the user
                    // names must stay aligned with the passwords.
                    list.Add(Communication.Utilities.ValidateMacAndEncryptAesKeyWithDpapi(UserName[i].ToString(), passwordToEncryptForOSI[i], useUserLevelEncryption));
                    EncryptionHelper.SecureClear(TransportEncryptedPassword[i]);
                    EncryptionHelper.SecureClear(passwordToEncryptForOSI[i]);
                }

                // The new local ciphertext replaces the old list only after every slot has
                // succeeded.
                EncryptedPassword = new ReadOnlyCollection<byte[]>(list);
            }
            catch (Exception e)
            {
                LogService.Error(e.ToFullStackTrace());
                return false;
            }
            finally
            {
                // The plaintext buffers are cleared on every exit path, including the success
                // path.
                EncryptionHelper.SecureClear(passwordToEncryptForOSI);
            }

            return true;

        }

        /// <summary>
        /// Change password entry to encrypted using cryptographic service provider provided.
        /// </summary>
        /// <param name="publicKeyFromOtherMachine">The public key in xml format. </param>
        /// <param name="useUserLevelEncryption">Whether to use DataProtectionMode.CURRENT_USER or DataProtectionMode.LOCAL_MACHINE with DPAPI </param>
        /// <param name="otherPartyCanReadLocalEncryption">For RSMLauncher needs to know if the Submitter cares about RSM's encryption.</param>
        public List<byte> ChangeEncryptionFromLocalToTransport(byte[] publicKeyFromOtherMachine, bool useUserLevelEncryption, bool otherPartyCanReadLocalEncryption)
        {
            // If the data was encrypted for transport on self (same process, lets not waste time double encrypting).
            var iterations = _dualEntries ? 2 : 1;
            // Each slot gets its own copy of the marker. The empty key that is returned is the
            // signal that no real transport encryption took place.
            if (otherPartyCanReadLocalEncryption || DummyEntry)
            {
                for (int i = 0; i < iterations; i++)
                {
                    TransportEncryptedPassword[i] = (byte[])LocalTransportBytes.Clone();
                }
                return new List<byte>();//If on same process, return an empty key in transport. 
            }

            // Decrypt with DPAPI
            var passwordToEncryptForTransport =
                _dualEntries
                ? new List<byte[]>() { new byte[] {}, new byte[] {},}
                : new List<byte[]>() { new byte[] {}};

            for (int i = 0; i < iterations; i++)
            {
                EncryptionHelper.SecureClear(TransportEncryptedPassword[i]);

                byte[] encryptedPasswordFromCache;
                byte[] encryptedEntropyFromCache;
                byte[] dataProtectionEntropy;
                byte[] encryptedSimpleMac;
                byte[] simpleEntropy;

                // The stored blob must split into the DPAPI ciphertext, the entropy and a MAC; a
                // malformed blob is wiped before throwing.
                if (!Communication.Utilities.TryGetByteArraysFromEncryptedString(EncryptedPassword[i], out encryptedEntropyFromCache, out encryptedPasswordFromCache, out dataProtectionEntropy, out encryptedSimpleMac, out simpleEntropy))
                {
                    EncryptionHelper.SecureClear(EncryptedPassword[i]);
                    throw new InvalidDataException("Invalid Encrypted Data");
                }

                // Secure byte arrays wnich will remain in memory only long enough to perform
                // the transition from the local encryption mechanism to the transport encryption
                // mechanism.
                byte[] passwordFromCache = new byte[] { };
                byte[] calclulatedMac = new byte[] { };

                try
                {
                    passwordFromCache = DataProtectionWrapper.Unprotect(encryptedPasswordFromCache, encryptedEntropyFromCache, useUserLevelEncryption);
                    calclulatedMac = Communication.Utilities.CalculateHMACSHA512(UserName[i].ToString(), passwordFromCache, simpleEntropy);
                    // The MAC over the user name and the decrypted password must match the stored
                    // MAC. Otherwise the cache entry is treated as corrupt and is wiped.
                    if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(calclulatedMac, encryptedSimpleMac))
                    {
                        EncryptionHelper.SecureClear(EncryptedPassword[i]);
                        throw new InvalidDataException("Encrypted Data Corruption Detected.");
                    }

                    // The empty array fills the encrypted-entropy part, because the password in
                    // the transport form is plaintext until the symmetric step below.
                    passwordToEncryptForTransport[i] = Communication.Utilities.CreateEncryptedBytesFromIndividualParts(simpleEntropy, encryptedSimpleMac, passwordFromCache, new byte[] { }, dataProtectionEntropy);
                }
                catch (Exception)
                {
                    EncryptionHelper.SecureClear(passwordToEncryptForTransport);
                    throw;
                }
                finally
                {
                    // clear
                    EncryptionHelper.SecureClear(passwordFromCache);
                    EncryptionHelper.SecureClear(calclulatedMac);
                    EncryptionHelper.SecureClear(encryptedEntropyFromCache);
                    EncryptionHelper.SecureClear(encryptedPasswordFromCache);
                    EncryptionHelper.SecureClear(encryptedSimpleMac);
                    EncryptionHelper.SecureClear(dataProtectionEntropy);
                    EncryptionHelper.SecureClear(simpleEntropy);
                }
            }

            // Symmetric Encryption of Transport Data
            byte[] encryptedSymmetricKeyAndIv = new byte[] { };
            try
            {
                // A fresh symmetric key encrypts every slot. Only that key and IV are sealed with
                // the other machine's public key and returned.
                using (var asym = EncryptionAlgorithmFactory.CreateAsymmetric())
                {
                    // Import the public key from submitter
                    asym.FromXmlStringBytes(publicKeyFromOtherMachine);

                    // Symmetric Encryption of Transport Data
                    using (var sym = EncryptionAlgorithmFactory.CreateSymmetric(false))
                    {
                        var encryptor = sym.CreateEncryptor();
                        for (int i = 0; i < iterations; i++)
                        {
                            TransportEncryptedPassword[i] = EncryptionHelper.PerformCryptoStreamTransform(encryptor, passwordToEncryptForTransport[i], true);
                        }

                        encryptedSymmetricKeyAndIv = EncryptionHelper.EncryptSymmetricDataForHandshakeBytes(sym, asym, true, true);

                        encryptor.Dispose();
                    }
                }
                // The bytes are copied into a list before the finally block clears the array.
                return new List<byte>(encryptedSymmetricKeyAndIv);
            }
            catch (Exception)
            {
                EncryptionHelper.SecureClear(passwordToEncryptForTransport);
                EncryptionHelper.SecureClear(TransportEncryptedPassword);
                throw;
            }
            finally
            {
                EncryptionHelper.SecureClear(encryptedSymmetricKeyAndIv);
            }
        }


        /// <summary>
        /// Duplicate
        /// </summary>
        /// <returns></returns>
        public PasswordEntry Duplicate()
        {
            // AccountId is round-tripped through its string form. The password arrays are copied
            // again by the private constructor, but the transport data is not carried over.
            return new PasswordEntry(
                new Guid(AccountId.ToString()),
                UserNameAsLaunched,
                UserName.Select(s => s.ToString()).ToList(),
                EncryptedPassword.ToList(),
                PasswordScope.ToList(),
                Destinations.ToList());
        }

        public PasswordEntry Duplicate(string processOwnerUserName)
        {
            return new PasswordEntry(
                new Guid(AccountId.ToString()),
                processOwnerUserName,
                UserName.Select(s => s.ToString()).ToList(),
                EncryptedPassword.ToList(),
                PasswordScope.ToList(),
                Destinations.ToList());
        }

        /// <summary>
        /// Writes this password entry to the XML
        /// </summary>
        /// <param name="writer">The XML writer used to commit this password entry to XML</param>
        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            // Element order and names must match ReadFromXml. The second set of elements is
            // written only in dual mode, and ReadFromXml detects that mode by the presence of
            // scope2.
            writer.WriteElementString("scope1", PasswordScope[0].ToString());
            writer.WriteStartElement("machines");
            foreach (var destination in Destinations)
            {
                writer.WriteElementString("machineName", destination.ToString(CultureInfo.InvariantCulture));
            }

            writer.WriteEndElement();
            writer.WriteElementString("accountId", AccountId.ToString("N"));
            // The launching user and the dummy flag are written only when asked for. The reader
            // then keeps its current values when the elements are absent.
            if (writeDisklessData)
            {
                writer.WriteElementString("userNameAsLaunched", UserNameAsLaunched.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("dummyEntry", _dummyEntry.ToString(CultureInfo.InvariantCulture));
            }

            // Call to ToString() is just to get xmltextreader to not encode your string as base64 when calling readstring. Otherwise you're 
            // Stuck with bytes as your username... That's not very helpful at the other end.
            writer.WriteElementString("userName1", UserName[0].ToString().ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("data1", Convert.ToBase64String(EncryptedPassword[0]));
            writer.WriteElementString("transportData1", Convert.ToBase64String(TransportEncryptedPassword[0]));
            if (_dualEntries)
            {
                writer.WriteElementString("scope2", PasswordScope[1].ToString());
                writer.WriteElementString("userName2", UserName[1].ToString().ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("data2", Convert.ToBase64String(EncryptedPassword[1]));
                writer.WriteElementString("transportData2", Convert.ToBase64String(TransportEncryptedPassword[1]));
            }
        }

        /// <summary>
        /// Reads an instance of a password entry from its XML node representation
        /// </summary>
        /// <param name="node">The XML that encapsulates that password entry</param>
        public override PasswordEntry ReadFromXml(XmlNode node)
        {
            var nodeIterator = node.SelectSingleNode("scope1");
            var PasswordScope= new List<MachineScope>{ 
                (MachineScope)Enum.Parse(typeof(MachineScope), nodeIterator.InnerText, true)
            };
            nodeIterator = node.SelectSingleNode("scope2");
            if (nodeIterator != null)
            {
                // The presence of scope2 alone switches on dual mode. userName2, data2 and
                // transportData2 must then exist, or the read fails.
                _dualEntries = true;
                PasswordScope.Add((MachineScope)Enum.Parse(typeof(MachineScope), nodeIterator.InnerText, true));
            }
            else
            {
                _dualEntries = false;
            }
            this.PasswordScope = new ReadOnlyCollection<MachineScope>(PasswordScope);
            var xmlNodeMachines = node.SelectSingleNode("machines");
            var machinesNodes = xmlNodeMachines.SelectNodes("machineName");
            Destinations = new List<string>();
            if (machinesNodes != null)
            {
                foreach (XmlNode n in machinesNodes)
                {
                    Destinations.Add(n.InnerText);
                }
            }
            nodeIterator = node.SelectSingleNode("accountId");
            // The Guid constructor also accepts the "N" format used by WriteToXml.
            AccountId = new Guid(nodeIterator.InnerText);

            // Minor backward compatablity, no other scenario supported.
            nodeIterator = node.SelectSingleNode("userNameAsLaunched");
            if (nodeIterator != null)
            {
                UserNameAsLaunched = nodeIterator.InnerText;
            }

            nodeIterator = node.SelectSingleNode("dummyEntry");
            if (nodeIterator != null)
            {
                // Boolean.Parse accepts "True"/"False" without regard to case, so it matches
                // bool.ToString output.
                _dummyEntry = Boolean.Parse(nodeIterator.InnerText);
            }

            nodeIterator = node.SelectSingleNode("userName1");
            var userName = new List<StringBuilder>{
                new StringBuilder(nodeIterator.InnerText)
            };
            nodeIterator = node.SelectSingleNode("data1");
            var encryptedPassword = new List<byte[]>{
                Convert.FromBase64String(nodeIterator.InnerText)
            };
            nodeIterator = node.SelectSingleNode("transportData1");
            TransportEncryptedPassword = new List<byte[]> {
                Convert.FromBase64String(nodeIterator.InnerText)
            };
            if (_dualEntries)
            {
                nodeIterator = node.SelectSingleNode("userName2");
                userName.Add(new StringBuilder(nodeIterator.InnerText));
                nodeIterator = node.SelectSingleNode("data2");
                encryptedPassword.Add(Convert.FromBase64String(nodeIterator.InnerText));
                nodeIterator = node.SelectSingleNode("transportData2");
                TransportEncryptedPassword.Add(Convert.FromBase64String(nodeIterator.InnerText));
            }
            EncryptedPassword = new ReadOnlyCollection<byte[]>(encryptedPassword);
            UserName = new ReadOnlyCollection<StringBuilder>(userName);
            return this;
        }

        /// <summary>
        /// The packet data finisher string used to identify the end of the credential XML string.
        /// </summary>
        public override byte[] PacketDataFinisher
        {
            get
            {
                // A new array is built on each call, so callers may clear or change it.
                return Encoding.UTF8.GetBytes("<<EndOfCredentialData>>");
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    EncryptionHelper.SecureClear(EncryptedPassword);
                    EncryptionHelper.SecureClear(TransportEncryptedPassword);
                    EncryptionHelper.SecureClear(Destinations);
                    EncryptionHelper.SecureClear(UserName);
                }
            }
            // Later calls do nothing, because the flag is set even when disposing is false.
            _disposed = true;
        }

        #endregion
    }
}
