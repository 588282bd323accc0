using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Melmedex.Rsm.GeneralUtilities.Encryption;

namespace Melmedex.Rsm.Utilities.Credentials
{
    /// <summary>
    /// Provides a set of static methods used to encrypt/decrypt secure strings.
    /// </summary>
    public class EncryptionUtilities
    {
        /// <summary>
        /// Length of the metadata in an encrypted secure string
        /// </summary>
        /// <remarks>
        /// This is the total length of (lowbyte,highbyte) pairs for:
        ///     - length of MAC hash
        ///     - length of the encrypted symmetric key
        ///     - length of the IV used to encrypt the symmetric key
        ///     - length of the IV used to encrypt the string
        /// </remarks>
        private const byte MetadataLength = 8;

        #region Public Properties

        /// <summary>
        /// Determines if User Level Encryption (ULE) Protection is applied during encryption.
        /// If true, the protection is applied at the user level. If false, at the machine level.
        /// </summary>
        /// <remarks>
        /// User level protection is not available when running under a system account. 
        /// </remarks>
        public static bool CanUseUserLevelEncryption
        {
            // User-level protection depends on a user profile, so it is reported unavailable under
            // the system account and machine-level protection applies instead.
            get { return !IdentityHelper.IsCurrentIdentitySystemAccount; } 
        }

        #endregion

        internal static byte[] EncryptSecureString(SecureStringWrapper pw, string userName, bool useUserLevelEncryption)
        {
            byte[] encryptedData = new byte[0];

            try
            {
                // Prepare the algorithm and perform encryption
                //
                using (SymmetricAlgorithm encryptionAlgorithm = EncryptionAlgorithmFactory.CreateSymmetric(false))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptionAlgorithm.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            // The callback is given the plaintext characters only for the duration
                            // of this call; the ciphertext leaves through encryptedData.
                            pw.PerformActionWithPassword(chars => GetPasswordAndEncryptIt(chars, cs, ms, out encryptedData));
                        }
                    }

