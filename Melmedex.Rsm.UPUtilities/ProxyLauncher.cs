/*
 * Remotable object that checks, launches and stops a user proxy process for an account pair on a
 * caller's behalf. SecurityHandshake must run before encrypted credentials are accepted. It makes
 * an asymmetric key in a key store named by this instance's GUID and hands back the public key.
 * SetPassword(byte[], byte[]) then uses that same store to move the transported password into
 * local-machine form and keeps it as a read-only secure string. ValidateCredentials,
 * LaunchProxyProcess and ShutdownProxy each fetch the shared launcher for the primary/account pair
 * from UserProxyHelper, passing the current account name and password. Dispose releases the held
 * password.
 */
using System;
using System.Security;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.Utilities.Remoting;

namespace Melmedex.Rsm.UPUtilities
{
    public class ProxyLauncher : AbstractOptimizedRemotingObject, IProxyLauncher, IDisposable
    {
        readonly string _primaryAccount;
        /// <summary>
        /// A fresh GUID per instance names the key store, so this launcher's handshake key is kept
        /// apart from other instances' keys.
        /// </summary>
        readonly string _cryptographicStoreName = Guid.NewGuid().ToString();

        /// <summary>
        /// Starts as the given account name, or the primary account when none is given, and is
        /// replaced by the user name unpacked in SetPassword.
        /// </summary>
        string _accountName;

        /// <summary>
        /// Set only by SecurityHandshake; the encrypted SetPassword overload refuses to run until
        /// it is true.
        /// </summary>
        bool _handshakeCompleted;
        SecureStringWrapper _password;
        bool _disposed;


        public ProxyLauncher(string primaryAccount, string accountName)
        {
            try
            {
                if (String.IsNullOrEmpty(primaryAccount))
                {
                    throw new ArgumentNullException("primaryAccount");
                }

                _primaryAccount = primaryAccount;
                // Example: ("svc", null) or ("svc", "") makes both the primary and the logon
                // account "svc".
                _accountName = String.IsNullOrEmpty(accountName) ? _primaryAccount : accountName;
            }
            catch (Exception ex)
            {
                // Constructor failures, including the empty primary account check, are logged with
                // type, message and full trace, then rethrown unchanged.
                LogService.Log(LogLevel.Error,
                    SystemMessage.Format("{0} constructing ProxyLauncher: {1}",
                        ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }


        #region IProxyLauncher Members

        public Version LauncherVersion
        {
            get
            {
                return new VersionInfo().Version;
            }
        }

        public void SecurityHandshake(out byte[] serverKey)
        {
            try
            {
                // Get a new crypto parameter object
                System.Security.Cryptography.CspParameters cspParams = EncryptionHelper.GetCryptographicStore(_cryptographicStoreName, IdentityHelper.IsCurrentIdentitySystemAccount);

                // Save the new RSA key in the crypto parameter object using the public key parameter..
                // persist our key in a crypto parameter object
                using (AsymmetricEncryptor publicKey =
                        EncryptionAlgorithmFactory.CreateAsymmetric(cspParams))
                {
                    // The key stays persisted in the named store after this using block disposes
                    // the encryptor, so SetPassword can later reach it through
                    // _cryptographicStoreName.
                    publicKey.PersistKeyInCryptographicStore = true;

                    // Persist our public key to a binary object
                    serverKey = publicKey.ToXmlStringBytes(false);
                }

                // Reached only when the key was stored and the public key produced; if anything
                // above throws, the flag stays false.
                _handshakeCompleted = true;
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error,
                    SystemMessage.Format("{0} in SecurityHandshake: {1}",
                        ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }


        public void SetPassword(byte[] keyData, byte[] encryptedData)
        {
            try
            {
                if (keyData == null)
                {
                    throw new ArgumentNullException("keyData");
                }

                if (encryptedData == null)
                {
                    throw new ArgumentNullException("encryptedData");
                }

                if (!_handshakeCompleted)
                {
                    throw new InvalidOperationException(Message.Format("Security handshake was not completed."));
                }

                // Unpack the user name and password
                var passwordEntry = new PasswordEntry();
                // The packet is unpacked first. It is then converted from transport encryption to
                // local-machine encryption with the handshake store and keyData, before the
                // password is read out.
                passwordEntry.FromPacketData(encryptedData, true);

                // Decrypt the password
                passwordEntry.TryChangeEncryptionFromTransportToLocalMachine(_cryptographicStoreName, keyData, true);

                // Get the unencrypted password into a secure string object..
                _accountName = passwordEntry.GetUserNameForThisPlatform();
                // The account name is overwritten with the user name from the packet, so later
                // launcher lookups use the sender's account rather than the one given to the
                // constructor.
                SecureStringWrapper pw = EncryptionUtilities.GetPassword(_accountName, passwordEntry.GetEncryptedPasswordForThisPlatform(), true);
                SetPassword(pw);
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error,
                    SystemMessage.Format("{0} transporting password: {1}",
                        ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }

        public void SetPassword(SecureStringWrapper password)
        {
            // A null password is ignored, leaving any earlier password in place.
            if(password == null)
            {
                return;
            }

            // Only read-only wrappers are accepted; a writable one raises ArgumentException.
            if(password.IsReadOnly == false)
            {
                throw new ArgumentException(Message.Format("password not set to ReadOnly"));
            }

            // The wrapper is kept and later disposed by Dispose(true).
            _password = password;
        }

        public bool ValidateCredentials()
        {
            try
            {
                // The launcher is shared per primary/account pair, and this call refreshes its
                // password. Success returns true; a failed check surfaces as a logged and rethrown
                // exception, never as false.
                UserProxyLauncher upl = UserProxyHelper.GetUserProxyLauncher(_primaryAccount, _accountName, _password);
                upl.VerifyCredentials();
                upl.ClearMessages();
                return true;
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error,
                    SystemMessage.Format("{0} checking credentials: {1}",
                        ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }

        public DataSet<string, int, int, bool> LaunchProxyProcess(int xmlRpcPort)
        {
            try
            {
                UserProxyLauncher upl = UserProxyHelper.GetUserProxyLauncher(_primaryAccount, _accountName, _password);
                // The requested XML-RPC port is passed through; the launcher is shared, so
                // repeated calls for the same pair reuse one instance.
                upl.Launch(false, xmlRpcPort);
                upl.ClearMessages();

                // Return the port on which the proxy host is listening
                return new DataSet<string, int, int, bool>(upl.Identifier, upl.Port, upl.XmlRpcPort, upl.FoundAlreadyRunning);
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error,
                    SystemMessage.Format("{0} launching Proxy: {1}",
                        ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }

        public bool ShutdownProxy()
        {
            UserProxyLauncher upl = UserProxyHelper.GetUserProxyLauncher(_primaryAccount, _accountName, _password);
            // A proxy that is not running counts as already shut down.
            if (! upl.IsRunning)
            {
                return true;
            }

            // The pid is captured before Shutdown so the process can be checked afterwards; the
            // result is true only if that process is gone.
            int pid = upl.Pid;
            upl.Shutdown();
            return ! ProcessHelper.IsProcessRunning(pid);
        }

        #endregion IProxyLauncher Members

        #region dtor IDisposable Members

        /// <summary>
        /// The password is disposed only on an explicit Dispose. The finalizer path just sets the
        /// flag, and _disposed makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Free any other managed objects here. 
                if (_password != null)
                {
                    _password.Dispose();
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ProxyLauncher()
        {
            Dispose(false);
        }

        #endregion dtor IDisposable Members


    }
}
