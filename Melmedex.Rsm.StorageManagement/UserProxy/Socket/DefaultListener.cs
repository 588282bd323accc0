namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
   using System;
   using System.Net;
   using System.Net.Sockets;

   /// <summary>
   ///    Default implementation of <see cref="IListener" />.
   /// </summary>
   internal class DefaultListener : IListener
   {
      /// <summary>
      /// Each instance owns its own TcpListener, which is created unstarted in the constructor.
      /// </summary>
      private readonly TcpListener _listener;

      /// <summary>
      ///    Initialize an instance of the <see cref="DefaultListener" /> class with the
      ///    specified local endpoint.
      /// </summary>
      /// <param name="ipLocalEndPoint">
      ///    The local end point to start the listener.
      /// </param>
      public DefaultListener(IPEndPoint ipLocalEndPoint)
      {
         _listener = new TcpListener(ipLocalEndPoint);
      }

      #region IListener Members

      /// <summary>
      ///    Start the listener.
      /// </summary>
      public void Start()
      {
         _listener.Start();
      }

      /// <summary>
      ///    Stop the listener.
      /// </summary>
      public void Stop()
      {
         _listener.Stop();
      }

      /// <summary>
      ///    Gets the local address the listener is listening on.
      /// </summary>
      public string LocalAddress => ((IPEndPoint)_listener.LocalEndpoint).Address.ToString();

      /// <summary>
      ///    Gets the local port of the listener.
      /// </summary>
      public int LocalPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

      /// <summary>
      ///    Asynchronously wait for incoming connection attempt.
      /// </summary>
      /// <param name="callback">
      ///    An <see cref="AsyncCallback" /> delegate that references the method to invoke when the
      ///    operation is complete.
      /// </param>
      /// <param name="state">A user-defined object containing information about an accept operation.</param>
      /// <returns>An <see cref="IAsyncResult" /> that references the asynchronous creation of accepted socket.</returns>
      public IAsyncResult BeginAcceptSocket(AsyncCallback callback, object state)
      {
         return _listener.BeginAcceptSocket(callback, state);
      }

      /// <summary>
      ///    Accepts a socket connection.
      /// </summary>
      /// <param name="asyncResult">
      ///    An <see cref="IAsyncResult" /> that stores state information for this
      ///    asynchronous operation as well as any user
      ///    defined data.
      /// </param>
      /// <returns>
      ///    An <see cref="ISocket" /> used to send and receive data.
      /// </returns>
      public ISocket EndAcceptSocket(IAsyncResult asyncResult)
      {
         Socket socket = _listener.EndAcceptSocket(asyncResult);
         // The accepted socket is wrapped so that callers depend only on ISocket.
         return new DefaultSocket(socket);
      }

      #endregion
   }
}
