using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Linq;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// A set of extension methods for <see cref="System.Net" /> and <see cref="System.Net.Sockets" />.
    /// </summary>
    public static class NetworkHelper
    {
        // Default timeout period when checking if a given port is already in use (named pipe creation depends on it)
        private static readonly int _portInUseTimeout;

        /// <summary>
        /// Labels separated by dots, each starting with a letter, ending with a letter or digit,
        /// with hyphens only inside.
        /// </summary>
        internal static readonly Regex ValidHostnameRegex = new Regex(@"^(([a-zA-Z]|[a-zA-Z][a-zA-Z0-9-]*[a-zA-Z0-9])\.)*([A-Za-z]|[A-Za-z][A-Za-z0-9-]*[A-Za-z0-9])$");
        /// <summary>
        /// Four dotted decimal parts, each from 0 to 255.
        /// </summary>
        public static readonly Regex ValidIPRegex = new Regex(@"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$");

        static NetworkHelper()
        {
            // Read once per process, in milliseconds; a change to the setting needs a restart.
            _portInUseTimeout = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<int>("PortInUseTimeout");
        }

        /// <summary>
        /// Find an available free network TCP port.
        /// </summary>
        /// <returns>An available TCP port.</returns>
        public static int GetFreeTcpPort()
        {
            int port;

            using (var socket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Stream,
                ProtocolType.Tcp))
            {
                // Binding to port 0 makes the system pick a free port; the socket is closed
                // straight away, so another process may take the port before it is used.
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                port = ((IPEndPoint)socket.LocalEndPoint).Port;
                socket.Close();
            }

            return port;
        }

        /// <summary>
        /// Find an available port.
        /// </summary>
        /// <param name="possiblePorts">List of port numbers. First available is returned.</param>
        /// <returns>An available TCP port in given range.</returns>
        public static int FindAvailablePort(int[] possiblePorts)
        {
            // Returns 0 when every listed port is in use or the array is empty.
            return possiblePorts.FirstOrDefault(port => !IsPortInUse("localhost", port));
        }

        /// <summary>
        /// Find an available port.
        /// </summary>
        /// <param name="portRangeStart">Lower boundary for available port numbers</param>
        /// <param name="portRangeEnd">Upper bondary for available port numbers</param>
        /// <returns>An available TCP port in given range.</returns>
        public static int FindAvailablePort(int portRangeStart, int portRangeEnd)
        {
            if (portRangeStart == 0)
            {
                throw new ArgumentOutOfRangeException("portRangeStart", "Range start equal to zero");
            }
            if (portRangeEnd > 65535)
            {
                throw new ArgumentOutOfRangeException("portRangeEnd", "Range end greater than 65535");
            }
            if (portRangeStart >= portRangeEnd)
            {
                throw new ArgumentOutOfRangeException("portRangeStart", "Range start greater than or equal to end. ");
            }

            var random = new Random();
            // Random.Next excludes its upper bound, so portRangeEnd itself is never chosen.
            int port = random.Next(portRangeStart, portRangeEnd);
            int tries = 0;

            // Find first available port on the server
            while (IsPortInUse("localhost", port))
            {
                port = random.Next(portRangeStart, portRangeEnd);
                // If number of tries is greater than port range, port not found
                if (tries >= (portRangeEnd - portRangeStart))
                {
                    return 0;
                }
                tries++;
            }
            return port;
        }

        /// <summary>
        /// Check if a given port is already opened on the client's host name/ip address
        /// </summary>
        /// <param name="hostNameOrIpAddress">The host name or IP address</param>
        /// <param name="port">The port to check</param>
        /// <param name="timeout">Maximum TimeSpan to wait before considering port to be not in use</param>
        public static bool IsPortInUse(string hostNameOrIpAddress, int port, TimeSpan timeout)
        {
            try
            {
                // A successful connection means something is listening, so the port counts as in
                // use.
                using (TcpClient client = Connect(hostNameOrIpAddress, port, timeout))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // A refused connection or a timeout counts as free; any other error is logged and
                // rethrown.
                if (e is SocketException || e is TimeoutException)
                {
                    return false;
                }
                LogService.Log(LogLevel.ERROR, "IsPortInUse {0} for {1}:{2}: {3}", e.GetType(), hostNameOrIpAddress, port, e.Message);
                throw;
            }
        }

        public static bool IsPortInUse(string hostNameOrIpAddress, int port)
        { 
            return IsPortInUse(hostNameOrIpAddress, port, TimeSpan.FromMilliseconds(_portInUseTimeout));
        }

        /// <summary>
        /// BeginConnect with a wait handle gives a connect timeout, which TcpClient.Connect does
        /// not offer.
        /// </summary>
        public static TcpClient Connect(string hostNameOrIpAddress, int serverport, TimeSpan timeout)
        {
            TcpClient client = new TcpClient();
            IAsyncResult result = client.BeginConnect(hostNameOrIpAddress, serverport, null, null);

            TcpClient res;
            if (result.AsyncWaitHandle.WaitOne(timeout, false))
            {
                try
                {
                    client.EndConnect(result);
                    res = client;
                }
                catch
                {
                    // The client is closed before rethrowing so a failed connection does not leave
                    // the socket open.
                    client.Close();
                    throw;
                }
            }
            else
            {
                client.Close();
                throw new TimeoutException("TimeOut Exception");
            }
            return res;
        }

        public static int[] ParsePortRange(string portRange)
        {
            if (string.IsNullOrEmpty(portRange))
            {
                // An empty or null range yields {0, 0}.
                return new int[2];
            }

            // Empty entries are dropped, so a leading "-" is lost; "-5-10" splits into two parts,
            // not three.
            string[] parts = portRange.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new FormatException(@"Incorrect port range format (1000-2000)");
            }

            int parsedPort;
            if (!Int32.TryParse(parts[0], out parsedPort))
            {
                throw new FormatException(@"Incorrect port range format (1000-2000)");
            }
            int rangeStart = parsedPort;

            if (!Int32.TryParse(parts[1], out parsedPort))
            {
                throw new FormatException(@"Incorrect port range format (1000-2000)");
            }
            int rangeEnd = parsedPort;

            // The start is only compared with the end when it is above 0, so a start of 0 or below
            // skips this check.
            if (rangeStart > 0 && rangeStart >= rangeEnd)
            {
                throw new ArgumentOutOfRangeException(@"Range start greater than or equal to end.");
            }
            if (rangeEnd > 65535)
            {
                throw new ArgumentOutOfRangeException(@"Range end greater than 65535");
            }

            return new int[] { rangeStart, rangeEnd };

        }

        /// <summary>
        /// Check if a hostname fits a valid hostname pattern or if it is an IP address
        /// </summary>
        public static bool IsHostnameValid(string hostname)
        {
            if (string.IsNullOrWhiteSpace(hostname))
            {
                return false;
            }
            IPAddress dummyVariable;
            return (ValidHostnameRegex.IsMatch(hostname) || IPAddress.TryParse(hostname, out dummyVariable));
        }

    }
}
