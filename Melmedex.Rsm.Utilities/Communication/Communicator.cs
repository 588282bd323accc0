/*
 * Sends one serialized object over TCP to a listening process and turns the reply into a TReturn
 * that a caller-supplied delegate judges. SendObjectToRemoteMachine resolves the host, connects a
 * socket and can wrap it in client-side TLS, then passes the stream to
 * SendObjectAndValidateReturn. That method first runs the key exchange in
 * EncryptCredentialsForSecureTransmission when the object carries credentials. It then writes the
 * packet and its intent byte, reads until the reply ends with the expected intent, and splits off
 * an error string before building the reply object. Exceptions escaping any of these steps end in
 * the failure delegate and a false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Communication
{
    /// <summary>
    /// Handles communication between local and remote processes.
    /// </summary>
    /// <typeparam name="T">Data type to pass <see cref="ITransferrableData{T}"/>.</typeparam>
    /// <typeparam name="TReturn">Data type to return <see cref="ITransferrableData{T}"/>.</typeparam>
    public class Communicator<T, TReturn>
        where T : ITransferrableData<T>, new()
        where TReturn : ITransferrableData<TReturn>, new()
    {
        /// <summary>
        /// Called from every catch block of SendObjectToRemoteMachine with the object, the
        /// exception, both names and a "host:port" string.
        /// </summary>
        private readonly OnCommunicationFailure<T> _communicationFailure;
        /// <summary>
        /// Gets the last word on success: SendObjectAndValidateReturn returns whatever this
        /// delegate returns for a reply that parsed.
        /// </summary>
        private readonly ValidateMessage<T, TReturn> _validator;
        /// <summary>
        /// Read once at construction, so a change to Utilities.CanUseUserLevelEncryption later does
        /// not affect an existing instance.
        /// </summary>
        private readonly bool _useUserLevelEncryption;
        /// <summary>
        /// Gates all Stopwatch logging; the Stopwatch in SendObjectToRemoteMachine is only created
        /// when this is true.
        /// </summary>
        private static readonly bool DebugTiming = false;
        /// <summary>
        /// Static fields are per closed generic type, so each Communicator&lt;T, TReturn&gt;
        /// combination looks up the host name once; ConnectToRemoteMachine compares the target name
        /// to it to pick loopback.
        /// </summary>
        private static readonly string CurrentMachine = Dns.GetHostName();

        /// <summary>
        /// Constructor for a Communication Provider.
        /// </summary>
        /// <param name="messageValidator">Delegate on how to Validate Messages inbound.</param>
        /// <param name="communicationFailure">Delegate to call should your message fail to communication.</param>
        public Communicator(ValidateMessage<T, TReturn> messageValidator,
            OnCommunicationFailure<T> communicationFailure)
        {
            _validator = messageValidator;
            _communicationFailure = communicationFailure;
            _useUserLevelEncryption = Utilities.CanUseUserLevelEncryption;
            // A throwaway TReturn instance is created only to test the interface, so any reply
            // type that carries credentials fails at construction rather than mid-transfer.
            if (new TReturn() is IContainCredentials) throw new NotSupportedException("Communication return objects are not allowed to include credentials.");
        }
        
        /// <summary>
        /// Sends a Transferrable object to a remote location listening on a specified port.
        /// </summary>
        /// <param name="machineNameToSendObjectTo">What is the DNS name of the machine to send data to.</param>
        /// <param name="portToContactMachineOn">What port is the sender listening on.</param>
        /// <param name="objectToPass">The transferrable object to send.</param>
        /// <param name="messageIntent">What is the intent of this message.</param>
        /// <param name="expectedReturnMessageIntent">Expected message as a reply.</param>
        /// <param name="commandName">Command name (human readable name how to identify method used).</param>
        /// <param name="operationName">Operation name (information about data being transferred).</param>
        /// <returns></returns>
        public bool SendObjectToRemoteMachine(string machineNameToSendObjectTo, int portToContactMachineOn,
            T objectToPass, byte messageIntent, byte expectedReturnMessageIntent, string commandName, string operationName)
        {
            // Uses the configured default socket timeout, which the overload below applies to the
            // socket and to the TLS stream.
            return SendObjectToRemoteMachine(machineNameToSendObjectTo, portToContactMachineOn,
                objectToPass, messageIntent, expectedReturnMessageIntent, commandName, operationName, CommunicationConfiguration.SocketTimeout);
        }

        /// <summary>
        /// Sends a Transferrable object to a remote location listening on a specified port.
        /// </summary>
        /// <param name="machineNameToSendObjectTo">What is the DNS name of the machine to send data to.</param>
        /// <param name="portToContactMachineOn">What port is the sender listening on.</param>
        /// <param name="objectToPass">The transferrable object to send.</param>
        /// <param name="messageIntent">What is the intent of this message.</param>
        /// <param name="expectedReturnMessageIntent">Expected message as a reply.</param>
        /// <param name="commandName">Command name (human readable name how to identify method used).</param>
        /// <param name="operationName">Operation name (information about data being transferred).</param>
        /// <param name="socketTimeout">Socket timeout period.</param>
        /// <returns></returns>
        public bool SendObjectToRemoteMachine(string machineNameToSendObjectTo, int portToContactMachineOn,
            T objectToPass, byte messageIntent, byte expectedReturnMessageIntent, string commandName, string operationName, int socketTimeout)
        {
            Stopwatch watch = null;
            if (DebugTiming)
            {
                watch = new Stopwatch();
                watch.Start();
            }
            try
            {
                bool canReadLocalEncryption = false;
                // Inside the try, so resolution and connect errors reach the catch blocks below
                // and are reported through the failure delegate.
                Socket client = ConnectToRemoteMachine(machineNameToSendObjectTo, portToContactMachineOn, CommunicationConfiguration.UseIpV6, socketTimeout);
                if (DebugTiming)
                {
                    watch.Stop();
                    LogService.Info("Getting Connection for " + commandName + " command performing " + operationName + " to " + machineNameToSendObjectTo + " took: " + watch.ElapsedMilliseconds);
                    watch.Start();
                }

                // ownsSocket is true, so disposing this stream also closes the socket.
                using (NetworkStream netStream = new NetworkStream(client, true))
                {
                    if (CommunicationConfiguration.UseSsl)
                    {
                        try
                        {
                            // leaveInnerStreamOpen is false, so disposing the SslStream also
                            // disposes netStream and thus the socket; ValidateServerCertificate
                            // decides whether the server certificate is accepted.
                            using (SslStream ssl = new SslStream(netStream, false, ValidateServerCertificate, null)
                            {
                                ReadTimeout = socketTimeout,
                                WriteTimeout = socketTimeout
                            })
                            {
                                // The host name given here must match the server certificate,
                                // otherwise a name-mismatch policy error makes
                                // ValidateServerCertificate reject it and authentication throws.
                                ssl.AuthenticateAsClient(machineNameToSendObjectTo);
                                // Check to see that the server is authenticated and the connection is using encryption
                                if (!ssl.IsAuthenticated) throw new AuthenticationException("SSL Stream is not Authenticated");
                                if (!ssl.IsEncrypted) throw new AuthenticationException("SSL Connection is not Encrypted");
                                // The socket is still passed alongside the TLS stream because the
                                // send path calls Shutdown on it directly.
                                return SendObjectAndValidateReturn(client, ssl, objectToPass, messageIntent, expectedReturnMessageIntent, _useUserLevelEncryption, canReadLocalEncryption);
                            }
                        }
                        catch (AuthenticationException e)
                        {
                            LogService.Error("SSL Connection failed to authenticate: " + e);
                            if (e.InnerException != null) Console.WriteLine(e.InnerException);
                            // Rethrown after logging; AuthenticationException is not an
                            // IOException, so it ends in the general catch below.
                            throw;
                        }
                    }
                    // Reached only when TLS is off, because the TLS branch either returns or
                    // throws.
                    if (DebugTiming)
                    {
                        watch.Stop();
                        LogService.Info("Getting to send method for " + commandName + " command performing " + operationName + " to " + machineNameToSendObjectTo + " took: " + watch.ElapsedMilliseconds);
                        watch.Start();
                    }
                    return SendObjectAndValidateReturn(client, netStream, objectToPass, messageIntent, expectedReturnMessageIntent,
                                                       _useUserLevelEncryption, canReadLocalEncryption);
                }
            }
            catch (SocketException e)
            {
                LogService.Error(SystemMessage.Format(
                    "A Socket Exception occurred for {0} command performing {1} to {2}.",
                    commandName, operationName, machineNameToSendObjectTo));
                // The endpoint is reported as, for example, "srv01:9000" for host srv01 and port
                // 9000.
                _communicationFailure(objectToPass, e, commandName, operationName, machineNameToSendObjectTo + ":" + portToContactMachineOn);
                return false;
            }
            catch (IOException e)
            {
                LogService.Error(SystemMessage.Format(
                    "An IO Exception occurred for {0} command performing {1} to {2}.",
                    commandName, operationName, machineNameToSendObjectTo));
                _communicationFailure(objectToPass, e, commandName, operationName, machineNameToSendObjectTo + ":" + portToContactMachineOn);
                return false;
            }
            catch (InvalidDataException e)
            {
                LogService.Error(SystemMessage.Format(
                    "An Encryption Exception occurred for {0} command performing {1} to {2}.",
                    commandName, operationName, machineNameToSendObjectTo));
                _communicationFailure(objectToPass, e, commandName, operationName, machineNameToSendObjectTo + ":" + portToContactMachineOn);
                return false;
            }
            catch (Exception e)
            {
                LogService.Error(SystemMessage.Format(
                    "An unexpected Exception occurred for {0} command performing {1} to {2}. Error: {3}",
                    commandName, operationName, machineNameToSendObjectTo, e.ToFullStackTrace()));
                _communicationFailure(objectToPass, e, commandName, operationName, machineNameToSendObjectTo + ":" + portToContactMachineOn);
                return false;
            }
            finally
            {
                if (DebugTiming)
                {
                    watch.Stop();
                    LogService.Info("Communication for " + commandName + " command performing " + operationName + " to " + machineNameToSendObjectTo + " took: " + watch.ElapsedMilliseconds);
                }
            }
        }

        private static Socket ConnectToRemoteMachine(string machineNameToSendObjectTo, int portToContactMachineOn,
                                                     bool useIpV6, int socketTimeout)
        {
            IPAddress targetSocketIpAddress;
            if (useIpV6)
            {
                if (!Socket.SupportsIPv6)
                {
                    throw new InvalidOperationException("This system doesn't support IPv6 but IPv6 is set in the AppSettings for ARC. Please correct the appSettings or enable IPv6.");
                }
                // A target named exactly like this host goes to ::1; otherwise the first resolved
                // IPv6 address is used, and First throws InvalidOperationException when the name
                // has none.
                targetSocketIpAddress = machineNameToSendObjectTo == CurrentMachine
                                            ? IPAddress.IPv6Loopback
                                            : Dns.GetHostAddresses(machineNameToSendObjectTo).Where(x => x.AddressFamily == AddressFamily.InterNetworkV6).First();
            }

            else
            {
                if (!Socket.SupportsIPv4)
                {
                    throw new InvalidOperationException("This system doesn't support IPv4 but IPv6 is not set in the AppSettings for ARC. Please correct the appSettings or enable IPv4.");
                }
                targetSocketIpAddress = machineNameToSendObjectTo == CurrentMachine
                                          ? IPAddress.Loopback
                                          : Dns.GetHostAddresses(machineNameToSendObjectTo).Where(x => x.AddressFamily == AddressFamily.InterNetwork).First();
            }

            var remoteEndPoint = new IPEndPoint(targetSocketIpAddress, portToContactMachineOn);
            // NoDelay turns off Nagle batching so the short handshake markers are sent at once
            // instead of waiting to be combined.
            var client = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = socketTimeout,
                ReceiveTimeout = socketTimeout,
                NoDelay = true,
            };
            client.Connect(remoteEndPoint);
            return client;
        }

        private bool SendObjectAndValidateReturn(Socket client, Stream netStream, T objectToPass, 
                       byte messageIntent, byte expectedReturnMessageIntent, bool useUserLevelEncryption, bool canReadLocalEncryption)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The credential key exchange must finish on the same stream before the object bytes
            // are written, since the server sees the handshake markers first.
            if (objectToPass is IContainCredentials)
            {
                if (!EncryptCredentialsForSecureTransmission(client, netStream, objectToPass, useUserLevelEncryption, canReadLocalEncryption))
                    return false;
            }
            if (DebugTiming)
            {
                watch.Stop();
                LogService.Info("Authentication Routine took: " + watch.ElapsedMilliseconds);
                watch.Restart();
            }
            // The serialized packet gets the message intent appended as its final byte, which the
            // receiver uses to know what was sent.
            var data = objectToPass.ToPacketData(true);
            data.Add(messageIntent);
            netStream.Write(data.ToArray(), 0, data.Count);

            var isMessageValidated = false;
            Exception validationError;
            // Reading stops once ValidateReturnMessage accepts the accumulated bytes, that is when
            // they end in the expected intent byte and pass the finisher check for TReturn.
            var receivedInformation = Utilities.ReadAllStreamIntoData<bool>(netStream, 
                                                                            (b) => ValidateReturnMessage(b, expectedReturnMessageIntent),
                                                                            "Get Return message",
                                                                            false, 
                                                                            out isMessageValidated,
                                                                            out validationError);

            if (!isMessageValidated)
            {
                LogService.Error("Message was not validated!  Message passing failed");
                // The socket is shut down in both directions before reporting; a captured read
                // error is rethrown so the caller's catch blocks log it and call the failure
                // delegate.
                client.Shutdown(SocketShutdown.Both);
                if (validationError != null) throw validationError;
                return false;
            }
            if (DebugTiming)
            {
                watch.Stop();
                LogService.Info("Sending Data after Authentication Routine took: " + watch.ElapsedMilliseconds);
            }
            
            // The full reply is already buffered, so the connection can be shut down before
            // parsing.
            client.Shutdown(SocketShutdown.Both);

            string errorString;
            int messageIndex;
            try
            {
                // The last byte is the intent byte and is excluded; the rest is decoded as UTF-8
                // and split on the delimiter with empty parts removed.
                var split = System.Text.Encoding.UTF8.GetString(receivedInformation.ToArray(), 0, receivedInformation.Count - 1).Split(new[] { "/\\?/?\\/" }, StringSplitOptions.RemoveEmptyEntries);
                // Fewer than two parts means the error string was not followed by any delimited
                // payload.
                if (split.Length < 2) throw new InvalidDataException("Communication data was malformed without proper return delimiter");
                errorString = split[0];
                // The payload offset is the UTF-8 byte length of the error string plus the 7-byte
                // delimiter; for an error string of "OK" that is 2 + 7 = 9, so the reply object
                // starts at byte 9.
                messageIndex = System.Text.Encoding.UTF8.GetBytes(errorString + "/\\?/?\\/").Length;
            }
            catch (Exception e)
            {
                // Parse failures are logged with the raw text and return false without calling the
                // failure delegate.
                LogService.Error("Error parsing the return message.  {0} \n Unexpected data found {1}", Diagnostics.FullExceptionTrace(e), System.Text.Encoding.UTF8.GetString(receivedInformation.ToArray(), 0, receivedInformation.Count - 1));
                return false;
            }

            // Byte offsets are used rather than character counts because multi-byte UTF-8
            // characters in the error string would shift a character-based index.
            var returnObject = Utilities.ConstructObjectFromRawData<TReturn>(receivedInformation.Skip(messageIndex).ToList());
            return _validator(objectToPass, returnObject, errorString);
        }

        private static bool ValidateReturnMessage(IList<byte> data, byte expectedIntent)
        {
            // Guards the empty buffer, since Last throws on an empty list.
            if(data.Count <= 0) return false;
            return data.Last().Equals(expectedIntent) && Utilities.VerifyPacketDataFinisher<TReturn>(data);
        }

        private static bool EncryptCredentialsForSecureTransmission(Socket client, Stream netStream, T objectToPass, bool useUserLevelEncryption, bool canReadLocalEncryption)
        {
            // Repeats the caller's type check because the method casts to IContainCredentials
            // below.
            if (!(objectToPass is IContainCredentials)) throw new InvalidOperationException("Can not encrypt credentials for an object that doesn't implement IContainCredentials");

            // In this branch the credentials are converted with no remote key and the network
            // exchange is skipped entirely.
            if (canReadLocalEncryption)
            {
                (objectToPass as IContainCredentials).Credentials.ChangeEncryptionFromLocalToTransport(null, useUserLevelEncryption, true);
                return true;
            }

            // Each property read builds a new list, so ToArray and Count here come from two
            // separate lists with the same contents.
            netStream.Write(CredentialEntityUtilities.RequestForAuthentication.ToArray(), 0, CredentialEntityUtilities.RequestForAuthentication.Count);

            var isMessageValidated = false;
            Exception validationError;
            var fullRead = Utilities.ReadAllStreamIntoData<bool>(netStream,
                                                                 (b) => Utilities.VerifyEndingBytesMatch(b,
                                                                                                CredentialEntityUtilities.
                                                                                                    RequestForSymmetricKey),
                                                                 "Auth Request",
                                                                 false,
                                                                 out isMessageValidated,
                                                                 out validationError);

            if (!isMessageValidated)
            {
                LogService.Error(SystemMessage.Format("Authentication Request for Symmetric Key could not be validated for Secure Object Transfer"));
                client.Shutdown(SocketShutdown.Both);
                if (validationError != null) throw validationError;
                return false;
            }

            // Everything before the trailing marker is the server's public key; the marker is 20
            // UTF-8 bytes plus one intent byte, so a 277-byte read yields a 256-byte key.
            byte[] clientPublicKey = fullRead.Take(fullRead.Count - CredentialEntityUtilities.RequestForSymmetricKey.Count).ToArray();
            
            List<byte> keyToSend;
            try
            {
                // The credentials are re-encrypted for transport using the server's key, and the
                // returned bytes are what the server needs to read them.
                keyToSend = (objectToPass as IContainCredentials).Credentials.ChangeEncryptionFromLocalToTransport(clientPublicKey, useUserLevelEncryption, false);
                keyToSend.AddRange(CredentialEntityUtilities.SymmetricKeyReturn);
                netStream.Write(keyToSend.ToArray(), 0, keyToSend.Count);
                netStream.Flush();
            }
            catch (Exception e)
            {
                // All exceptions shut down the socket, are logged and return false; crypto and
                // data errors only add an extra log line and are not rethrown.
                if (e is InvalidDataException || e is CryptographicException)
                {
                    LogService.Error(SystemMessage.Format("Encryption Routine Failure.  Object not passed."));
                }
                client.Shutdown(SocketShutdown.Both);
                LogService.Error(Diagnostics.FullExceptionTrace(e));
                return false;
            }
            
            // Only the validation result matters here; the bytes read are discarded once they end
            // with the acceptance marker.
            Utilities.ReadAllStreamIntoData<bool>(netStream,
                                                 (b) => Utilities.VerifyEndingBytesMatch(b,
                                                                                CredentialEntityUtilities.
                                                                                    SymmetricKeyAccepted),
                                                 "Symm Key Accept",
                                                 false,
                                                 out isMessageValidated,
                                                 out validationError);

            if (!isMessageValidated)
            {
                LogService.Error(SystemMessage.Format("Authentication finalization could not be validated for Secure Object Transfer"));
                client.Shutdown(SocketShutdown.Both);
                if (validationError != null) throw validationError;
                return false;
            }
            // True means the server acknowledged the key, so the caller may now write the object
            // itself.
            return true;
        }

        /// <summary>
        /// Validates the ssl server certificate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns>True if valid</returns>
        public static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error, whether name mismatch, missing certificate or chain problem,
            // rejects the server.
            if(sslPolicyErrors == SslPolicyErrors.None) return true;
            LogService.Error(SystemMessage.Format("Certificate error: {0}", sslPolicyErrors));

            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }
    }
}
