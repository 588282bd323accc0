using System.Security.Cryptography;

namespace Melmedex.Rsm.GeneralUtilities.Encryption
{
    /// <summary>
    /// Factory for creating the encryptors.
    /// </summary>
    public static class EncryptionAlgorithmFactory
    {
        /// <summary>
        /// Gets the symmetric algorithm.
        /// </summary>
        /// <param name="forceFederalStandard">Whether to use FIPS-certified AESCryptoProvider.</param>
        /// <returns></returns>
        public static SymmetricAlgorithm CreateSymmetric(bool forceFederalStandard)
        {
            // The FIPS path skips RijndaelManaged entirely, since managed Rijndael is not
            // FIPS-validated.
            if (forceFederalStandard)
            {
                // 3.5 Algorithm: AES FIPS Certified
                return new AesCryptoServiceProvider
                {
                    // Set the secret key for the AES algorithm.
                    KeySize = 256,

                    // Use Cipher Block chaining,
                    Mode = CipherMode.CBC,

                    // yields output that is the same size as the plaintext input by
                    // padding a short block.
                    Padding = PaddingMode.PKCS7,

                    // Set the size of each block that will be encrypted at a time.
                    BlockSize = 128
                };
            }

            // Not forcing Federal standard, test if we can create a RijndaelManaged object.
            SymmetricAlgorithm returnSymmetricAlgorithm;
            // RijndaelManaged's constructor throws InvalidOperationException when the OS enforces
            // FIPS-only algorithms.
            try
            {
                // 3.0 Algorithm: Rijndael
                returnSymmetricAlgorithm = new RijndaelManaged
                {
                    // Set the secret key for the AES algorithm.
                    KeySize = 256,

                    // Use Cipher Block chaining,
                    Mode = CipherMode.CBC,
                    
                    // yields output that is the same size as the plaintext input by 
                    // padding a short block.
                    Padding = PaddingMode.PKCS7,
                    BlockSize = 128
                };
            }
            catch (System.InvalidOperationException)
            {
                // Probably running on a machine where the FIPS crypto provider is the only allowed one
                returnSymmetricAlgorithm = new AesCryptoServiceProvider
                {
                    // Set the secret key for the AES algorithm.
                    KeySize = 256,

                    // Use Cipher Block chaining,
                    Mode = CipherMode.CBC,

                    // yields output that is the same size as the plaintext input by
                    // padding a short block.
                    Padding = PaddingMode.PKCS7,

                    // Set the size of each block that will be encrypted at a time.
                    BlockSize = 128
                };
            }
            // Both branches produce the same key, block, mode and padding, so either side can
            // decrypt the other.
            return returnSymmetricAlgorithm;
        }

        /// <summary>
        /// Gets the asymmetric algorithm.
        /// </summary>
        /// <param name="cryptographicParameters">The crypto parameter.</param>
        /// <returns></returns>
        public static AsymmetricEncryptor CreateAsymmetric(CspParameters cryptographicParameters)
        {
            return new AsymmetricEncryptor(cryptographicParameters);

        }

        /// <summary>
        /// Gets the asymmetric algorithm.
        /// </summary>
        /// <returns></returns>
        public static AsymmetricEncryptor CreateAsymmetric()
        {
            return new AsymmetricEncryptor();
        }
    }
}
