using System;
using System.Security.Cryptography;
using System.Text;

namespace Melmedex.Rsm.GeneralUtilities.Encryption
{
    /// <summary>
    /// Wraps an RSA algorithm used for encrypting and decrypting small amounts of data.
    /// </summary>
    public class AsymmetricEncryptor : IDisposable
    {
        /// <summary>
        /// true selects OAEP padding in RSACryptoServiceProvider; Encrypt and Decrypt must agree on
        /// it.
        /// </summary>
        private const bool UseUpdatedPadding = true;

        private readonly RSACryptoServiceProvider _asymmetricAlgorithm;
        private bool _disposed;

        /// <summary>
        /// Create an AsymmetricEncryptor from a <see cref="CspParameters"/> store name.
        /// </summary>
        /// <param name="cryptographicParameters">The cryptographic store parameters to use for this encryptor.</param>
        public AsymmetricEncryptor(CspParameters cryptographicParameters)
        {
            // KeySize is only the size used if a new key is generated; an existing key in the
            // named container is loaded instead.
            _asymmetricAlgorithm = new RSACryptoServiceProvider(KeySize, cryptographicParameters);

            this.ClearOnDispose = true;
        }

        public AsymmetricEncryptor()
        {
            _asymmetricAlgorithm = new RSACryptoServiceProvider(KeySize);

            ClearOnDispose = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance should
        /// securely clear all content of the underlying asymmetric algorithm.
        /// This defaults to true.
        /// </summary>
        public bool ClearOnDispose { get; set; }

        /// <summary>
        /// Gets the size of the key for this encryption standard.
        /// </summary>
        public static int KeySize => 2048;

        /// <summary>
        /// Gets the maximum size of the encrypted data for the entire RSA Key Size (not just encrypted text inside).
        /// </summary>
        public static int MaximumEncryptedDataSize => KeySize / 8;

        /// <summary>
        /// Gets the maximum plaintext size that can be encrypted. 
        /// This is (RSA key size)-(size of overhead to format encrypted data)
        /// </summary>
        public static int MaximumPlaintextToEncrypt => (KeySize - 384) / 8 + 6;

        /// <summary>
        /// Gets or sets a value indicating whether to persist this encryption in the crypto cache.
        /// </summary>
        public bool PersistKeyInCryptographicStore
        {
            get { return _asymmetricAlgorithm.PersistKeyInCsp; }
            set { _asymmetricAlgorithm.PersistKeyInCsp = value; }
        }

        /// <summary>
        /// Decrypt the supplied data.
        /// </summary>
        /// <param name="value">The value to decrypt.</param>
        public byte[] Decrypt(byte[] value)
        {
            // Needs the private key, so the instance must come from the key container or from
            // private-key XML.
            return _asymmetricAlgorithm.Decrypt(value, UseUpdatedPadding);
        }

        /// <summary>
        /// Encrypt publicly
        /// </summary>
        /// <param name="value">The value to encrypt.</param>
        /// <returns>An array of bytes that have been encrypted</returns>
        public byte[] Encrypt(byte[] value)
        {
            return _asymmetricAlgorithm.Encrypt(value, UseUpdatedPadding);
        }

        /// <summary>
        /// Store the supplied parameters.
        /// </summary>
        /// <returns>A string representation of the stored parameters.</returns>
        public string ToXmlString()
        {
            // false => only the public parameters are exported.
            return _asymmetricAlgorithm.ToXmlString(false);
        }

        /// <summary>
        /// Load the supplied XML string.  These are the output of <see cref="ToXmlStringBytes"/>.
        /// </summary>
        /// <param name="value">The previously-created XML string.</param>
        public void FromXmlStringBytes(byte[] value)
        {
            // Expects UTF-16 bytes, matching ToXmlStringBytes.
            _asymmetricAlgorithm.FromXmlString(Encoding.Unicode.GetString(value));
        }

        /// <summary>
        /// Store the supplied parameters and convert it immediately to bytes.
        /// </summary>
        public byte[] ToXmlStringBytes(bool includePrivateParameters)
        {
            return Encoding.Unicode.GetBytes(_asymmetricAlgorithm.ToXmlString(includePrivateParameters));
        }

        /// <summary>
        /// Gets a string representation of the signature algorithm.
        /// </summary>
        public string SignatureAlgorithm
        {
            get { return _asymmetricAlgorithm.SignatureAlgorithm; }
        }

        /// <summary>
        /// Gets a string representing the key exchange algorithm.
        /// </summary>
        public string KeyExchangeAlgorithm
        {
            get { return _asymmetricAlgorithm.KeyExchangeAlgorithm; }
        }

        #region IDisposable Members

        /// <summary>
        /// Clear the underlying asymmetric algorithm of all information.
        /// </summary>
        public void Clear()
        {
            _asymmetricAlgorithm.Clear();
        }

        /// <summary>
        /// Clear the underlying asymmetric algorithm of all information.
        /// </summary>
        public void Dispose()
        {
            // Guard makes repeated Dispose calls no-ops.
            if (!_disposed)
            {
                this.Dispose(true);
                GC.SuppressFinalize(this); //don't need anymore...
            }
        }

        /// <summary>
        /// Clear all secure information and release the underlying algorithm.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //only clear secure information.
                if (ClearOnDispose)
                {
                    // Clear also disposes in the framework, so the Dispose below then runs on an
                    // already released object.
                    _asymmetricAlgorithm.Clear();
                }

                this._asymmetricAlgorithm.Dispose();
                _disposed = true;
            }
        }

        #endregion
    }
}
