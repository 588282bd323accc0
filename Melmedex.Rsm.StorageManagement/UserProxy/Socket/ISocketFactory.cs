/*
 * Builds socket-layer objects: new ISocket instances, a started IListener on a port from a range,
 * and IPEndPoint values for a machine and port.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    internal interface ISocketFactory
    {
        ISocket NewSocket(AddressFamily family, SocketType type, ProtocolType protocol);
        Tuple<int, IListener> StartLocalListener(int[] portRange, bool useIPv6, string useThisIpAddress);
        IPEndPoint GetEndPoint(string machine, int port, bool useIPv6, string specificIp);
    }
}
