using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>Network utility methods.</summary>
    public static class NetworkUtilities
    {
        /// <summary>
        /// Filled on the first call to GetLocalhostAddresses and never refreshed, so address
        /// changes after that are not seen. Assignment is not locked; concurrent first calls may
        /// each resolve, and the last one written wins.
        /// </summary>
        private static IPAddress[] _localHostAddresses;

        public static string Localhost()
        {
            return "localhost";
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Gets the host name and fully qualified domain name parts of the current machine.
        /// </summary>
        /// <returns></returns>
        public static string GetHostFQDN()
        {
            return GetHostFQDN(Dns.GetHostName());
        }

        public static string GetHostFQDN(string hostName)
        {
            return Dns.GetHostEntry(hostName).HostName;
        }

        /// <summary>
        /// Extracts the host name from a URL.
        /// </summary>
        /// <param name="machine">The URL to extract the host name from.</param>
        /// <returns>The host name in the URL.</returns>
        public static string GetHostNameFromUrl(string machine)
        {
            var uri = new Uri(machine);
            return uri.Host;
        }

        /// <summary>
        /// Gets the local IP address.
        /// This routine returns the first IPv4 address of the local machine.
        /// If there is none, the host name is returned.
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIPAddress()
        {
            // Goes through the cached list, so the answer reflects the addresses seen on the first
            // lookup.
            IPAddress[] addresses = GetLocalhostAddresses();
            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }

            // Falls back to the host name when no IPv4 address is found, including when resolution
            // failed and the list is empty.
            return GetHostName();
        }

        /// <summary>
        /// Gets all aliases and and IP-addresses for the local machine (IPv6 addresses are excluded if requested).
        /// </summary>
        /// <returns>Aliases and IP-addresses for the local machine.</returns>
        public static IEnumerable<string> GetAllNamesAndIPAddressesForLocalMachine(bool excludeIPv6)
        {
            string hostName = GetHostName();
            return GetAllNamesAndIPAddressesForHostName(hostName, excludeIPv6);
        }

        /// <summary>
        /// Get all IP addresses that can be determined for the given host, as well as the original host name, its FQDN and the aliases of the local machine.
        /// </summary>
        /// <param name="hostName">The host name to determine IP addresses for.</param>
        /// <param name="excludeIPv6"></param>
        /// <returns>A list with all IP addresses and the original host name and all aliases.</returns>
        public static IEnumerable<string> GetAllNamesAndIPAddressesForHostName(string hostName, bool excludeIPv6)
        {
            // Lazy iterator: no DNS call runs until enumeration, and exceptions from the lookups
            // surface then, not at the call.
            yield return hostName;

            // yield the FQDN of the host (the hostname may be given as a short name)
            yield return GetHostFQDN(hostName);

            // GetIPAddressList swallows resolution errors and returns an empty array, but the FQDN
            // lookup above and the alias lookup below can still throw.
            IPAddress[] addresses = GetIPAddressList(hostName);

            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    yield return address.ToString();
                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6
                    && !excludeIPv6)
                {
                    yield return address.ToString();
                }
            }

            // Aliases always come from the local machine, whatever host name was passed.
            IPHostEntry localhost = Dns.GetHostEntry(Dns.GetHostName());
            foreach (string alias in localhost.Aliases)
            {
                yield return alias;
            }
        }

        /// <summary>
        /// Gets the IP addresses for the local machine.
        /// </summary>
        /// <returns>All IP addresses for the local machine as an <see cref="IPAddress"/> array.</returns>
        public static IPAddress[] GetLocalhostAddresses()
        {
            // Null check then assign is not atomic; harmless because every caller gets an
            // equivalent array.
            return _localHostAddresses ?? (_localHostAddresses = GetIPAddressList(GetHostName()));
        }

        /// <summary>
        /// Gets all IP addresses for the given host.
        /// </summary>
        /// <param name="hostName">The host name to get IP-addresses for.</param>
        /// <returns>All IP addresses for the given host as an <see cref="IPAddress"/> array, or an empty array if they cannot be determined.</returns>
        public static IPAddress[] GetIPAddressList(string hostName)
        {
            try
            {
                return Dns.GetHostAddresses(hostName);
            }
            catch (ArgumentNullException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (SocketException)
            {
            }
            // Empty array on any listed failure, so callers can enumerate without a null check.
            return new IPAddress[0];
        }

        public static bool IsLocalMachine(string hostName)
        {
            bool isLocalMachine;
            if (TryIsLocalMachine(hostName, out isLocalMachine))
            {
                return isLocalMachine;
            }
            // A failed check counts as not local.
            return false;
        }

        /// <summary>
        /// Try and find out if the supplied hostname is the same (not case sensitive) as the hostname of the local host.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="isLocalMachine"></param>
        public static bool TryIsLocalMachine(string hostName, out bool isLocalMachine)
        {
            // Blank input is a definite "not local" (returns true), not a failure.
            if (string.IsNullOrWhiteSpace(hostName))
            {
                isLocalMachine = false;
                return true;
            }

            // The hostname could be 'localhost'
            if (IsLocalhost(hostName))
            {
                isLocalMachine = true;
                return true;
            }

            // The hostname could be a URL containing the real host
            Uri uri;
            if (IsUrl(hostName) && Uri.TryCreate(hostName, UriKind.Absolute, out uri))
            {
                // Recurses on the URL's host; a string starting with "http" that is not a valid
                // URI is checked as a plain host name below.
                return TryIsLocalMachine(uri.Host, out isLocalMachine);
            }

            try
            {
                // full computer name of the local host
                string localMachine = GetHostFQDN();

                // Split up the hostnames and do a check of short names
                string[] hostNameParts = hostName.Split('.');
                // Example: "box" vs local "box.corp.example" gives parts [box] and
                // [box,corp,example]; a single-part name matches on the first part only.
                string[] localMachineParts = localMachine.Split('.');

                if (hostNameParts.Length == 1 && hostNameParts[0].Equals(localMachineParts[0], StringComparison.OrdinalIgnoreCase))
                {
                    isLocalMachine = true;
                    return true;
                }

                // Reverse case: a one-part local name matches any host whose first label equals
                // it, so "box.other.net" counts as local.
                if (localMachineParts.Length == 1 && hostNameParts[0].Equals(localMachineParts[0], StringComparison.OrdinalIgnoreCase))
                {
                    isLocalMachine = true;
                    return true;
                }

                // do a check of long names
                if (localMachineParts.SequenceEqual(hostNameParts, StringComparer.OrdinalIgnoreCase))
                {
                    isLocalMachine = true;
                    return true;
                }

                // Check if the hostname is an IP address
                IPAddress ipAddress;
                // Names that are neither a matching name nor an IP literal are reported as not
                // local without resolving them via DNS.
                if (!IPAddress.TryParse(hostName, out ipAddress))
                {
                    // the hostName is not the same as the local host
                    isLocalMachine = false;
                    return true;
                }

                // Check if we are using loopback.
                if (IPAddress.IsLoopback(ipAddress))
                {
                    isLocalMachine = true;
                    return true;
                }

                // Check against all local host addresses
                IPAddress[] localHostAddresses = GetLocalhostAddresses();
                if (localHostAddresses.Contains(ipAddress))
                {
                    isLocalMachine = true;
                    return true;
                }
            }
            catch
            {
                isLocalMachine = false;
                // Returning false signals the check itself failed, e.g. the FQDN lookup threw.
                return false;
            }

            // the hostName is not the same as the local host
            isLocalMachine = false;
            return true;
        }

        /// <summary>
        /// Checks whether the supplied value starts with "http".
        /// </summary>
        public static bool IsUrl(string hostName)
        {
            // Prefix test only: a host literally named "httpserver" is treated as a URL.
            return hostName.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if an IP address.
        /// </summary>
        /// <param name="hostName">Check if this host name is an IP address.</param>
        /// <returns>True if the supplied host name is an IP address.</returns>
        public static bool IsIPAddress(string hostName)
        {
            // The initial value is overwritten by TryParse.
            var ip = new IPAddress(0);
            return IPAddress.TryParse(hostName, out ip);
        }

        /// <summary>
        /// Check if all elements of enumeration can be converted to an integer with the supplied number presentation scheme.
        /// </summary>
        /// <param name="elements">collection of elements to check</param>
        /// <param name="style">Describes how integers must be presented as strings</param>
        /// <returns>false, if one of the elements cannot be converted, true if all elements can be converted</returns>
        public static bool AllElementsAreIntegers(IEnumerable<string> elements, NumberStyles style)
        {
            int myInt;
            foreach (string element in elements)
            {
                // Invariant culture keeps the result independent of the machine's locale. An empty
                // sequence yields true.
                if (!int.TryParse(element, style, CultureInfo.InvariantCulture, out myInt))
                {
                    // one element cannot be parsed to an integer, return false
                    return false;
                }
            }
            // no element failed, return true
            return true;
        }

        public static bool IsLocalhost(string hostName)
        {
            return Localhost().Equals(hostName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
