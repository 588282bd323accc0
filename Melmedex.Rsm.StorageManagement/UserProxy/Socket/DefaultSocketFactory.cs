/*
 * Builds sockets, resolves endpoints and starts local listeners for user-proxy socket transfers,
 * and loads their socket settings from the user-proxy application settings. GetEndPoint turns a
 * machine name or literal address, an address family choice and an optional pinned address into an
 * IPEndPoint. StartLocalListener passes the local host name through GetEndPoint and then binds a
 * listener on a chosen or system-assigned port while holding a named mutex. DefaultSocketSettings
 * reads each value once in its constructor and exposes it read-only.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    /// <summary>
    /// Wrapper class to abstract construction of Sockets (for unit testing, or otherwise)
    /// </summary>
    internal class DefaultSocketFactory : ISocketFactory
    {
        public ISocket NewSocket(AddressFamily family, SocketType type, ProtocolType protocol)
        {
            return new DefaultSocket(family, type, protocol);
        }

        /// <summary>
        /// A literal IP in machine is used as is; otherwise DNS results are filtered to IPv6 or
        /// IPv4 by forceIPv6. A non-empty specificIp then picks the matching resolved address. When
        /// nothing was resolved because machine was a literal, specificIp replaces that address if
        /// it parses and throws if it does not. A specificIp with no match among the resolved
        /// entries only logs an error, and the first filtered entry is used instead.
        /// </summary>
        public IPEndPoint GetEndPoint(string machine, int port, bool forceIPv6, string specificIp)
        {
            IPAddress ipAddress;
            IPAddress[] entries = new IPAddress[0];
            if (!IPAddress.TryParse(machine, out ipAddress))	// not an IP address, must be hostname
            {
                ipAddress = null;
                entries = Dns.GetHostEntry(machine).AddressList;
                var ipFamily = forceIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
                entries = Array.FindAll(entries, a => a.AddressFamily == ipFamily);
            }

            if (!String.IsNullOrEmpty(specificIp))
            {
                if (entries.Length > 0)
                {
                    // The match compares against IPAddress.ToString, so specificIp must be written
                    // in that same canonical form to be found.
                    ipAddress = Array.Find(entries, a => a.ToString() == specificIp);
                    if (ipAddress == null)
                        SocketMessageUtilities.LogSocketException(
                            SystemMessage.Format("Could not find specified IP address {0}", specificIp), null);
                }
                else if (!IPAddress.TryParse(specificIp, out ipAddress))
                {
                    SocketMessageUtilities.LogSocketMessage(LogLevel.Error,
                        SystemMessage.Format("Could not parse the forced specific IP {0}", specificIp));
                    throw new InvalidOperationException(
                        Message.Format(
                            "GetEndPoint was unable to determine an end point from machineName: {0} with forcedIP: {1}",
                            machine, specificIp));
                }
            }

            if (ipAddress == null)
                ipAddress = entries[0];

            return new IPEndPoint(ipAddress, port);
        }

        /// <summary>
        /// Returns the bound port together with the already started listener; stopping the listener
        /// is left to the caller. A first entry of 0 requests port 0, so the system picks a free
        /// port, which is read back from LocalPort after Start. Otherwise a free port is looked for
        /// between portRange[0] and portRange[1], so the array then needs at least two entries.
        /// </summary>
        public Tuple<int, IListener> StartLocalListener(int[] portRange, bool useIPv6, string useThisIpAddress)
        {
            //The below mutex is to ensure that when Tunneling and we're updating the SSH config file for
            //a given local port, that other processes don't try to allocate the same local port if they
            //check port availability & allocate at the same time.
            bool acquired;
            using (var portFinderMutex = MutexFactory.CreateMutex(true, "SocketFactoryPortFinderLock", out acquired))
            {
                // Blocks until the current holder releases the mutex, so only one caller at a time
                // searches for and binds a port.
                if (!acquired)
                    portFinderMutex.WaitOne();
                try
                {
                    int port = portRange[0] != 0 ? NetworkHelper.FindAvailablePort(portRange[0], portRange[1]) : 0;

                    var endpoint = GetEndPoint(Dns.GetHostName(), port, useIPv6, useThisIpAddress);
                    var listener = new DefaultListener(endpoint);
                    listener.Start();
             
                    if (port == 0)
                        port = listener.LocalPort;

                    return new Tuple<int, IListener>(port, listener);
                }
                finally
                {
                    // Released in finally so an exception from the port search, address resolution
                    // or Start does not leave later callers blocked on WaitOne.
                    portFinderMutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>
    /// Encapsulates transparent socket settings
    /// </summary>
    internal class DefaultSocketSettings : ISocketSettings
    {
        /// <summary>
        /// Each TryGet call passes its own default: Nagle off, listener and receive timeouts of
        /// 10000 ms, a null port range, IPv4, and an empty listener address.
        /// </summary>
        public DefaultSocketSettings()
        {
            UseNagle = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet(ApplicationSettingsConstants.SocketUseNagleAlgorithm, false);
            ListenerTimeoutMilliseconds = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("SocketTransfererListenerTimeoutMilliseconds", 10000);
            ReceiveTimeoutMilliseconds = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("SocketTransfererReceiveTimeoutMilliseconds", 10000);
            PortRangeSetting = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet<string>("SocketTransfererPortRange", null);
            UseIPv6 = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("SocketTransfererUseIPv6", false);
            UseIpAddress = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("SocketTransfererListenerIpAddress", "");
        }

        public int ListenerTimeoutMilliseconds { get; private set; }
        public int ReceiveTimeoutMilliseconds { get; private set; }
        public string PortRangeSetting { get; private set; }
        public bool UseIPv6 { get; private set; }
        public string UseIpAddress { get; private set; }
        public bool UseNagle { get; private set; }
        
    }
}
