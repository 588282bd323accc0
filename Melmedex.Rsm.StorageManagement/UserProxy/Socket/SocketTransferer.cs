using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Unix;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    /// <summary>
    /// Class for reading or writing files over a socket
    /// </summary>
    internal sealed class SocketTransferer : IDisposable
    {
        #region Public members

        /// <summary>
        /// Gets or sets the ISocketSettings instance, which is used to obtain
        /// various configurable socket architecture settings.
        /// Currently, UseIPv6, IPv4MappedToIPv6, and PortRange are being obtained
        /// from this object.
        /// </summary>
        public ISocketSettings SocketSettings { get; set; }

        /// <summary>
        /// Gets or sets the socket factory.
        /// </summary>
        /// <value>The socket factory.</value>
        /// <remarks>>
        /// Initially set to DefaultSocketFactory. To set a custom implemention,
        /// you must set this BEFORE calling Connect or Listen.
        /// </remarks>
        public ISocketFactory SocketFactory { get; set; }


        #endregion

        private static readonly int AbandonedSocketMilliseconds = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("SocketTransfererAbandonedSocketMilliseconds", 10000);

        #region Private members

        private readonly string _remoteMachine;
        private readonly int _readSize;
        private readonly byte[] _readBuffer;
        private readonly byte[] _buffer;

        private readonly ManualResetEvent _startEvent;   // receiver is waiting to receive a start message from the sender
        private readonly ManualResetEvent _cancelEvent;  // a cancel message has been received
        private readonly ManualResetEvent _doneEvent;    // sending or receiving the file is done and socket is closed

        private DateTime _doneTime;

        private int _port;

        /// <summary>
        /// Stream for either reading or writing
        /// </summary>
        private FileStream _fileStream;

        /// <summary>
        /// Client socket
        /// </summary>
        private ISocket _socket;

        /// <summary>
        /// Thread on which file is sent
        /// </summary>
        private Thread _sendFileThread;

        /// <summary>
        /// Listener for file receipt
        /// </summary>
        private IListener _listener;

        /// <summary>
        /// Timeout waiting for client to connect to listener
        /// </summary>
        private Timer _listenerTimeout;

        /// <summary>
        /// Timeout after no data is received from client
        /// </summary>
        private Timer _connectionTimeout;

        /// <summary>
        /// Time of last data sent or received
        /// </summary>
        private DateTime _lastReceive;

        /// <summary>
        /// True if transfer is done.  Set on the thread on which all messages are received.
        /// </summary>
        private bool _closed;

        #region lock objects for multi-threaded access
        private readonly object _listenerLock = new object(); // controls multi-threaded access to _listener and _socket
        private readonly object _timeoutLock = new object();  // controls multi-threaded access to _lastReceive
        private readonly object _closeLock = new object();    // controls multi-threaded access to _closed
        #endregion

        #endregion

        #region Construction and disposal

        /// <summary>
        /// Managed code constructor to launch core proxy code. Inserts the base directory into the file path.
        /// </summary>
        /// <param name="mode">Send or Receive</param>
        /// <param name="baseDirectory">The root directory.</param>
        /// <param name="relativeFile">The relative file path for processing.</param>
        /// <param name="bufferSize">How to break the data apart for transmission.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when either baseDirectory or relativeFile are null or empty.</exception>
        internal SocketTransferer(SocketTransferMode mode, string baseDirectory, string relativeFile, int bufferSize)
        {
            #region Check inputs
            if (string.IsNullOrEmpty(baseDirectory))
            {
                throw new ArgumentNullException("baseDirectory");
            }
            if (string.IsNullOrEmpty(relativeFile))
            {
                throw new ArgumentNullException("relativeFile");
            }
            #endregion

            Mode = mode;

            LocalDirectory = baseDirectory;

            LocalFilePath = UnixPath.Combine(LocalDirectory, relativeFile);

            // Environment variable expansion is done to support passing arguments (e.g. -dir $FLUENT_INC/src -file /home/myname/myfile)
            if (LocalFilePath.IndexOfAny(new[] { '%', '$' }) != -1)  // no harm calling unnecessarily since implementation is checking for these characters, in the case of ExpandEnvironmentVariables(String) it is checking for presence of one character before calling Replace, else returns the origial string
            {
                LocalFilePath = PathHelper.ExpandEnvironmentVariables(LocalFilePath, true);
            }
            if (!Path.IsPathRooted(LocalFilePath))
                throw new ArgumentException("Path is not rooted");

            if (mode == SocketTransferMode.Send && !File.Exists(LocalFilePath))
            {
                throw new FileNotFoundException("file does not exist", LocalFilePath);
            }

            SocketFactory = new DefaultSocketFactory();
            SocketSettings = new DefaultSocketSettings();

            SetFileLengthUpFront = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("SocketSetFileSizeUpFront", true);

            _buffer = new byte[bufferSize];

            // Leave room in each message for the header byte and the data size
            _readSize = bufferSize - 1 - 4;
            _readBuffer = new byte[_readSize];

            _startEvent = new ManualResetEvent(false);
            _cancelEvent = new ManualResetEvent(false);
            _doneEvent = new ManualResetEvent(false);

            _fileStream = Mode == SocketTransferMode.Receive ? OpenFileForWrite(LocalFilePath) : OpenFileForRead(LocalFilePath);
        }

        /// <summary>
        /// Managed code constructor to launch core proxy code and to specify the data port and machine to connect to.
        /// </summary>
        /// <param name="mode">Send or Receive</param>
        /// <param name="baseDirectory">The root directory.</param>
        /// <param name="relativeFile">The relative file path for processing.</param>
        /// <param name="machine">The machine to which this thread should connect</param>
        /// <param name="port">The port to which this thread should connect (must not be 0)</param>
        /// <param name="bufferSize">How to break the data apart for transmission.</param>
        /// <exception cref="System.ArgumentException">Thrown when port is zero.</exception>
        /// <exception cref="System.ArgumentNullException">Thrown when machine, baseDirectory or relativeFile are null or empty.</exception>
        internal SocketTransferer(SocketTransferMode mode, string baseDirectory, string relativeFile, string machine, int port, int bufferSize)
            : this(mode, baseDirectory, relativeFile, bufferSize)
        {
            if (port == 0)
            {   // Trying to connect as client; a port number is required
                throw new ArgumentException("Remote port cannot be zero");
            }
            else if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentNullException("machine");
            }

            _remoteMachine = machine;
            if (_remoteMachine == "localhost")
            {
                _remoteMachine = Dns.GetHostName();
            }

            _port = port;
        }

        /// <summary>
        /// Gets a value indicating whether to set the length of the file up-front.  If false,
        /// the file will increase in size as chunks are written to it during socket receive.
        /// </summary>
        /// <value>
        /// <c>true</c> if to set the length of the file up front; otherwise, <c>false</c>.
        /// </value>
        internal bool SetFileLengthUpFront { get; private set; }

        /// <summary>
        /// Gets the size received
        /// </summary>
        /// <value>
        /// Updated as chunks of file are transferred
        /// </value>
        internal long FileSizeTransferred { get; private set; }

        /// <summary>
        /// Gets the number of bytes received
        /// </summary>
        /// <value>
        /// The number of bytes that have been received
        /// </value>
        internal long BytesReceived { get; private set; }

        /// <summary>
        /// Gets the number of bytes sent
        /// </summary>
        /// <value>
        /// The number of bytes that have been sent
        /// </value>
        internal long BytesSent { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is done.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is done; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// A file transfer is done when cancelled, failed, or completed successfully.
        /// </remarks>
        internal bool IsDone
        {
            get
            {
                return _doneEvent.WaitOne(0);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is done and has been closed long enough.
        /// </summary>
        /// <remarks>
        /// This property is used so that the caller can fetch any statistics for the transfer.
        /// </remarks>
        /// <value><c>true</c> if this instance is abandoned; otherwise, <c>false</c>.</value>
        internal bool IsAbandoned
        {
            get
            {
                return IsDone && (DateTime.Now - _doneTime > TimeSpan.FromMilliseconds(AbandonedSocketMilliseconds));
            }
        }

        /// <summary>
        /// Gets the base directory of the transferred file.
        /// </summary>
        internal string LocalDirectory { get; private set; }

        /// <summary>
        /// Gets the full local path of the transferred file.
        /// </summary>
        internal string LocalFilePath { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Connect to the machine and port specified in the constructor
        /// </summary>
        internal void Connect()
        {
            IPEndPoint endpoint = SocketFactory.GetEndPoint(_remoteMachine, _port, SocketSettings.UseIPv6, null);
            _socket = SocketFactory.NewSocket(endpoint.AddressFamily,
                                              SocketType.Stream,
                                              ProtocolType.Tcp);

            _socket.ReceiveTimeout = SocketSettings.ReceiveTimeoutMilliseconds;
            _socket.NoDelay = SocketSettings.UseNagle;
            _socket.ReceiveBufferSize = _buffer.Length + 100;
            _socket.SendBufferSize = _buffer.Length + 100;

            IAsyncResult asyncConnectResult = _socket.BeginConnect(endpoint, null, null);

            if (!asyncConnectResult.AsyncWaitHandle.WaitOne(SocketSettings.ListenerTimeoutMilliseconds))
            {
                SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Timeout");
                Close(true);

                throw new TimeoutException(string.Format(CultureInfo.CurrentCulture, "Timeout connecting to {0}:{1}...", _remoteMachine, _port));
            }

            _socket.EndConnect(asyncConnectResult);
            if (_socket.Connected)
            {
                SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Connected to {0}:{1}", _remoteMachine, _port);
            }

            if (Mode == SocketTransferMode.Receive)
            {
                _lastReceive = DateTime.Now;
                _connectionTimeout = new Timer(ReceiveTimerCallback, null, SocketSettings.ReceiveTimeoutMilliseconds, System.Threading.Timeout.Infinite);
            }

            _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.Peek, ReceiveCallback, null);
        }

        /// <summary>
        /// Listen on a free port in the range specified.
        /// </summary>
        /// <returns>
        /// Port on which we are listening for the client to connect
        /// </returns>
        /// <remarks>
        /// Called when file server is also the client of this communication.
        /// File server has requested the client open a listener for the file server to connect.
        /// </remarks>
        internal int Listen()
        {
            // Open Listener
            try
            {
                int[] range = NetworkHelper.ParsePortRange(SocketSettings.PortRangeSetting);
                var result = SocketFactory.StartLocalListener(range, SocketSettings.UseIPv6, SocketSettings.UseIpAddress);
                _port = result.Item1;
                _listener = result.Item2;

                SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Started Listening at {0}:{1}", _listener.LocalAddress, _port);

                _listenerTimeout = new Timer(ListenerTimeoutCallback,
                                             null,
                                             SocketSettings.ListenerTimeoutMilliseconds,
                                             Timeout.Infinite);

                _listener.BeginAcceptSocket(AcceptCallback, null);
            }
            catch (Exception ex)
            {
                SocketMessageUtilities.LogSocketException("Exception starting Listener", ex);
                Close(true);
                throw;
            }

            return _port;
        }

        /// <summary>
        /// Starts sending the file.
        /// </summary>
        internal void StartSending()
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new InvalidOperationException("Socket has not been connected");
            }

            SendFilePropsMessageAndWait(_socket);

            _sendFileThread = StartThread(SendFileThreadFunc, _socket, ThreadPriority.Normal);
        }

        /// <summary>
        /// Sends the file properties message.  Waits until the receiver has sent a "start" message back.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <exception cref="System.TimeoutException"></exception>
        private void SendFilePropsMessageAndWait(ISocket socket)
        {
            SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, String.Format(CultureInfo.CurrentCulture, "Waiting to send {0} [{1}]", LocalFilePath, _fileStream.Length));

            // Send FileProps message

            SocketMessageUtilities.SendFilePropsMessage(socket, Path.GetFileName(LocalFilePath), _fileStream.Length);

            if (!_startEvent.WaitOne(SocketSettings.ReceiveTimeoutMilliseconds))
            {
                Close(true);

                string errorMessage = !string.IsNullOrEmpty(_remoteMachine) ? String.Format(CultureInfo.CurrentCulture, "Message to start sending never received from {0}:{1}", _remoteMachine, _port)
                    : String.Format(CultureInfo.CurrentCulture, "Message to start sending never received from client");

                SocketMessageUtilities.LogSocketMessage(LogLevel.Error, errorMessage);

                throw new TimeoutException(errorMessage);
            }
        }

        /// <summary>
        /// Wait until the transfer is complete or our process gets cancelled.
        /// </summary>
        /// <param name="cancelHandle"></param>
        /// <returns>True when the transfer completes and false when the transfer is cancelled.</returns>
        internal bool WaitUntilClosedOrCancelled(WaitHandle cancelHandle, int timeout)
        {
            var handles = cancelHandle != null ? new WaitHandle[] { _doneEvent, cancelHandle } : new[] { _doneEvent };

            int index = WaitHandle.WaitAny(handles, timeout);

            return (index == 0);  // _doneEvent was signaled (not cancelHandle)
        }

        internal bool WaitUntilClosedOrCancelled(WaitHandle cancelHandle)
        {
            return WaitUntilClosedOrCancelled(cancelHandle, -1);
        }

        internal void Cancel()
        {
            BytesSent += SocketMessageUtilities.SendSimpleMessage(_socket, MessageHeader.Cancel);
            _cancelEvent.Set();
            if (_sendFileThread != null)
            {
                _sendFileThread.Join();
            }
        }

        /// <summary>
        /// Closes the transfer
        /// </summary>
        /// <param name="errorOccurred">if set to <c>true</c> [error occurred].</param>
        /// <remarks>
        /// If there is an error on the receiving side, we need to clean up the received file
        /// </remarks>
        internal void Close(bool errorOccurred)
        {
            Close(errorOccurred, DateTime.MinValue);
        }

        internal void Close(bool errorOccurred, DateTime lastModTime)
        {
            lock (_closeLock)
            {
                if (_closed)
                {
                    return;
                }

                _closed = true;
            }

            try
            {
                bool fileWritten = false;
                if (_fileStream != null)
                {
                    if (_fileStream.CanWrite)
                    {
                        fileWritten = true;
                        _fileStream.Flush();
                    }

                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;
                }

                if (fileWritten && lastModTime > DateTime.MinValue)
                {
                    var fi = new FileInfo(LocalFilePath) { LastWriteTimeUtc = lastModTime };
                    if (fi.Length != FileSizeTransferred)
                    {
                        SocketMessageUtilities.LogSocketMessage(LogLevel.Error, "File size mismatch. Expected {0}.  Received {1}", fi.Length, FileSizeTransferred);
                        errorOccurred = true;
                    }
                }

                if (errorOccurred && Mode == SocketTransferMode.Receive && File.Exists(LocalFilePath))
                {
                    File.Delete(LocalFilePath);
                }

                if (_listener != null)
                {
                    _listener.Stop();
                    _listener = null;
                }

                if (_socket != null)
                {
                    if (_socket.Connected)
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                    }
                    _socket.Close();
                    _socket = null;
                }
            }
            finally
            {
                _doneEvent.Set();
                _doneTime = DateTime.Now;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets if we have performed Close operation
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is closed; otherwise, <c>false</c>.
        /// </value>
        private bool IsClosed
        {
            get
            {
                bool ret;
                lock (_closeLock)
                {
                    ret = _closed;
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns mode: Send or Receive
        /// </summary>
        public SocketTransferMode Mode { get; private set; }

        /// <summary>
        /// Starts the thread.
        /// </summary>
        /// <param name="threadMethod">The thread method.</param>
        /// <param name="threadParameters">The thread parameters.</param>
        /// <param name="priority">The priority.</param>
        private static Thread StartThread(ParameterizedThreadStart threadMethod, object threadParameters, ThreadPriority priority)
        {
            var thread = new Thread(threadMethod)
            {
                Name = threadMethod.ToString(),
                Priority = priority
            };
            thread.Start(threadParameters);
            return thread;
        }

        /// <summary>
        /// Process a received message.
        /// </summary>
        /// <remarks>
        /// This method is used by the Sender and the Receiver
        /// </remarks>
        private void ProcessMessage()
        {
            using (var msgReader = new SocketMessageReader(_buffer))
            {
                // The message header is the first byte of the message
                var msgType = (MessageHeader)msgReader.ReadByte();

                switch (msgType)
                {
                    case MessageHeader.StartSend:
                        {
                            SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "StartSend message received.");
                            _startEvent.Set();
                            break;
                        }
                    case MessageHeader.FileProps:
                        {
                            // The file name is followed by the size of the file we are getting
                            string fileName = msgReader.ReadString();
                            long length = msgReader.ReadInt64();
                            SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "FileProps message received: {0} [{1}].", fileName, length);

                            if (length < 0)
                            {
                                throw new InvalidOperationException("Invalid file size");
                            }

                            if (SetFileLengthUpFront)
                            {
                                _fileStream.SetLength(length);
                            }

                            // Send message to the client, that we are ready to receive the file
                            BytesSent += SocketMessageUtilities.SendSimpleMessage(_socket, MessageHeader.StartSend);
                            break;
                        }
                    case MessageHeader.Data:
                        {
                            // First four bytes gives us the size of the data chunk to be written
                            // to a file in one shot. We will define the size of this chunk in
                            // our buffer size.

                            int size = msgReader.ReadInt32();

                            // Read the file contents from the socket stream
                            byte[] data = msgReader.ReadBytes(size);

                            if (_fileStream == null || !_fileStream.CanWrite)
                            {   // Should never happen
                                throw new InvalidOperationException("File not open for write");
                            }

                            // Write to a file and update total number of bytes received
                            _fileStream.Write(data, 0, size);
                            FileSizeTransferred += size;
                            break;
                        }
                    case MessageHeader.Cancel:
                        {
                            SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Cancel message received.");
                            _cancelEvent.Set();
                            Close(true);
                            break;
                        }
                    case MessageHeader.Done:
                        {
                            // When file has finished transferring, save off its modified date
                            // Some target systems (e.g Linux) will not reliably report the right date with File.GetLastWriteTime
                            // (appears to be an issue with NTFS connections and potentially Daylight Savings Time)

                            DateTime lastModTime = DateTime.MinValue;
                            if (Mode == SocketTransferMode.Receive)
                            {
                                long ticks = msgReader.ReadInt64();
                                lastModTime = new DateTime(ticks, DateTimeKind.Utc);
                            }

                            SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Done message received for file {0}", LocalFilePath);
                            Close(false, lastModTime);
                            break;
                        }
                    default:
                        {
                            throw new InvalidOperationException("Message header invalid");
                        }
                }
            }
        }

        #region Async Operation Callbacks

        private void SendFileThreadFunc(object state)
        {
            var socket = (ISocket)state;
            long sizeSent = 0;
            bool errorOccurred = false;

            try
            {
                if (_fileStream == null || !_fileStream.CanRead)
                {   // Should never happen
                    throw new InvalidOperationException("File not open for read");
                }

                int iBytes;

                bool cancelled = false;

                // Keep reading the file until the end of the stream.
                do
                {
                    if (_cancelEvent.WaitOne(0))
                    {
                        // Another thread has cancelled this transfer
                        cancelled = true;
                        break;
                    }

                    iBytes = _fileStream.Read(_readBuffer, 0, _readSize);

                    if (iBytes > 0)
                    {
                        BytesSent += SocketMessageUtilities.SendDataMessage(socket, _readBuffer, iBytes);
                    }

                    sizeSent += iBytes;

                } while (iBytes > 0);

                // Send "done" message letting receiver know it can close the socket
                if (!cancelled)
                {
                    BytesSent += SocketMessageUtilities.SendDoneMessage(socket, File.GetLastWriteTimeUtc(LocalFilePath));
                }

                // Record how many bytes were actually sent
                // but do not indicate that transferring has completed until after
                // Done has been sent.
                FileSizeTransferred = sizeSent;
            }
            catch (Exception ex)
            {
                SocketMessageUtilities.LogSocketException("Exception sending file", ex);
                errorOccurred = true;
            }
            finally
            {
                Close(errorOccurred);
            }

            SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Completed send of {0} to {1}", LocalFilePath, string.IsNullOrEmpty(_remoteMachine) ? "client" : _remoteMachine);
        }

        // Called when "listener" receives a "client" connect
        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                _listenerTimeout.Change(Timeout.Infinite, Timeout.Infinite);

                lock (_listenerLock)
                {
                    if (_listener == null)
                    {
                        // Listener has been stopped
                        return;
                    }

                    SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Accepted connection");

                    // Get the socket for this connection
                    _socket = _listener.EndAcceptSocket(ar);

                    // Start listening for message on the socket
                    _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.Peek, ReceiveCallback, null);

                    _socket.ReceiveTimeout = SocketSettings.ReceiveTimeoutMilliseconds;

                    _listener.Stop();
                    _listener = null;
                }

                if (Mode == SocketTransferMode.Receive)
                {
                    SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Receiving {0}...", LocalFilePath);

                    _lastReceive = DateTime.Now;
                    _connectionTimeout = new Timer(ReceiveTimerCallback, null, SocketSettings.ReceiveTimeoutMilliseconds, Timeout.Infinite);
                }
                else
                {
                    SocketMessageUtilities.LogSocketMessage(LogLevel.Debug, "Sending {0}...", LocalFilePath);

                    StartSending();
                }
            }
            catch (Exception ex)
            {
                SocketMessageUtilities.LogSocketException("Exception accepting connection", ex);
                Close(true);
            }
        }

        /// <summary>
        /// Callback for when we start receiving a message.
        /// </summary>
        /// <param name="ar"></param>
        private void ReceiveCallback(IAsyncResult ar)
        {
            if (IsClosed)
            {
                return;
            }

            // First four bytes tells us how much data we have received
            // after that, it will be the message itself
            try
            {
                int sizeReceived = _socket.EndReceive(ar);

                if (sizeReceived < 4)
                {
                    // Haven't gotten at least four bytes
                    _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.Peek, ReceiveCallback, null);
                    return;
                }

                lock (_buffer)
                {
                    // First four bytes of the buffer gives us our message size
                    // (not the message size we have to send, but the message size of this message)
                    ReceiveData(_socket, _buffer, 0, 4);
                    int msgSize = BitConverter.ToInt32(_buffer, 0);

                    if (msgSize <= 0)
                    {   // Should never receive empty messages
                        throw new InvalidOperationException("size of message <= 0");
                    }

                    if (msgSize > _buffer.Length)
                    {   // Should never receive such a big message for the buffer we are reading into
                        throw new OverflowException("size of message too large for buffer");
                    }

                    int totalReceived = ReceiveData(_socket, _buffer, 0, msgSize);

                    while (totalReceived < msgSize)
                    {
                        int dataRead = ReceiveData(_socket, _buffer, totalReceived, msgSize - totalReceived);
                        if (dataRead == 0)
                        {   // Should never happen
                            break;
                        }

                        totalReceived += dataRead;
                    }

                    // Do not use msgSize beyond this point, since _buffer includes garbage from the previous read

                    // Now, depending upon the what the message header says, read the message
                    ProcessMessage();
                }

                // Read the next message
                if (!IsDone)
                {   // processing a 'Done' message might cause us to be done
                    _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.Peek, ReceiveCallback, null);
                }
            }
            catch (Exception ex)
            {
                if (!IsClosed)    // exception might be because we closed socket
                {
                    SocketMessageUtilities.LogSocketException("Exception receiving message", ex);
                    Close(true);
                }
            }
        }

        /// <summary>
        /// Receive data from the socket, recording the time.
        /// </summary>
        /// <param name="socket">The socket from which to receive the bytes.</param>
        /// <param name="buffer">The buffer in which to store the data.</param>
        /// <param name="offset">The byte offset in the buffer at which to begin copying data.</param>
        /// <param name="size">The maximum number of bytes to receive.</param>
        private int ReceiveData(ISocket socket, byte[] buffer, int offset, int size)
        {
            if (IsClosed)
            {   // transfer has been cancelled (probably by the file client)
                return 0;
            }

            int sizeReceived = socket.Receive(buffer, offset, size, SocketFlags.None);

            if (sizeReceived > 0)
            {
                BytesReceived += sizeReceived;
                lock (_timeoutLock)
                {
                    _lastReceive = DateTime.Now;
                }
            }

            return sizeReceived;
        }

        /// <summary>
        /// Called when no data is received within ReceiveTimeout after the "client" connects to the "listener".
        /// This method closes the transfer.
        /// </summary>
        /// <param name="notused">No data.</param>
        private void ReceiveTimerCallback(object notused)
        {
            if (IsClosed)
            {   // Transfer was abandoned
                return;
            }

            try
            {
                TimeSpan elapsedTime;
                lock (_timeoutLock)
                {
                    elapsedTime = DateTime.Now - _lastReceive;
                }

                if (elapsedTime < TimeSpan.FromMilliseconds(SocketSettings.ReceiveTimeoutMilliseconds))
                {   // Message start has come in after initial socket acceptance
                    _connectionTimeout.Change(SocketSettings.ReceiveTimeoutMilliseconds, Timeout.Infinite);
                    return;
                }

                _connectionTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                SocketMessageUtilities.LogSocketMessage(LogLevel.Error, "Client connected but never completed send of {0}", LocalFilePath);
                Close(true);
            }
            catch (Exception ex)
            {
                SocketMessageUtilities.LogSocketException("Exception closing socket after transfer timeout", ex);
            }
        }

        /// <summary>
        /// Called when no connect has been received within ListenerTimeout while waiting for a "client" to connect to the "listener".
        /// This method closes the listener.
        /// </summary>
        /// <param name="notused">No data.</param>
        private void ListenerTimeoutCallback(object notused)
        {
            try
            {
                lock (_listenerLock)
                {
                    if (_listener != null)
                    {
                        SocketMessageUtilities.LogSocketMessage(LogLevel.Error, "Client opened socket but never connected");
                        Close(true);
                    }
                }
            }
            catch (Exception ex)
            {
                SocketMessageUtilities.LogSocketException("Exception closing socket after listener timeout", ex);
            }
        }


        #endregion

        /// <summary>
        /// Open a file from disk for writing
        /// </summary>
        /// <param name="filename">File name.</param>
        /// <returns>File stream to opened file</returns>
        private static FileStream OpenFileForWrite(string filename)
        {
            // Open the file for write and truncate
            string directory = CheckOpenFileArgument(filename);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Open a file for reading
        /// </summary>
        /// <param name="filename">Path for the file to read.</param>
        /// <returns>File stream to opened file</returns>
        private static FileStream OpenFileForRead(string filename)
        {
            CheckOpenFileArgument(filename);

            // Make sure file exists
            if (!File.Exists(filename))
            {   // Let client know that there is no such file
                throw new FileNotFoundException(filename);
            }

            return new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        private static string CheckOpenFileArgument(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename");
            }

            if (filename.IndexOfAny(new[] { '%', '$' }) != -1)
            {   // This shouldn't be an error, but we want all paths to be expanded before opening files
                throw new ArgumentException("fileName must be expanded");
            }

            string directory = Path.GetDirectoryName(filename);

            if (string.IsNullOrEmpty(Path.GetDirectoryName(filename)))
            {   // We should always receive an absolute path
                throw new ArgumentException("fileName must be full path");
            }


            return directory;
        }
        #endregion

        #region IDisposable Members


        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or
        /// resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SocketTransferer"/> class.
        /// </summary>
        ~SocketTransferer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Close(false);
                    _startEvent.Dispose();
                    _doneEvent.Dispose();
                    _cancelEvent.Dispose();

                    if (_listenerTimeout != null)
                    {
                        _listenerTimeout.Dispose();
                    }
                    if (_connectionTimeout != null)
                    {
                        _connectionTimeout.Dispose();
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Tracks if object is disposed
        /// </summary>
        private bool _disposed;

        #endregion
    }

}