                    // Now that encryption is done, calculate the MAC of the encrypted data and encrypt the AES key using DPAPI.
                    //
                    // We need to do this, because the way AES is used by default, although the encrypted data is arguably 
                    // quite tamper-proof, the key as stored next to it (in our primitive binary ToString concept) is not and
                    // we would not be able to validate whether a tampering has occurred. To ensure that we can validate it in the future, 
                    // we calculate a Hash-based Message-Authentication Code (HMAC) based on SHA512 and use the clear-text AES symmetric 
                    // key to authenticate the encrypted data. This way, if the encrypted data is ever modified, an InvalidDataException
                    // will be thrown when we attempt to read the encrypted password back in.
                    //
                    // We also encrypt the AES key with DPAPI so the AES key won't be stored in plain text either.
                    //
                    return GenerateMacAndEncryptAesKeyWithDpapi(userName, encryptionAlgorithm, encryptedData, useUserLevelEncryption);
                }
            }
            finally
            {
                // Clear the encrypted data, since its now embedded inside the encrypted bytes
                // we created and returned earlier 
                EncryptionHelper.SecureClear(encryptedData);
            }
        }

        public static SecureStringWrapper GetPassword(string userName, byte[] encryptedBytes, bool useUserLevelEncryption)
        {
            byte[] encryptedData, hash, keyiv, encryptedAesKey, iv;
            // The parsed parts come back as (entropy, protected key, IV, MAC, ciphertext); the
            // entropy is passed to Unprotect as the DPAPI optional entropy, so it must be the same
            // 16 bytes used at Protect time.
            if (!TryGetByteArraysFromEncryptedString(encryptedBytes, out keyiv, out encryptedAesKey, out iv, out hash, out encryptedData))
            {
                throw new InvalidDataException("Invalid Encrypted Data");
            }
            byte[] AesKey = new byte[0];
            SecureStringWrapper secureString = new SecureStringWrapper(false);

            try
            {
                // Get the (unencrypted) AES key by using Unprotect via DPAPI
                AesKey = DataProtectionWrapper.Unprotect(encryptedAesKey, keyiv, useUserLevelEncryption);
                
                // Check the HMAC of the encrypted data with the key, to make sure the data/key has not been corrupted
                byte[] newHash = CalculateHMACSHA512(userName.ToString(), AesKey, encryptedData);
                // Array contents are compared element by element; a different length or any
                // changed byte fails the check before any decryption is attempted.
                if (!StructuralComparisons.StructuralEqualityComparer.Equals(newHash, hash))
                {
                    throw new InvalidDataException("Encrypted Data Corruption Detected.");
                }

                char[] charArray = new char[0];
                byte[] decryptedData = new byte[0];

                // Convert the encrypted bytes to a string, in such a way that we don't
                // leave unencrypted bytes lying around in memory.
                //
                using (SymmetricAlgorithm encryptionAlgorithm = EncryptionAlgorithmFactory.CreateSymmetric(false))
                {
                    try
                    {
                        // The IV stored in the record is used with the recovered key, so
                        // decryption needs the same algorithm and mode that CreateSymmetric(false)
                        // yields at encryption time.
                        decryptedData = EncryptionHelper.PerformSecureDecryptionStreamTransform(encryptionAlgorithm.CreateDecryptor(AesKey, iv), encryptedData, false);

                        // Encoding.Unicode mirrors the UTF-16 encoding applied in
                        // GetPasswordAndEncryptIt; changing one side without the other corrupts
                        // the password.
                        charArray = Encoding.Unicode.GetChars(decryptedData);

                        // Append the bytes into the pre-instantiated secure string
                        for (int i = 0; i < charArray.Length; i++)
                        {
                            secureString.AppendChar(ref charArray[i]);
                        }
                    }
                    finally
                    {
                        EncryptionHelper.SecureClear(decryptedData);
                        EncryptionHelper.SecureClear(charArray);

                        // Make sure the algorithm's key array is also cleared asap.
                        encryptionAlgorithm.Clear();

                        // Make the secure string read-only.. there's no reason for it to be anything else any longer.
                        secureString.MakeReadOnly();
                    }
                }
            }
            finally
            {
                // Clear the keys we created during the pwmanager read-process, since they're no longer needed
                // and we don't want them hanging around in managed memory where they can be exploited.
                //
                EncryptionHelper.SecureClear(AesKey);
                EncryptionHelper.SecureClear(encryptedAesKey);
                EncryptionHelper.SecureClear(iv);
                EncryptionHelper.SecureClear(encryptedData);
                EncryptionHelper.SecureClear(hash);
            }

            return secureString;
        }
        #region Helper methods

        private static byte[] CalculateHMACSHA512(string userName, byte[] keyBytes, byte[] encryptedData)
        {
            // The HMAC key is the UTF-8 user name followed by the AES key, so the MAC only
            // verifies for the same user name and the same symmetric key; renaming the user
            // invalidates stored records.
            byte[] nameBytes = Encoding.UTF8.GetBytes(userName);
            byte[] hmacKey = new byte[keyBytes.Length + nameBytes.Length];

            try
            {
                nameBytes.CopyTo(hmacKey, 0);
                keyBytes.CopyTo(hmacKey, nameBytes.Length); 
                using (HMACSHA512 algorithm = new HMACSHA512(hmacKey))
                {
                    return algorithm.ComputeHash(encryptedData, 0, encryptedData.Length);
                }
            }
            finally
            {
                // The combined key material is wiped once the hash is computed, even if hashing
                // throws.
                EncryptionHelper.SecureClear(hmacKey);
                EncryptionHelper.SecureClear(nameBytes);
            }

        }

        private static byte[] CreateEncryptedBytesFromIndividualParts(byte[] encryptedData, byte[] macValue, byte[] dpapiEncryptedAesKey, byte[] dpapiIv, byte[] aesIv)
        {
            // Layout: four 16-bit little-endian lengths (MAC, DPAPI-protected key, DPAPI entropy,
            // AES IV), then those four arrays in that order, then the ciphertext, whose length is
            // whatever remains. Example: a 64-byte MAC, 16-byte entropy and 16-byte IV put the
            // ciphertext at offset 8 + 64 + keyLen + 16 + 16.
            byte[] encryptedBytes = new byte[MetadataLength + macValue.Length + dpapiEncryptedAesKey.Length + dpapiIv.Length + aesIv.Length + encryptedData.Length];

            // Lengths are cast to short, so any part longer than 32767 bytes would not read back
            // with the same length; the parts written here are a hash, a protected key, 16-byte
            // entropy and an IV.
            FromShort((short)macValue.Length, out encryptedBytes[0], out encryptedBytes[1]);
            FromShort((short)dpapiEncryptedAesKey.Length, out encryptedBytes[2], out encryptedBytes[3]);
            FromShort((short)dpapiIv.Length, out encryptedBytes[4], out encryptedBytes[5]);
            FromShort((short)aesIv.Length, out encryptedBytes[6], out encryptedBytes[7]);
            int offset = MetadataLength;
            foreach (var array in new[] { macValue, dpapiEncryptedAesKey, dpapiIv, aesIv, encryptedData })
            {
                array.CopyTo(encryptedBytes, offset);
                offset += array.Length;
            }
            return encryptedBytes;
        }

        private static bool TryGetByteArraysFromEncryptedString(byte[] encryptedBytes, out byte[] dpapiIv, out byte[] dpapiEncryptedAesKey, out byte[] aesIv, out byte[] macHashToValidate, out byte[] aesEncryptedPassword)
        {
            dpapiIv = new byte[0];
            aesEncryptedPassword = new byte[0];
            macHashToValidate = new byte[0];
            dpapiEncryptedAesKey = new byte[0];
            aesIv = new byte[0];
            try
            {
                // Lengths are decoded in the same order FromShort wrote them; a buffer shorter
                // than 8 bytes throws here and is reported as false by the catch.
                var macLength = ToShort(encryptedBytes[0], encryptedBytes[1]);
                var keyLength = ToShort(encryptedBytes[2], encryptedBytes[3]);
                var dpapiIvLength = ToShort(encryptedBytes[4], encryptedBytes[5]);
                var aesIvLength = ToShort(encryptedBytes[6], encryptedBytes[7]);

                // Each index is the running sum of the preceding lengths, matching the copy order
                // in CreateEncryptedBytesFromIndividualParts.
                int keyOffset = MetadataLength + macLength;
                int dpapiIvOffset = MetadataLength + macLength + keyLength;
                int aesIvOffset = MetadataLength + macLength + keyLength + dpapiIvLength;
                int passwordOffset = MetadataLength + macLength + keyLength + dpapiIvLength + aesIvLength;

                // The out parameters are assigned in a different order from the call sites' names;
                // callers must pass them positionally as (dpapiIv, dpapiEncryptedAesKey, aesIv,
                // mac, ciphertext).
                dpapiIv = new byte[dpapiIvLength];
                dpapiEncryptedAesKey = new byte[keyLength];
                aesIv = new byte[aesIvLength];
                macHashToValidate = new byte[macLength];
                // The ciphertext has no stored length; it is everything after the last metadata
                // array, so a length field that overruns the buffer makes this size negative and
                // throws.
                aesEncryptedPassword = new byte[encryptedBytes.Length - passwordOffset];
                Buffer.BlockCopy(encryptedBytes, MetadataLength, macHashToValidate, 0, macHashToValidate.Length);
                Buffer.BlockCopy(encryptedBytes, keyOffset, dpapiEncryptedAesKey, 0, dpapiEncryptedAesKey.Length);
                Buffer.BlockCopy(encryptedBytes, dpapiIvOffset, dpapiIv, 0, dpapiIv.Length);
                Buffer.BlockCopy(encryptedBytes, aesIvOffset, aesIv, 0, aesIv.Length);
                Buffer.BlockCopy(encryptedBytes, passwordOffset, aesEncryptedPassword, 0, aesEncryptedPassword.Length);
            }
            catch (Exception)
            {
                EncryptionHelper.SecureClear(aesEncryptedPassword);
                EncryptionHelper.SecureClear(encryptedBytes);
                EncryptionHelper.SecureClear(dpapiIv);
                EncryptionHelper.SecureClear(dpapiEncryptedAesKey);
                EncryptionHelper.SecureClear(aesIv);
                EncryptionHelper.SecureClear(macHashToValidate);
                return false;
            }
            return true;
        }

        private static byte[] GenerateMacAndEncryptAesKeyWithDpapi(string userName, SymmetricAlgorithm aes, byte[] encryptedData, bool useUserLevelEncryption)
        {

            byte[] encryptedKeyNonce = new byte[0];
            byte[] salt = new byte[0];
            byte[] macBytes = new byte[0];
            byte[] encryptedBytes;
            byte[] newEntropy = new byte[0];
            try
            {
                // The MAC is computed over the ciphertext with the clear AES key before the key is
                // protected and the algorithm is cleared in the finally block.
                macBytes = CalculateHMACSHA512(userName, aes.Key, encryptedData);

                // 16 fresh random bytes serve as DPAPI entropy for each record and are stored in
                // the blob so the key can be unprotected later.
                newEntropy = new byte[16];
                using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(newEntropy);
                }

                encryptedKeyNonce = DataProtectionWrapper.Protect(aes.Key, newEntropy, useUserLevelEncryption);

                // Create a blob that contains the information we need
                encryptedBytes = CreateEncryptedBytesFromIndividualParts(encryptedData, macBytes, encryptedKeyNonce, newEntropy, aes.IV);
            }
            finally
            {
                EncryptionHelper.SecureClear(salt);
                // Clearing the algorithm here wipes its key and IV; the blob has already been
                // built, so callers cannot reuse aes afterwards.
                aes.Clear();
                EncryptionHelper.SecureClear(macBytes);
                EncryptionHelper.SecureClear(encryptedKeyNonce);
                EncryptionHelper.SecureClear(newEntropy);
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Reads an existing encrypted string from the username + new name and confirms data integrity by checking the enclosed HMAC.
        /// It will then return a binary string containing the MAC, IV(+Salt), and the DPAPI encrypted key + nonce as the first chunk of binary and the provided encryptedData(which itself contains an encrypted password)
        /// as the second chunk of binary data.
        /// </summary>
        /// <param name="userName">The user name portion to use in the HMAC check.</param>
        /// <param name="encryptedDataWithPlainTextAesKey">An existing encryptedpassword, which includes a plain-text version of the AES key.</param>
        private static byte[] ValidateMacAndEncryptAesKeyWithDpapi(string userName, byte[] encryptedDataWithPlainTextAesKey, bool useUserLevelEncryption)
        {
            byte[] encryptedKeyNonceWithSalt = new byte[0];
            byte[] salt = new byte[0];
            byte[] macHashToRead = new byte[0];
            byte[] calculatedMacHash = new byte[0];
            byte[] newEntropy = new byte[0];
            byte[] dpapiIv = new byte[0];
            byte[] dpapiEncryptedAesKey = new byte[0];
            byte[] aesIv = new byte[0];
            byte[] aesEncryptedPassword = new byte[0];
            byte[] newEncryptedBytes;

            try
            {
                if (!TryGetByteArraysFromEncryptedString(encryptedDataWithPlainTextAesKey, out dpapiIv, out dpapiEncryptedAesKey, out aesIv, out macHashToRead, out aesEncryptedPassword))
                {
                    throw new InvalidDataException("Encrypted Data Could not be separated because it is corrupted.");
                }

                // Here the MAC is keyed with the stored protected-key bytes rather than a
                // recovered clear key, and those bytes are protected again with new entropy.
                calculatedMacHash = CalculateHMACSHA512(userName, dpapiEncryptedAesKey, aesEncryptedPassword);
                if (!StructuralComparisons.StructuralEqualityComparer.Equals(calculatedMacHash, macHashToRead))
                {
                    throw new InvalidDataException("Encrypted Data Corruption Detected.");
                }

                newEntropy = new byte[16];
                using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(newEntropy);
                }
                encryptedKeyNonceWithSalt = DataProtectionWrapper.Protect(dpapiEncryptedAesKey, newEntropy, useUserLevelEncryption);
                EncryptionHelper.SecureClear(dpapiEncryptedAesKey);
                newEncryptedBytes = CreateEncryptedBytesFromIndividualParts(aesEncryptedPassword, calculatedMacHash, encryptedKeyNonceWithSalt, newEntropy, aesIv);
            }
            finally
            {
                // Clear aesKey since we would no longer use it
                EncryptionHelper.SecureClear(salt);
                EncryptionHelper.SecureClear(dpapiEncryptedAesKey);
                EncryptionHelper.SecureClear(aesIv);
                EncryptionHelper.SecureClear(aesEncryptedPassword);
                EncryptionHelper.SecureClear(macHashToRead);
                EncryptionHelper.SecureClear(calculatedMacHash);
                EncryptionHelper.SecureClear(newEntropy);
                EncryptionHelper.SecureClear(encryptedKeyNonceWithSalt);
                EncryptionHelper.SecureClear(dpapiIv);
            }

            return newEncryptedBytes;
        }

        private static bool GetPasswordAndEncryptIt(char[] password, CryptoStream cryptoStream, MemoryStream memoryStream, out byte[] encryptedData)
        {
            byte[] encoded = new byte[0];
            try
            {
                encoded = Encoding.Unicode.GetBytes(password);
                cryptoStream.Write(encoded, 0, encoded.Length);
                // FlushFinalBlock must run before ToArray so the final padded block is in the
                // memory stream; without it the ciphertext would be truncated.
                cryptoStream.FlushFinalBlock();
                encryptedData = memoryStream.ToArray();
                cryptoStream.Clear();
                return true;
            }
            finally
            {
                EncryptionHelper.SecureClear(encoded);
            }
        }

        private static short ToShort(byte lowByte, byte highByte)
        {
            // Recombines the two bytes written by FromShort: low byte 0x40 and high byte 0x00 give
            // 64.
            return (short)((highByte << 8) + lowByte);
        }

        private static void FromShort(short value, out byte lowByte, out byte highByte)
        {
            // Splits into little-endian bytes, e.g. 64 becomes low 0x40, high 0x00.
            highByte = (byte)(value >> 8);
            lowByte = (byte)(value & 0xFF);
        }

        #endregion
    }
}
