/*
 * Accepts TCP connections on a configured port and hands each request's bytes to an
 * IPacketDataHandler, optionally over TLS and optionally after a key-exchange handshake.
 * OperationHandlerThread binds the listener and loops, issuing one BeginAccept at a time and
 * waiting on _asyncConnectionEstablished until HandleConnection's callback has taken the socket.
 * HandleConnection reads until the request is finished and then either dispatches it or runs
 * PerformAuthenticationAndGetObject. When encryption is set up, a background thread makes a new
 * persisted key pair at start and on each timer tick, and swaps _publicKey and _storeName under
 * _publicKeyUpdateLock so handshakes always read a matching pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Security.Principal;
using System.Timers;
using System.IO;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.GeneralUtilities;
using System.Security.Cryptography.X509Certificates;

namespace Melmedex.Rsm.Utilities.Communication
{
   public sealed class SocketPortWatcher<T1> : IDisposable
   {
      /// <summary>
      /// Its Elapsed handler only signals _updateEncryptionEvent, and it is wired and started only
      /// when OperationHandlerThread runs with setupEncryption true.
      /// </summary>
      private readonly System.Timers.Timer _publicKeyUpdateTimer = new System.Timers.Timer(600000); // 10 minutes, 600000
      /// <summary>
      /// Created signaled, so the update thread makes its first key pair at once instead of waiting
      /// for the first timer tick.
      /// </summary>
      private readonly AutoResetEvent _updateEncryptionEvent = new AutoResetEvent(true);
      /// <summary>
      /// Set by Dispose, or at start-up when encryption is not set up; both the update thread and
      /// the handshake's wait for a first key stop on it.
      /// </summary>
      private readonly ManualResetEvent _stopUpdateEncryptionEvent = new ManualResetEvent(false);
      private Thread _encryptionUpdateThread;
      /// <summary>
      /// Stays empty until the update thread's first pass, and handshakes wait while it is empty;
      /// each replaced array is cleared before it is dropped.
      /// </summary>
      private byte[] _publicKey = new byte[0];
      private readonly object _publicKeyUpdateLock = new object();
      /// <summary>
      /// Reset before each BeginAccept and set by HandleConnection on every exit from its accept
      /// step, so the accept loop has only one accept pending at a time.
      /// </summary>
      private readonly ManualResetEvent _asyncConnectionEstablished = new ManualResetEvent(false);
      /// <summary>
      /// Null unless UseSsl is on; as a static field of a generic class it is loaded once for each
      /// T1.
      /// </summary>
      private static readonly X509Certificate ServerCertificate;
      /// <summary>
      /// Name of the key container that holds the key matching _publicKey; written together with it
      /// under _publicKeyUpdateLock.
      /// </summary>
      private string _storeName;
      /// <summary>
      /// The container being replaced, kept so it can be given up after the new one is published.
      /// </summary>
      private string _lastStoreName;
      /// <summary>
      /// Static, so it is shared by every watcher with the same T1.
      /// </summary>
      private static readonly object AcceptLock = new object();

      static SocketPortWatcher()
      {
         // Loads the certificate from the configured name once, before any connection can reach
         // AuthenticateAsServer.
         if (CommunicationConfiguration.UseSsl)
            ServerCertificate = new X509Certificate2(CommunicationConfiguration.SslCertificateName, "");
      }

      /// <summary>
      /// Each pass waits for a rotation signal, makes a container named by a fresh GUID in "N" form
      /// (32 hex digits, no hyphens), publishes its key bytes and store name, then gives up the
      /// previous container; it ends when stopEvent or _stopUpdateEncryptionEvent is set.
      /// </summary>
      private void EncryptionUpdateThreadMethod(ManualResetEvent stopEvent)
      {
         var waitHandles = new WaitHandle[] { _updateEncryptionEvent, stopEvent, _stopUpdateEncryptionEvent };
         var waitHandlesWithoutEncryptionEvent = new WaitHandle[] { stopEvent, _stopUpdateEncryptionEvent };

         // A zero timeout only polls the stop handles, so the loop test never blocks.
         while (WaitHandle.WaitAny(waitHandlesWithoutEncryptionEvent, 0) == WaitHandle.WaitTimeout)
         {
            try
            {
               // Blocks until the timer signals, or until either stop handle is set; waking on the
               // auto-reset event also resets it.
               WaitHandle.WaitAny(waitHandles);

               // Rechecked so a stop signal does not produce one more key pair.
               if (WaitHandle.WaitAny(waitHandlesWithoutEncryptionEvent, 0) != WaitHandle.WaitTimeout)
                  break;

               byte[] publicKey;
               Guid storeGuid;
               string storeName;
               CspParameters cryptographicStoreParameters;

               // Saved before the new name is written so the older container can still be found
               // and removed below.
               _lastStoreName = _storeName;

               storeGuid = Guid.NewGuid();
               storeName = storeGuid.ToString("N", CultureInfo.InvariantCulture);
               cryptographicStoreParameters = EncryptionHelper.GetCryptographicStore(storeName, IdentityHelper.IsCurrentIdentitySystemAccount);
               using (var keyPair = EncryptionAlgorithmFactory.CreateAsymmetric(cryptographicStoreParameters))
               {
                  // Keeps the key in the store under storeName, the name that handshakes copy into
                  // the packet info along with the key bytes.
                  keyPair.PersistKeyInCryptographicStore = true;
                  publicKey = keyPair.ToXmlStringBytes(false);
               }

               // The key and its store name change together, so a handshake holding the same lock
               // never pairs a new key with an old name.
               lock (_publicKeyUpdateLock)
               {
                  EncryptionHelper.SecureClear(_publicKey);
                  _publicKey = publicKey;
                  _storeName = storeName;
               }

               // Skips removing the old container when a stop has arrived during the update.
               if (WaitHandle.WaitAny(waitHandlesWithoutEncryptionEvent, 0) != WaitHandle.WaitTimeout)
                  break;

               //if not empty then try to remove it.
               if (!string.IsNullOrWhiteSpace(_lastStoreName))
               {
                  // Reopens the previous container by name and clears its persist flag before
                  // disposal, so that older key is not kept.
                  var cryptographicStoreParametersLast = EncryptionHelper.GetCryptographicStore(_lastStoreName, IdentityHelper.IsCurrentIdentitySystemAccount);
                  using (var lastKeyPair = EncryptionAlgorithmFactory.CreateAsymmetric(cryptographicStoreParametersLast))
                  {
                     lastKeyPair.PersistKeyInCryptographicStore = false;
                  }
               }
            }
            catch (Exception ex)
            {
               // Any failure is logged and the loop goes on to wait for the next signal; the
               // published key stays as it was.
               LogService.Error("Error in PublicKey Update Thread." + ex.ToFullStackTrace());
            }
         }
      }

      /// <summary>
      /// Runs on a timer thread; it only wakes the update thread, which does the key work.
      /// </summary>
      private void EncryptionUpdateEvent()
      {
         _updateEncryptionEvent.Set();
      }

      /// <summary>
      /// Signals the update thread to stop, gives it up to 10 seconds before aborting it, then
      /// frees the wait handles and the timer.
      /// </summary>
      public void Dispose()
      {
         _asyncConnectionEstablished.Dispose();

         _stopUpdateEncryptionEvent.Set();
         if (_encryptionUpdateThread != null)
         {
            var joined = _encryptionUpdateThread.Join(10000);

            if (!joined)
            {
               _encryptionUpdateThread.Abort();
            }
         }

        if(_updateEncryptionEvent != null)
          _updateEncryptionEvent.Dispose();

        if (_stopUpdateEncryptionEvent != null)
          _stopUpdateEncryptionEvent.Dispose();

        if (_publicKeyUpdateTimer != null)
         _publicKeyUpdateTimer.Dispose();
      }

      /// <summary>
      /// This function exists a separate thread for the process to watch the TcpListener port. 
      /// Upon receiving a connection the operation is processed
      /// </summary>
      public void OperationHandlerThread(T1 interactionObject, IPacketDataHandler<T1> operationHandler, ManualResetEvent stopEvent, 
         ManualResetEvent threadCrashedEvent, bool setupEncryption)
      {
         IPEndPoint localEndpoint;
         Socket listener;
         WaitHandle[] waitHandles;

         try
         {
            #region Setup Encryption Threads
            // Without encryption, _stopUpdateEncryptionEvent is set here so a handshake's wait for
            // a first key ends at once instead of polling.
            if (setupEncryption)
            {
               _encryptionUpdateThread = new Thread(() => EncryptionUpdateThreadMethod(stopEvent));
               _encryptionUpdateThread.Start();

               // Each call to this method adds one more handler; a System.Timers.Timer repeats by
               // default, so rotation recurs every interval.
               _publicKeyUpdateTimer.Elapsed += (sender, e) => EncryptionUpdateEvent();
               _publicKeyUpdateTimer.Start();
            }
            else
            {
               _encryptionUpdateThread = null;
               _stopUpdateEncryptionEvent.Set();
            }

            #endregion

            #region Set up listener

            // Binds to every local address of the chosen family; the family check fails fast with
            // a configuration message.
            if (CommunicationConfiguration.UseIpV6)
            {
               if (!Socket.SupportsIPv6)
                  throw new InvalidOperationException("This system doesn't support IPv6 but IPv6 is set in the AppSettings for ARC. Please correct the appSettings or enable IPv6.");

               localEndpoint = new IPEndPoint(IPAddress.IPv6Any, operationHandler.Port);
            }
            else
            {
               if (!Socket.SupportsIPv4)
                  throw new InvalidOperationException("This system doesn't support IPv4 but IPv6 is not set in the AppSettings for ARC. Please correct the appSettings or enable IPv4.");

               localEndpoint = new IPEndPoint(IPAddress.Any, operationHandler.Port);
            }

            listener = new Socket(localEndpoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
               SendTimeout = CommunicationConfiguration.SocketTimeout,
               ReceiveTimeout = CommunicationConfiguration.SocketTimeout,
               NoDelay = true
            };

            listener.Bind(localEndpoint);
            // QueueDepth is the backlog of connections the OS may hold before they are accepted.
            listener.Listen(CommunicationConfiguration.QueueDepth);

            #endregion

            // Waiting on both lets a stop end the wait even if no client ever connects.
            waitHandles = new WaitHandle[] { _asyncConnectionEstablished, stopEvent };
            while (!stopEvent.WaitOne(0))
            {
               // Reset before each accept, so the wait below blocks until this accept's callback,
               // not an earlier one, has run.
               _asyncConnectionEstablished.Reset();
               try
               {
                  // One watcher at a time: the master's two watchers' first accepts at once, while a key pair is made,
                  // can deadlock Mono's first I/O selector set-up.
                  lock (AcceptLock)
                     listener.BeginAccept(asyncResult => HandleConnection(asyncResult, interactionObject, operationHandler), listener);
               }
               catch (SocketException ex)
               {
                  // If BeginAccept fails this way no accept is pending, so the wait below returns
                  // only when stopEvent is set.
                  LogService.Warn(ex.ToFullStackTrace());
               }
               catch (Exception ex)
               {
                  // Sets stopEvent and rethrows; the outer catch then logs and sets
                  // threadCrashedEvent.
                  stopEvent.Set();
                  LogService.Fatal(ex.ToFullStackTrace());
                  throw;
               }
               // Returns when the callback has taken the socket or when a stop is requested.
               WaitHandle.WaitAny(waitHandles);
            }

            // Closing the listener ends the pending accept; once its callback has set the event, none is left to use
            // the event after Dispose.
            listener.Close();
            // Bounded to 5 seconds so shutdown goes on even if the callback never runs.
            _asyncConnectionEstablished.WaitOne(5000);

            // The update thread watches the same stopEvent, so it is already leaving its loop.
            if (_encryptionUpdateThread != null)
               _encryptionUpdateThread.Join(5000);
         }
         catch (Exception ex)
         {
            // Any failure in set-up or in the loop, such as a bind error, is reported to the
            // caller through threadCrashedEvent.
            LogService.Fatal(ex.FullExceptionTrace());
            threadCrashedEvent.Set();
         }
      }

      /// <summary>
      /// Runs on the callback thread of BeginAccept; it finishes the accept, releases the accept
      /// loop, then reads and dispatches the request on this thread.
      /// </summary>
      private void HandleConnection(IAsyncResult ar, T1 interactionObject, IPacketDataHandler<T1> operationHandler)
      {
         // Removing before adding keeps exactly one subscription however many connections arrive.
         AppDomain.CurrentDomain.UnhandledException -= Utilities.CurrentDomain_UnhandledException;
         AppDomain.CurrentDomain.UnhandledException += Utilities.CurrentDomain_UnhandledException;

         Socket listener = null;
         Socket connection = null;
         try
         {
            try
            {
               // The listener comes back as the state object passed to BeginAccept.
               listener = (Socket)ar.AsyncState;
               connection = listener.EndAccept(ar);
               connection.NoDelay = true;
            }
            catch (SocketException ex)
            {
               LogService.Warn("There was an exception handling the connection and it was dropped: " + ex.ToFullStackTrace());
               return;
            }
            catch (IOException ex)
            {
               LogService.Warn("There was an exception handling the NetworkStream connection and it was dropped: " + ex.ToFullStackTrace());
               return;
            }
            catch (ObjectDisposedException)
            {
               // The listener was closed when the watcher stopped.
               return;
            }
            catch (NullReferenceException ex)
            {
               LogService.Error("======================== NULL REFERENCE EXCEPTION SHOULD NEVER HAPPEN IN HANDLE CONNECTION ==========================");
               LogService.Error(ex.ToFullStackTrace());
               throw;
            }
         }
         finally
         {
            // Set on every path, failures included, so the accept loop can post the next
            // BeginAccept.
            _asyncConnectionEstablished.Set();
         }

         try
         {
            var networkStream = new NetworkStream(connection)
            {
               ReadTimeout = CommunicationConfiguration.SocketTimeout,
               WriteTimeout = CommunicationConfiguration.SocketTimeout
            };

            Stream stream;
            if (CommunicationConfiguration.UseSsl)
            {
               try
               {
                  var sslStream = new SslStream(networkStream, false)
                  {
                     ReadTimeout = CommunicationConfiguration.SocketTimeout,
                     WriteTimeout = CommunicationConfiguration.SocketTimeout
                  };

                  // No client certificate is asked for; TLS 1.0 to 1.2 are allowed and certificate
                  // revocation is checked.
                  sslStream.AuthenticateAsServer(ServerCertificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, true);

                  // Check to see that the server was authenticated.
                  if (!sslStream.IsAuthenticated)
                     throw new AuthenticationException("SSL Stream is not Authenticated");

                  // Check to see that the server used encryption for the stream.
                  if (!sslStream.IsEncrypted)
                     throw new AuthenticationException("SSL Connection is not Encrypted");

                  stream = sslStream;
               }
               catch (AuthenticationException ex)
               {
                  LogService.Error("SSL Connection failed to authenticate: " + ex);
                  LogService.Error(ex.ToFullStackTrace());
                  // The request is dropped; the finally below still closes the socket.
                  return;
               }
            }
            else
            {
               stream = networkStream;
            }

            var streamDataBuilder = new StreamPacketInfo(stream, 8192);

            CommunicationType communicationType;
            Exception readingException;
            // Reads until the check reports a finished request, starting from Incomplete; the
            // result decides which path below handles it.
            var bytes = Utilities.ReadAllStreamIntoData(stream, data => CheckIfDataIsFinishedOrIsRequestingAuthentication(data, operationHandler), "Receive Generic Object", CommunicationType.Incomplete, out communicationType, out readingException);
            streamDataBuilder.Bytes.AddRange(bytes);

            if (communicationType == CommunicationType.Normal)
            {
               operationHandler.PerformOperationBasedOnStreamData(streamDataBuilder, interactionObject);
            }
            else if (communicationType == CommunicationType.Secure)
            {
               PerformAuthenticationAndGetObject(interactionObject, operationHandler, streamDataBuilder);
            }
            else if (communicationType == CommunicationType.Incomplete)
            {
               // Bytes are logged as decimal values, each after a bar: bytes 7 and 200 give
               // "|7|200".
               var stringBytes = string.Empty;
               foreach (var incompleteByte in bytes)
               {
                  stringBytes += "|" + incompleteByte;
               }
               LogService.Error("An Incomplete message was passed: {0}", stringBytes);
            }
         }
         catch (SocketException ex)
         {
            LogService.Warn("There was an exception handling the connection and it was dropped: " + ex.ToFullStackTrace());
         }
         catch (IOException ex)
         {
            LogService.Warn("There was an exception handling the NetworkStream connection and it was dropped: " + ex.ToFullStackTrace());
         }
         catch (NullReferenceException ex)
         {
            LogService.Error("======================== NULL REFERENCE EXCEPTION SHOULD NEVER HAPPEN IN HANDLE CONNECTION ==========================");
            LogService.Error(ex.ToFullStackTrace());
            throw;
         }
         finally
         {
            // Runs on every exit from this block, so each accepted connection is closed here.
            connection.Close();
         }
      }

      /// <summary>
      /// The authentication marker is tested first, so a request ending with it is never passed to
      /// the handler's validation.
      /// </summary>
      private static CommunicationType CheckIfDataIsFinishedOrIsRequestingAuthentication(IList<byte> data, IPacketDataHandler<T1> operationHandler)
      {
         if (Utilities.VerifyEndingBytesMatch(data, CredentialEntityUtilities.RequestForAuthentication))
            return CommunicationType.Secure;

         if (operationHandler.CheckIfDataIsFinishedAndValidated(data))
            return CommunicationType.Normal;

         return CommunicationType.Incomplete;
      }

      /// <summary>
      /// Handshake order: send the public key followed by RequestForSymmetricKey, read the client's
      /// reply up to SymmetricKeyReturn, keep it without the marker as EncryptedAesKeyBytes, send
      /// SymmetricKeyAccepted, then read the final request and hand it to the handler.
      /// </summary>
      private void PerformAuthenticationAndGetObject(T1 interactionObject, IPacketDataHandler<T1> operationHandler, StreamPacketInfo streamDataBuilder)
      {
         #region Send the Public Key

         // Drops the authentication request bytes so the buffer holds only the next reply.
         streamDataBuilder.Bytes.Clear();

         // A request that comes before the first key pair is made (seconds under Mono) waits for it: the sender can't
         // use an empty key, and its failed encryption clears the credentials it was sending.
         while (_publicKey.Length == 0 && !_stopUpdateEncryptionEvent.WaitOne(100))
         {
         }

         byte[] publicKeyRequest;
         lock (_publicKeyUpdateLock)
         {
            // Read inside the lock so the store name matches the key sent below.
            streamDataBuilder.CryptographicStoreName = _storeName;

            // A 200-byte key followed by a 3-byte marker gives a 203-byte message, with the marker
            // starting at offset 200.
            publicKeyRequest = new byte[_publicKey.Length + CredentialEntityUtilities.RequestForSymmetricKey.Count];
            Buffer.BlockCopy(_publicKey, 0, publicKeyRequest, 0, _publicKey.Length);
            Buffer.BlockCopy(CredentialEntityUtilities.RequestForSymmetricKey.ToArray(), 0, publicKeyRequest, _publicKey.Length, CredentialEntityUtilities.RequestForSymmetricKey.Count);
         }

         streamDataBuilder.CurrentStream.Write(publicKeyRequest, 0, publicKeyRequest.Length);

         #endregion

         #region Read Encrypted Aes Key

         ReadAllDataIntoStreamDataBuilder(streamDataBuilder, bytes => Utilities.VerifyEndingBytesMatch(bytes, CredentialEntityUtilities.SymmetricKeyReturn), "Key Return");
         // The marker is stripped so only the client's encrypted key bytes are kept.
         streamDataBuilder.EncryptedAesKeyBytes = Utilities.GetBytesWithoutEndingBytes(streamDataBuilder.Bytes, CredentialEntityUtilities.SymmetricKeyReturn);

         #endregion

         #region Send Accepted Aes Key

         streamDataBuilder.Bytes.Clear();
         streamDataBuilder.CurrentStream.Write(CredentialEntityUtilities.SymmetricKeyAccepted.ToArray(), 0, CredentialEntityUtilities.SymmetricKeyAccepted.Count);

         #endregion

         #region Get the Final Object

         ReadAllDataIntoStreamDataBuilder(streamDataBuilder, operationHandler, "Get authenticated object");
         operationHandler.PerformOperationBasedOnStreamData(streamDataBuilder, interactionObject);

         #endregion
      }

      /// <summary>
      /// Uses the handler's own finished-and-valid check as the end-of-message test.
      /// </summary>
      private static bool ReadAllDataIntoStreamDataBuilder(
         StreamPacketInfo streamDataBuilder,
         IPacketDataHandler<T1> operationHandler,
         string friendlyName)
      {
         return ReadAllDataIntoStreamDataBuilder(streamDataBuilder, operationHandler.CheckIfDataIsFinishedAndValidated, friendlyName);
      }

      /// <summary>
      /// Replaces the builder's bytes with everything read until the check passes and returns the
      /// last state the check gave; the read starts from false.
      /// </summary>
      private static bool ReadAllDataIntoStreamDataBuilder(
         StreamPacketInfo streamDataBuilder,
         Utilities.IsMessageFinished<bool> finalizationCheck,
         string friendlyName)
      {
         bool currentState;
         Exception exceptionOccurred;
         var result = Utilities.ReadAllStreamIntoData(streamDataBuilder.CurrentStream, finalizationCheck, friendlyName, false, out currentState, out exceptionOccurred);

         streamDataBuilder.Bytes.Clear();
         streamDataBuilder.Bytes.AddRange(result);

         return currentState;
      }

      /// <summary>
      /// Writes the negotiated cipher, hash, key exchange and protocol of a TLS stream to the
      /// console.
      /// </summary>
      private static void DisplaySecurityLevel(SslStream stream)
      {
         Console.WriteLine("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
         Console.WriteLine("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength);
         Console.WriteLine("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
         Console.WriteLine("Protocol: {0}", stream.SslProtocol);
      }

      /// <summary>
      /// Writes whether the TLS stream is authenticated, signed and encrypted, and whether it is
      /// the server side.
      /// </summary>
      private static void DisplaySecurityServices(SslStream stream)
      {
         Console.WriteLine("IsAuthenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer);
         Console.WriteLine("IsSigned: {0}", stream.IsSigned);
         Console.WriteLine("IsEncrypted: {0}", stream.IsEncrypted);
      }

      /// <summary>
      /// Writes whether the stream can read, write and time out.
      /// </summary>
      private static void DisplayStreamProperties(SslStream stream)
      {
         Console.WriteLine("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite);
         Console.WriteLine("Can timeout: {0}", stream.CanTimeout);
      }

      /// <summary>
      /// Writes the revocation-check setting and the subject and validity dates of the local and
      /// remote certificates, or notes when either is null.
      /// </summary>
      private static void DisplayCertificateInformation(SslStream stream)
      {
         Console.WriteLine("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus);

         X509Certificate localCertificate = stream.LocalCertificate;
         if (stream.LocalCertificate != null)
         {
            Console.WriteLine("Local certificate was issued to {0} and is valid from {1} until {2}.", localCertificate.Subject, localCertificate.GetEffectiveDateString(), localCertificate.GetExpirationDateString());
         }
         else
         {
            Console.WriteLine("Local certificate is null.");
         }

         X509Certificate remoteCertificate = stream.RemoteCertificate;
         if (remoteCertificate != null)
         {
            Console.WriteLine("Remote cert was issued to {0} and is valid from {1} until {2}.", remoteCertificate.Subject, remoteCertificate.GetEffectiveDateString(), remoteCertificate.GetExpirationDateString());
         }
         else
         {
            Console.WriteLine("Remote certificate is null.");
         }
      }
   }
}
