using System;
using System.Net;
using System.Net.Sockets;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    /// <summary>
    /// <see cref="ISocket"/> proxies <see cref="System.Net.Sockets.Socket"/> for unit testing
    /// This kind of abstraction seems to be necessary because Socket class closes when it finishes writing data.
    /// This breaks the ability to continue writing on a single connection. 
    /// Also, null checking is required when looking at whether a concrete object uses a finishing Dispose function, whereas
    /// you can perform an empty business operation with an interface.
    /// </summary>
    internal class DefaultSocket : ISocket
    {
        private readonly System.Net.Sockets.Socket _socket;

        public DefaultSocket(System.Net.Sockets.Socket socket)
        {
            _socket = socket;
        }

        public DefaultSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            // The underlying socket is owned by this wrapper and is shut down, closed and disposed
            // with it.
            _socket = new System.Net.Sockets.Socket(addressFamily, socketType, protocolType);
        }

        public bool Connected
        {
            get { return _socket.Connected; }
        }

        public bool NoDelay
        {
            get { return _socket.NoDelay; }
            set { _socket.NoDelay = value; }
        }

        public int ReceiveTimeout
        {
            get { return _socket.ReceiveTimeout; }
            set { _socket.ReceiveTimeout = value; }
        }

        public int ReceiveBufferSize
        {
            get { return _socket.ReceiveBufferSize; }
            set { _socket.ReceiveBufferSize = value; }
        }

        public int SendBufferSize
        {
            get { return _socket.SendBufferSize; }
            set { _socket.SendBufferSize = value; }
        }

        public int SendTimeout
        {
            get { return _socket.SendTimeout; }
            set { _socket.SendTimeout = value; }
        }

        public void Close()
        {
            _socket.Close();
        }

        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return _socket.Send(buffer, offset, size, socketFlags);
        }

        public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return _socket.Receive(buffer, offset, size, socketFlags);
        }

        public IAsyncResult BeginConnect(IPEndPoint remoteEndpoint, AsyncCallback callback, Object state)
        {
            return _socket.BeginConnect(remoteEndpoint, callback, state);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            _socket.EndConnect(asyncResult);
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags,
            AsyncCallback callback, Object state)
        {
            return _socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return _socket.EndReceive(asyncResult);
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback,
            Object state)
        {
            return _socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            return _socket.EndSend(asyncResult);
        }

        private bool _disposed;

        /// <summary>
        /// Only the first call does any work. Later calls, and calls from the finalizer, leave the
        /// socket alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Not sure whether the Close() logic is still required, but need to be careful in changing this
                    // From https://learn.microsoft.com/en-us/dotnet/api/system.net.sockets.socket.shutdown?view=netframework-4.0
                    // Remarks: Successive calls to the Shutdown method will throw an exception
                    try
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    // Shutdown runs before Close so both directions are ended before the handle is
                    // released. Shutdown is called only once, because _disposed stops a second
                    // pass.
                    _socket.Close();
                    _socket.Dispose();
                }
            }

            // This is set even when disposing is false, so a finalizer run marks the wrapper done
            // without touching the managed socket.
            _disposed = true;
        }

        public void Shutdown(SocketShutdown how)
        {
           // This is passed straight through. Calling it and then Dispose means Shutdown runs
           // twice on the same socket.
           _socket.Shutdown(how);
        }

        ~DefaultSocket()
        {
            Dispose(false);
        }
        
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed after an explicit Dispose, so the socket is not
            // revisited during collection.
            GC.SuppressFinalize(this);
        }
    }
}
