/*
 * Holds a password or other secret either in a SecureString or, on Unix or when forced, in a
 * custom store that keeps the characters as UTF-32 bytes encrypted with a symmetric algorithm.
 * Callers fill an instance by appending characters or through the From* methods, which also make
 * it read-only. Plaintext is handed out only by a read-only instance, and only inside a callback
 * passed to PerformActionWithPassword; the buffer is cleared after the callback. In custom mode
 * MakeReadOnly encrypts the symmetric key with an asymmetric key held in a per-instance key
 * container and disposes both encryptors, so each later read unwraps the key through that
 * container, and Dispose deletes the container. Failures while decrypting, modifying or reading
 * the data wipe the stored buffers before the exception is rethrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.Utilities
{
    public sealed class SecureStringWrapper : IDisposable
    {
        /// <summary>
        /// Non-null only in native SecureString mode; every member checks this field to choose
        /// between SecureString calls and the encrypted buffers, which stay null in that mode.
        /// </summary>
        private readonly SecureString _baseSecureString;
        /// <summary>
        /// A new GUID gives each custom-mode instance its own key container; it stays null in
        /// native mode, which is how Dispose decides whether a container must be deleted.
        /// </summary>
        private readonly string _containerName;
        private AsymmetricEncryptor _asymmEncryptor;
        private SymmetricAlgorithm _symmEncryptor;
        /// <summary>
        /// Ciphertext of the characters as UTF-32 bytes, four per char; rewritten on every append
        /// or removal and empty, not null, when nothing is held in custom mode.
        /// </summary>
        private byte[] _encryptedData;
        private char[] _unencryptedOutputData;
        /// <summary>
        /// Set by MakeReadOnly; UnEncryptData needs it together with the container name, because by
        /// then the symmetric algorithm has been disposed.
        /// </summary>
        private byte[] _encryptedSymmetricKeyBytes;
        private bool _isReadOnly;
        private bool _disposed;

        public bool IsReadOnly
        {
            get
            {
                if (_baseSecureString != null)
                    return _baseSecureString.IsReadOnly();
                return _isReadOnly;
            }
        }

        public SecureString UnderlyingSecureString
        {
            get { return _baseSecureString; }
        }

        #region Constructors
        public SecureStringWrapper(bool forceCustomImplementation)
        {
            _baseSecureString = null;
            _isReadOnly = false;
            // Unix always takes the custom path; on other platforms only forceCustomImplementation
            // selects it.
            if (Environment.OSVersion.Platform == PlatformID.Unix || forceCustomImplementation)
            {
                _encryptedSymmetricKeyBytes = new byte[0];
                _encryptedData = new byte[0];
                _unencryptedOutputData = new char[0];
                _symmEncryptor = EncryptionAlgorithmFactory.CreateSymmetric(false);
                _containerName = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                CspParameters cryptographicStore = EncryptionHelper.GetCryptographicStore(_containerName, IdentityHelper.IsCurrentIdentitySystemAccount);
                _asymmEncryptor = EncryptionAlgorithmFactory.CreateAsymmetric(cryptographicStore);
                // Persistence lets UnEncryptData reopen the key by container name after
                // MakeReadOnly disposes this encryptor; DeleteKeyContainer turns it off on
                // Dispose.
                _asymmEncryptor.PersistKeyInCryptographicStore = true;
            }
            else
            {
                _encryptedData = null;
                _unencryptedOutputData = null;
                _encryptedSymmetricKeyBytes = null;
                _baseSecureString = new SecureString();
            }
        }
        #endregion

        #region Conversion Methods
        /// <summary>
        /// Requires this instance to be read-only, because PerformActionWithPassword throws
        /// otherwise. The clear text is copied out of the callback since the callback's buffer is
        /// wiped when it returns, and the copy is wiped in finally.
        /// </summary>
        public SecureString ToSecureString()
        {
            SecureString passwordSecureString = new SecureString();
            char[] decryptedPassword = new char[0];
            try
            {
                PerformActionWithPassword((char[] data) => GetClearTextData(data, out decryptedPassword));
                foreach (char c in decryptedPassword)
                {
                    passwordSecureString.AppendChar(c);
                }
                passwordSecureString.MakeReadOnly();
            }
            finally
            {
                EncryptionHelper.SecureClear(decryptedPassword);
            }
            return passwordSecureString;
        }

        public SecureStringWrapper FromSecureString(SecureString secureData)
        {
            // This instance must still be writable, since appending to it or making it read-only a
            // second time throws.
            if(!secureData.IsReadOnly())
                throw new InvalidOperationException("SecureString must be made readonly before it can be used.");

            char[] decryptedPassword = new char[0];
            try
            {
                // The static overload is used because secureData is an outside SecureString, not
                // this instance's store.
                PerformActionWithPassword((char[] data) => GetClearTextData(data, out decryptedPassword), secureData);
                for (int i = 0; i < decryptedPassword.Length; i++)
                {
                    AppendChar(ref decryptedPassword[i]);
                }

                MakeReadOnly();

                return this;
            }
            finally
            {
                EncryptionHelper.SecureClear(decryptedPassword);
            }
        }

        public SecureStringWrapper FromBytes(byte[] data, Encoding encodingType)
        {
            char[] stringChars = new char[0];
            try
            {
                // Both the decoded chars and the caller's own byte array are passed to SecureClear
                // in finally, so callers should not expect data to keep its contents.
                stringChars = encodingType.GetChars(data);
                return FromChars(stringChars);
            }
            finally
            {
                EncryptionHelper.SecureClear(data);
                EncryptionHelper.SecureClear(stringChars);
            }
        }

        /// <summary>
        /// Fills this instance from plain text (null gives an empty value) and makes it read-only.
        /// </summary>
        public SecureStringWrapper FromString(string data)
        {
            // The string itself cannot be wiped; only the char copy from ToCharArray is cleared by
            // FromChars.
            return FromChars((data ?? string.Empty).ToCharArray());
        }

        public SecureStringWrapper FromChars(char[] stringChars)
        {
            try
            {
                for (int i = 0; i < stringChars.Length; i++)
                {
                    // Passing by reference zeroes each element as it is appended; the whole array
                    // is cleared again in finally, even when appending or MakeReadOnly throws.
                    AppendChar(ref stringChars[i]);
                }

                MakeReadOnly();

                return this;
            }
            finally
            {
                EncryptionHelper.SecureClear(stringChars);
            }
        }
        #endregion

        public void AppendChar(char c)
        {
            if (_baseSecureString != null)
            {
                _baseSecureString.AppendChar(c);
            }
            else
            {
                char[] tempArray = new char[] { c };
                // Each custom-mode append decrypts the whole buffer, adds one character and
                // re-encrypts, so its cost grows with the length already held.
                ModifySecureData((byte[] bytes) => AddNewDataToUnencryptedData(bytes, tempArray));
            }
        }

        //By reference and to reset c
        public void AppendChar(ref char c)
        {
            if (_baseSecureString != null)
            {
                _baseSecureString.AppendChar(c);
                c = (char) 0;
                return;
            }

            char[] tempArray = new char[0];
            try
            {
                tempArray = new char[] { c };
                ModifySecureData((byte[] bytes) => AddNewDataToUnencryptedData(bytes, tempArray));
            }
            finally
            {
                // Zeroing in finally resets the caller's character even when the append throws.
                c = (char) 0;
            }
        }

        public void RemoveLastChar()
        {
            if (_baseSecureString != null)
            {
                // Removing from an empty SecureString is a no-op rather than an exception.
                if (_baseSecureString.Length > 0)
                    _baseSecureString.RemoveAt(_baseSecureString.Length - 1);
            }
            else
            {
                ModifySecureData(RemoveLastDataFromUnencryptedData);
            }
        }

        private delegate byte[] PasswordModificationDelegate(byte[] unencryptedData);

        /// <summary>
        /// Read-modify-write step for custom mode: decrypt, let the delegate build the new
        /// plaintext, re-encrypt. Only writable instances get past the check, which also ensures
        /// MakeReadOnly has not yet disposed _symmEncryptor.
        /// </summary>
        private void ModifySecureData(PasswordModificationDelegate modificationDelegate)
        {
            if (IsReadOnly)
                throw new InvalidOperationException("Instance is read-only.");

            // don't use lock as we expect thread access is done from a single thread
            byte[] decryptedData = new byte[0];
            byte[] modifiedData = new byte[0];
            try
            {
                // Empty ciphertext means nothing is stored yet, so the delegate gets an empty
                // array and no decryption is attempted.
                if (_encryptedData.Any())
                {
                    ICryptoTransform transform = _symmEncryptor.CreateDecryptor();
                    decryptedData = EncryptionHelper.PerformSecureDecryptionStreamTransform(transform, _encryptedData, true);
                }
                modifiedData = modificationDelegate(decryptedData);
            }
            catch
            {
                // A failure here wipes key bytes, ciphertext and plaintext buffer, so the stored
                // value is lost rather than left half changed.
                CleanAllDataVariables();
                throw;
            }
            finally
            {
                EncryptionHelper.SecureClear(decryptedData);
            }

            // A fresh encryptor from the same algorithm is created for each write, so the
            // ciphertext always matches the current key.
            _encryptedData = EncryptionHelper.PerformCryptoStreamTransform(_symmEncryptor.CreateEncryptor(), modifiedData, true);
        }

        private static byte[] AddNewDataToUnencryptedData(byte[] decryptedBytes, char[] newData)
        {
            byte[] outputBytes = new byte[0];
            byte[] newBytes = new byte[0];
            try
            {
                // UTF-32 gives every char exactly four bytes, which lets removal trim four bytes
                // per char. Example: two stored chars (8 bytes) plus one new char give a 12-byte
                // array.
                newBytes = Encoding.UTF32.GetBytes(newData);
                outputBytes = new byte[decryptedBytes.Length + newBytes.Length];
                Buffer.BlockCopy(decryptedBytes, 0, outputBytes, 0, decryptedBytes.Length);
                Buffer.BlockCopy(newBytes, 0, outputBytes, decryptedBytes.Length, newBytes.Length);
                return outputBytes;
            }
            finally
            {
                EncryptionHelper.SecureClear(newBytes);
                EncryptionHelper.SecureClear(newData);
            }
        }

        private static byte[] RemoveLastDataFromUnencryptedData(byte[] decryptedBytes)
        {
            byte[] outputBytes = new byte[0];
            try
            {
                // A non-empty length under four cannot hold a whole UTF-32 char, so it is
                // rejected; an empty buffer is returned unchanged.
                if (decryptedBytes.Length < 4 && decryptedBytes.Length != 0)
                    throw new InvalidDataException("Improper Encoding Found in SecureStringWrapper");

                if (decryptedBytes.Length == 0)
                    return decryptedBytes;

                // Example: 12 bytes (three chars) become 8 bytes (two chars); the input buffer is
                // wiped in finally either way.
                outputBytes = new byte[decryptedBytes.Length - 4];
                Buffer.BlockCopy(decryptedBytes, 0, outputBytes, 0, outputBytes.Length);
                return outputBytes;
            }
            finally
            {
                EncryptionHelper.SecureClear(decryptedBytes);
            }
        }

        /// <summary>
        /// Irreversible: afterwards no appends, removals or Clear calls are accepted, and calling
        /// it again throws.
        /// </summary>
        public void MakeReadOnly()
        {
            if(IsReadOnly)
                throw new InvalidOperationException("SecureStringWrapper is already Readonly");

            if (_baseSecureString != null)
            {
                _baseSecureString.MakeReadOnly();
            }
            else
            {
                try
                {
                    // The flag is set before the key is encrypted, so if encryption fails the
                    // instance stays read-only with its data wiped.
                    _isReadOnly = true;
                    _encryptedSymmetricKeyBytes = EncryptionHelper.EncryptSymmetricDataForHandshakeBytes(_symmEncryptor, _asymmEncryptor, true, true);
                }
                catch
                {
                    CleanAllDataVariables();
                    throw;
                }
                finally
                {
                    // Runs on success and failure alike; from here on only
                    // _encryptedSymmetricKeyBytes and the container key can recover the data.
                    CleanAllDataEncryptors();
                }
            }
        }

        public void Clear()
        {
            if(IsReadOnly)
                throw new InvalidOperationException("Instance is read-only.");

            if (_baseSecureString != null)
            {
                _baseSecureString.Clear();
            }
            // In custom mode the ciphertext is reset to empty while the symmetric key is kept, so
            // appending can continue.
            CleanAllDataVariables();
        }

        public delegate bool PasswordUsageDelegateBSTR(IntPtr passwordBstr);

        public delegate bool PasswordUsageDelegateChar(char[] password);

        public bool PerformActionWithPassword(PasswordUsageDelegateBSTR passwordDelegateBstr)
        {
             if (!IsReadOnly)
                throw new InvalidOperationException("SecureStringWrapper must be made readonly before it can be used.");
            if (_baseSecureString != null)
                return PerformActionWithPassword(passwordDelegateBstr, _baseSecureString);
            // Custom mode has no BSTR form and throws here even when read-only.
            throw new NotSupportedException("Only supported in unforced mode on Windows Platforms");
        }

        public bool PerformActionWithPassword(PasswordUsageDelegateChar passwordDelegateChar)
        {
            if (!IsReadOnly)
                throw new InvalidOperationException("SecureStringWrapper must be made readonly before it can be used.");

            if (_baseSecureString != null)
                return PerformActionWithPassword(passwordDelegateChar, _baseSecureString);
            // Each call decrypts afresh from the stored ciphertext, so the password can be used
            // repeatedly.
            UnEncryptData();
            try
            {
                passwordDelegateChar(_unencryptedOutputData);
                // Returns true whatever the delegate returns, whereas native mode passes the
                // delegate's result back.
                return true;
            }
            catch
            {
                // If the delegate throws, all stored data is wiped and the instance can no longer
                // produce the password.
                CleanAllDataVariables();
                throw;
            }
            finally
            {
                // A delegate must copy anything it needs before returning, as GetClearTextData
                // does.
                EncryptionHelper.SecureClear(_unencryptedOutputData);
            }
        }

        public static bool PerformActionWithPassword(PasswordUsageDelegateChar passwordDelegateChar,SecureString password)
        {
            byte[] unicodeByteArray = new byte[0];
            IntPtr passwordBstr = IntPtr.Zero;
            char[] passwordChars = new char[0];
            try
            {
                passwordBstr = Marshal.SecureStringToBSTR(password);
                if (passwordBstr != IntPtr.Zero)
                {
                    // A BSTR keeps its byte length in the four bytes before the string pointer;
                    // with two bytes per UTF-16 char, "abc" gives 6 bytes and then three chars.
                    int length = Marshal.ReadInt32(passwordBstr, -4);
                    unicodeByteArray = new byte[length];
                    Marshal.Copy(passwordBstr, unicodeByteArray, 0, length);
                    EncryptionHelper.SecureClear(passwordBstr);
                    // Zeroing the local stops the finally block from clearing the BSTR a second
                    // time.
                    passwordBstr = IntPtr.Zero;
                    passwordChars = Encoding.Unicode.GetChars(unicodeByteArray);
                    EncryptionHelper.SecureClear(unicodeByteArray);
                    return passwordDelegateChar(passwordChars);
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex.ToFullStackTrace());
                throw;
            }
            finally
            {
                if (passwordBstr != IntPtr.Zero)
                    EncryptionHelper.SecureClear(passwordBstr);
                EncryptionHelper.SecureClear(unicodeByteArray);
                EncryptionHelper.SecureClear(passwordChars);
            }
            // Reached only when SecureStringToBSTR returns a zero pointer.
            return false;
        }

        private static bool PerformActionWithPassword(PasswordUsageDelegateBSTR passwordDelegateBstr, SecureString password)
        {
            IntPtr passwordBstr = IntPtr.Zero;
            try
            {
                passwordBstr = Marshal.SecureStringToBSTR(password);
                if (passwordBstr != IntPtr.Zero)
                    return passwordDelegateBstr(passwordBstr);
            }
            catch (Exception ex)
            {
                LogService.Error(ex.ToFullStackTrace());
                throw;
            }
            finally
            {
                if (passwordBstr != IntPtr.Zero)
                    EncryptionHelper.SecureClear(passwordBstr);
            }
            return false;
        }

        private static bool PushPasswordToReciever(char[] password, IInputReceiver reciever)
        {
            reciever.Send(password);
            // The newline follows the password so the receiver gets a complete line.
            reciever.Send(Environment.NewLine.ToCharArray());
            return true;
        }

        public bool EnterPasswordAtPrompt(IInputReceiver reciever)
        {
           return PerformActionWithPassword((char[] pw) => PushPasswordToReciever(pw, reciever));
        }

        private void UnEncryptData()
        {
            byte[] outputBytes = new byte[0];
            try
            { 
                // Reverses MakeReadOnly by unwrapping the symmetric key with the container's
                // asymmetric key, so it depends on MakeReadOnly having run and on Dispose not yet
                // having deleted the container.
                outputBytes = EncryptionHelper.DecryptTransportEncryptedData(_encryptedSymmetricKeyBytes, _encryptedData, _containerName, IdentityHelper.IsCurrentIdentitySystemAccount, false, false);
                // Decoded as UTF-32 to match how the chars were stored; 12 bytes give three chars.
                _unencryptedOutputData = Encoding.UTF32.GetChars(outputBytes);
            }
            catch
            {
                CleanAllDataVariables();
                throw;
            }
            finally
            {
                EncryptionHelper.SecureClear(outputBytes);
            }
        }

        /// <summary>
        /// Null checks skip buffers native mode leaves null; each custom-mode buffer is replaced by
        /// an empty array so later checks such as _encryptedData.Any() still work.
        /// </summary>
        private void CleanAllDataVariables()
        {
            if (_encryptedSymmetricKeyBytes != null)
            {
                EncryptionHelper.SecureClear(_encryptedSymmetricKeyBytes);
                _encryptedSymmetricKeyBytes = new byte[0];
            }

            if (_encryptedData != null)
            {
                EncryptionHelper.SecureClear(_encryptedData);
                _encryptedData = new byte[0];
            }

            if (_unencryptedOutputData != null)
            {
                EncryptionHelper.SecureClear(_unencryptedOutputData);
                _unencryptedOutputData = new char[0];
            }            
        }

        /// <summary>
        /// Nulling each encryptor after disposal means calling this after MakeReadOnly and again
        /// from Dispose disposes nothing twice.
        /// </summary>
        private void CleanAllDataEncryptors()
        {
            if (_symmEncryptor != null)
            {
                _symmEncryptor.Clear();
                _symmEncryptor.Dispose();
                _symmEncryptor = null;
            }

            if (_asymmEncryptor != null)
            {
                _asymmEncryptor.Dispose();
                _asymmEncryptor = null;
            }
        }

        /// <summary>
        /// Copies the clear text data so that the password actions can be reused.
        /// </summary>
        /// <param name="data">The clear text data.</param>
        /// <param name="output">A copy of the clear text data.</param>
        /// <returns>Always <c>true</c>.</returns>
        private static bool GetClearTextData(char[] data, out char[] output)
        {
            output = new char[data.Length];
            // Buffer.BlockCopy counts bytes, hence sizeof(char): five chars copy 10 bytes.
            Buffer.BlockCopy(data,0,output,0,data.Length*sizeof(char));
            return true;
        }

        #region Dispose Pattern Implementation
        /// <summary>
        /// A finalizer call only sets the flag; the disposing path frees the SecureString or the
        /// encryptors and buffers, then deletes the key container.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                // Free any other managed objects here. 
                if (_baseSecureString != null)
                    _baseSecureString.Dispose();
                CleanAllDataEncryptors();
                CleanAllDataVariables();
                if (_containerName != null)
                    DeleteKeyContainer();
            }

            _disposed = true;
        }

        private void DeleteKeyContainer()
        {
            // Reopens this instance's container with persistence turned off, so disposing the
            // encryptor removes the stored key.
            CspParameters cryptographicStore = EncryptionHelper.GetCryptographicStore(_containerName, IdentityHelper.IsCurrentIdentitySystemAccount);
            AsymmetricEncryptor containerEncryptor = EncryptionAlgorithmFactory.CreateAsymmetric(cryptographicStore);
            containerEncryptor.PersistKeyInCryptographicStore = false;
            containerEncryptor.Dispose();
        }

        ~SecureStringWrapper()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressed because Dispose(true) has already done all cleanup.
            GC.SuppressFinalize(this);
        } 
        #endregion
    }
}
