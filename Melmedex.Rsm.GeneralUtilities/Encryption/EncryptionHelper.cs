using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Melmedex.Rsm.GeneralUtilities.Encryption
{
    /// <summary>
    /// Helper methods for dealing with encryption algorithms.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// Given the supplied handshake data, encrypt it using the asymmetric algorithm.
        /// </summary>
        /// <param name="symmetricAlgorithm">The Key and IV to use in the handshake.</param>
        /// <param name="asymmetricAlgorithm">The algorithm used to perform the handshake.</param>
        /// <param name="cleanupAsymmetricData">Securely clean all data from the Asymmetric Algorithm</param>
        /// <param name="cleanupSymmetricData">Securely clean all data from the Symmetric Algorithm</param>
        /// <returns>The supplied symmetricAlgorithm's KeyAndIV, encrypted with the asymmetricAlgorithm.</returns>
        public static byte[] EncryptSymmetricDataForHandshakeBytes(SymmetricAlgorithm symmetricAlgorithm, AsymmetricEncryptor asymmetricAlgorithm, bool cleanupAsymmetricData, bool cleanupSymmetricData)
        {
            byte[] keyAndIVData = new byte[0];
            try
            {
                // Layout is Key then IV; SetKeyAndIVFromHandshakeData splits in the same order, so
                // both sides must use the same Key and IV sizes.
                keyAndIVData = new byte[symmetricAlgorithm.Key.Length + symmetricAlgorithm.IV.Length];
                Buffer.BlockCopy(symmetricAlgorithm.Key, 0, keyAndIVData, 0, symmetricAlgorithm.Key.Length);
                Buffer.BlockCopy(symmetricAlgorithm.IV, 0, keyAndIVData, symmetricAlgorithm.Key.Length, symmetricAlgorithm.IV.Length);
                // Reading Key and IV generates random values if none were set.
                return asymmetricAlgorithm.Encrypt(keyAndIVData);
            }
            finally
            {
                // Make sure no sensitive information remains in memory
                SecureClear(keyAndIVData);
                // Clearing after encrypting leaves the RSA object unusable for further calls.
                if (cleanupAsymmetricData)
                {
                    asymmetricAlgorithm.Clear();
                }
                if (cleanupSymmetricData)
                {
                    symmetricAlgorithm.Clear();
                }
            }
        }

        /// <summary>
        /// Given the supplied handshake data, decrypt it and return the symmetric algorithm's required Key and IV configuration.
        /// </summary>
        /// <param name="handshakeData">The handshake data.</param>
        /// <param name="symmetricAlgorithm">The algorithm to draw the Size of Key and IV from.</param>
        /// <param name="asymmetricAlgorithm">The algorithm used to perform the handshake.</param>
        /// <param name="clearInputData">True to clear the decrypted key and IV data</param>
        /// <remarks>The symmetric algorithm's IV and Key are contained in the encrypted
        /// portions of the supplied handshake data. This method takes the decrypted handshake
        /// data and breaks it apart into IV and Key, then sets the supplied symmetric algorithm's
        /// Key and IV.</remarks>
        public static void SetKeyAndIVFromHandshakeData(byte[] handshakeData, SymmetricAlgorithm symmetricAlgorithm, AsymmetricEncryptor asymmetricAlgorithm, bool clearInputData)
        {
            byte[] keyAndIVData = new byte[0];
            try
            {
                // Begin by breaking apart the handshakedata into 'Key' and 'IV'
                byte[] key = new byte[symmetricAlgorithm.Key.Length];
                byte[] iv = new byte[symmetricAlgorithm.IV.Length];
                keyAndIVData = asymmetricAlgorithm.Decrypt(handshakeData);
                // A decrypted buffer shorter than Key+IV makes BlockCopy throw.
                Buffer.BlockCopy(keyAndIVData, 0, key, 0, key.Length);
                Buffer.BlockCopy(keyAndIVData, key.Length, iv, 0, iv.Length);
                symmetricAlgorithm.Key = key;
                symmetricAlgorithm.IV = iv;
            }
            finally
            {
                // make sure no sensitive data remains in memory
                if (clearInputData)
                {
                    SecureClear(keyAndIVData);
                }
            }
        }

        /// <summary>
        /// Given the supplied unencrypted data, set the symmetric algorithm's Key and IV from it.
        /// </summary>
        /// <param name="keyAndIVData">The handshake data.</param>
        /// <param name="symmetricAlgorithm">The algorithm to draw the Size of Key and IV from.</param>
        public static void SetKeyAndIVFromUnencryptedData(byte[] keyAndIVData, SymmetricAlgorithm symmetricAlgorithm)
        {
            // Begin by breaking apart the keyAndIV into 'Key' and 'IV'
            var key = new byte[symmetricAlgorithm.Key.Length];
            var iv = new byte[symmetricAlgorithm.IV.Length];

            // Input must hold at least Key.Length + IV.Length bytes, Key first; extra trailing
            // bytes are ignored.
            Buffer.BlockCopy(keyAndIVData, 0, key, 0, key.Length);
            Buffer.BlockCopy(keyAndIVData, key.Length, iv, 0, iv.Length);

            symmetricAlgorithm.Key = key;
            symmetricAlgorithm.IV = iv;
        }

        /// <summary>
        /// Converts a <see cref="SymmetricAlgorithm"/> into a byte array containing the required Key and IV fields.
        /// </summary>
        /// <param name="symmetricAlgorithm">The SymmetricAlgorithm to copy data from.</param>
        /// <param name="clearSymmetricAlgorithmData">True to call <see cref="SymmetricAlgorithm.Clear"/> on the original parameter.</param>
        /// <returns>A byte array containing a concatenation of Key and Initialization Vector fields from the supplied <see cref="SymmetricAlgorithm"/></returns>
        public static byte[] GetKeyAndIVFromSymmetricAlgorithm(SymmetricAlgorithm symmetricAlgorithm,
            bool clearSymmetricAlgorithmData)
        {
            try
            {
                // The returned buffer is plaintext Key and IV; the caller owns wiping it.
                var keyAndIVData = new byte[symmetricAlgorithm.Key.Length + symmetricAlgorithm.IV.Length];
                Buffer.BlockCopy(symmetricAlgorithm.Key, 0, keyAndIVData, 0, symmetricAlgorithm.Key.Length);
                Buffer.BlockCopy(symmetricAlgorithm.IV, 0, keyAndIVData, symmetricAlgorithm.Key.Length, symmetricAlgorithm.IV.Length);

                return keyAndIVData;
            }
            finally
            {
                if (clearSymmetricAlgorithmData)
                {
                    symmetricAlgorithm.Clear();
                }
            }
        }

        /// <summary>
        /// Applies the supplied transform to the supplied <paramref name="dataToTransform"/>
        /// </summary>
        /// <param name="transform">The data transformer to apply to the supplied <paramref name="dataToTransform"/>.</param>
        /// <param name="dataToTransform">The data to apply the supplied <paramref name="transform"/> to.</param>
        /// <param name="cleanOriginalData">Should the data be securely removed from memory</param>
        /// <returns>The result of the supplied transformation to the supplied data.</returns>
        public static byte[] PerformCryptoStreamTransform(ICryptoTransform transform, byte[] dataToTransform, bool cleanOriginalData)
        {
            try
            {
                using (var transformStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(transformStream, transform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(dataToTransform, 0, dataToTransform.Length);
                    // FlushFinalBlock writes the padding block; without it the output is
                    // truncated.
                    cryptoStream.FlushFinalBlock();

                    // ToArray copies; the MemoryStream's own buffer still holds the result until
                    // collected.
                    var returnArray = transformStream.ToArray();
                    cryptoStream.Clear();

                    return returnArray;
                }
            }
            finally
            {
                if (cleanOriginalData && dataToTransform != null)
                {
                    SecureClear(dataToTransform);
                }
            }
        }

        /// <summary>
        /// Applies the supplied transform to the supplied <paramref name="dataToTransform"/>
        /// </summary>
        /// <param name="transform">The data transformer to apply to the supplied <paramref name="dataToTransform"/>.</param>
        /// <param name="dataToTransform">The data to apply the supplied <paramref name="transform"/> to.</param>
        /// <param name="cleanOriginalData">Should the data be securely removed from memory</param>
        /// <returns>The result of the supplied transformation to the supplied data.</returns>
        public static byte[] PerformSecureDecryptionStreamTransform(ICryptoTransform transform, byte[] dataToTransform, bool cleanOriginalData)
        {
            // Plaintext is never longer than ciphertext under PKCS7, so a buffer of the input
            // length is big enough.
            var internalBuffer = new byte[dataToTransform.Length];
            int length = 0;
            byte[] returnArray = new byte[0];
            try
            {
                using (var dataStream = new MemoryStream(dataToTransform))
                using (var cryptoStream = new CryptoStream(dataStream, transform, CryptoStreamMode.Read))
                {
                    int nextByte;
                    // Byte-by-byte reading keeps all plaintext in internalBuffer, which is wiped,
                    // instead of in a growable stream buffer.
                    while ((nextByte = cryptoStream.ReadByte()) != -1)
                    {
                        internalBuffer[length++] = (byte)nextByte;
                    }
                    // Bad padding or a wrong key throws here or during the reads, landing in the
                    // catch.
                    cryptoStream.Clear();
                }

                // Must copy data, as cannot Clear MemoryStream object
                returnArray = new byte[length];
                Buffer.BlockCopy(internalBuffer, 0, returnArray, 0, length);
                return returnArray;
            }
            catch
            {
                // Wipe any partially decrypted data before rethrowing.
                SecureClear(returnArray);
                // The internal buffer is wiped in the 'finally' block.
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the working copy never outlives the call.
                SecureClear(internalBuffer);
                if (cleanOriginalData)
                {
                    SecureClear(dataToTransform);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="CspParameters"/> instance that points to the machine key store or the user's key store.
        /// </summary>
        /// <param name="containerName">The cryptographic store name to base this encryption algorithm on.</param>
        /// <param name="isSystemAccount">Is this process running under a system account?</param>
        /// <returns>A <see cref="CspParameters"/> instance containing the properties of the key container</returns>
        public static CspParameters GetCryptographicStore(string containerName, bool isSystemAccount)
        {
            // Cryptographic container names as key file names, therefore they must be short to avoid
            // total file path length being too long to be handlable by OS.
            // Therefore ensure the container name is hashed
            var cryptographicStoreName = HashStringToBase64(containerName);

            // Without UseMachineKeyStore the container lives in the current user's profile.
            CspProviderFlags cryptoflags = CspProviderFlags.NoFlags;

            // Windows system accounts cannot use the user store
            if (isSystemAccount
                && Environment.OSVersion.Platform != PlatformID.Unix
                && Environment.OSVersion.Platform != PlatformID.MacOSX)
            {
                // Only on Windows; Unix and macOS ignore this machine-store distinction.
                cryptoflags = cryptoflags | CspProviderFlags.UseMachineKeyStore;
            }

            return new CspParameters
                       {
                           KeyContainerName = cryptographicStoreName,
                           Flags = cryptoflags
                       };
        }

        /// <summary>
        /// Given the supplied intput, return a Base64 encoded, SHA1 hashed version of the same string.
        /// </summary>
        /// <param name="unicodeEncodableInput">The string to hash.</param>
        /// <returns>The hashed string version.</returns>
        public static string HashStringToBase64(string unicodeEncodableInput)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                // UTF-16 bytes, so the same name hashes identically on every machine; SHA-1 Base64
                // is always 28 characters.
                var hashValue = sha1.ComputeHash(Encoding.Unicode.GetBytes(unicodeEncodableInput));
                return Convert.ToBase64String(hashValue);
            }
        }

        public static byte[] DecryptTransportEncryptedData(byte[] encryptedHandshakeData, byte[] transportEncryptedData, CspParameters cryptographicStore, bool cleanupHandshakeData, bool cleanupOriginalData)
        {
            byte[] unencryptedData = new byte[0];
            byte[] transportKey = new byte[0];
            try
            {
                // The container must already hold the private key that matches the public key used
                // by the sender.
                using (AsymmetricEncryptor asymmetricAlgorithm = EncryptionAlgorithmFactory.CreateAsymmetric(cryptographicStore))
                using (SymmetricAlgorithm symmetricAlgorithm = EncryptionAlgorithmFactory.CreateSymmetric(false))
                {
                    SetKeyAndIVFromHandshakeData(encryptedHandshakeData, symmetricAlgorithm, asymmetricAlgorithm, cleanupHandshakeData);
                    unencryptedData = PerformSecureDecryptionStreamTransform(symmetricAlgorithm.CreateDecryptor(), transportEncryptedData, cleanupOriginalData);
                    symmetricAlgorithm.Clear();
                    return unencryptedData;
                }
            }
            catch
            {
                SecureClear(unencryptedData);
                // On failure the ciphertext is wiped even when cleanupOriginalData is false.
                SecureClear(transportEncryptedData);
                throw;
            }
            finally
            {
                SecureClear(transportKey);
            }
        }

        public static byte[] DecryptTransportEncryptedData(byte[] encryptedHandshakeData, byte[] transportEncryptedData, string cryptographicStoreName, bool isSystemAccount, bool cleanupHandshakeData, bool cleanupOriginalData)
        {
            // Hashes the name, so the sender and receiver need only agree on the plain container
            // name.
            CspParameters cryptographicStore = GetCryptographicStore(cryptographicStoreName, isSystemAccount);
            return DecryptTransportEncryptedData(encryptedHandshakeData, transportEncryptedData, cryptographicStore, cleanupHandshakeData, cleanupOriginalData);
        }

        #region SecureClear Methods

        /// <summary>
        /// Zero-out and free the supplied BSTR <see cref="IntPtr"/> by calling
        /// <see cref="Marshal.ZeroFreeBSTR"/>.
        /// </summary>
        /// <param name="value">The pointer to clear.</param>
        public static void SecureClear(IntPtr value)
        {
            // zero out all unmanaged data contained in the supplied IntPtr.
            Marshal.ZeroFreeBSTR(value);
        }

        /// <summary>
        /// Zero-out the supplied clear text
        /// </summary>
        /// <param name="arrayToClear">The array to clear.</param>
        public static void SecureClear(char[] arrayToClear)
        {
            // A null array throws.
            Array.Clear(arrayToClear, 0, arrayToClear.Length);
        }

        /// <summary>
        /// Zero-out the supplied clear text
        /// </summary>
        /// <param name="arrayToClear">The array to clear.</param>
        public static void SecureClear(this byte[] arrayToClear)
        {
            Array.Clear(arrayToClear, 0, arrayToClear.Length);
        }

        /// <summary>
        /// Zero-out the supplied clear text
        /// </summary>
        /// <param name="value">The array to clear.</param>
        public static void SecureClear(StringBuilder value)
        {
            // StringBuilder.Clear only resets the length; the characters may stay in its buffer.
            value.Clear();
        }

        /// <summary>
        /// Zero-out the supplied clear text
        /// </summary>
        /// <param name="arrayToClear">The array to clear.</param>
        public static void SecureClear<T>(IList<T> arrayToClear)
        {
            if (arrayToClear == null)
            {
                return;
            }
            // Read-only collections cannot be emptied, so only mutable element contents are wiped
            // there.
            if ((arrayToClear as System.Collections.ObjectModel.ReadOnlyCollection<T>) != null)
            {
                for (int i = 0; i < arrayToClear.Count(); i++)
                {
                    if (typeof (T) == typeof (byte[]))
                    {
                        SecureClear(arrayToClear[i] as byte[]);
                    }
                    else if (typeof (T) == typeof (char[]))
                    {
                        SecureClear(arrayToClear[i] as char[]);
                    }
                    else if (typeof (T) == typeof (string))
                    {
                        // Can not modify members of a read only collection
                        // We have to let garbage collection do this, (Note we also do not know the size
                        // of the preceding strings
                        throw new System.InvalidOperationException("Can not securely clear a read only list of strings, Have to let garbage collection do it.");
                    }
                    else if (typeof (T) == typeof (StringBuilder))
                    {
                        SecureClear(arrayToClear[i] as StringBuilder);
                    }
                    else
                    {
                        // Assigning through a read-only IList throws NotSupportedException.
                        arrayToClear[i] = default(T);
                    }
                }
            }
            else
            {
                if (typeof(T) == typeof(byte[]))
                {
                    foreach (var item in arrayToClear)
                    {
                        // as yields null for null items, and SecureClear(byte[]) then throws.
                        SecureClear(item as byte[]);
                    }                   
                }
                else if (typeof(T) == typeof(char[]))
                {
                    foreach (var item in arrayToClear)
                    {
                        SecureClear(item as char[]);
                    }
                }
                else if (typeof(T) == typeof(string))
                {
                    // Strings are immutable ... can only reassign them
                    for (int i = 0; i < arrayToClear.Count(); i++)
                    {
                        arrayToClear[i] = default(T);
                    }
                }
                else if (typeof(T) == typeof(StringBuilder))
                {
                    foreach (var item in arrayToClear)
                    {
                        SecureClear(item as StringBuilder);
                    }
                }
                else
                {
                    for (int i = 0; i < arrayToClear.Count(); i++)
                    {
                        arrayToClear[i] = default(T);
                    }
                }
                // The result is that we cannot clear strings as they are immutable
                if (!(arrayToClear is Array))
                {
                    arrayToClear.Clear();
                }
            }
        }
        #endregion
    }
}
