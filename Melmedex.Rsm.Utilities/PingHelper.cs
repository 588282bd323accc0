using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Melmedex.Rsm.Utilities
{
    public static class PingHelper
    {
        public static bool PingMachine(string hostNameOrAddress, int timeout, int maxRetries)
        {
            return PingMachineWithDetails(hostNameOrAddress, timeout, maxRetries).Item1 == IPStatus.Success;
        }

        /// <summary>
        /// Returns the last status, the number of completed attempts and whether a ping or socket
        /// exception stopped the loop.
        /// </summary>
        internal static Tuple<IPStatus, int, bool> PingMachineWithDetails(string hostNameOrAddress, int timeout, int maxRetries)
        {
            // An empty host name also raises ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(hostNameOrAddress))
            {
                throw new ArgumentNullException("hostNameOrAddress");
            }

            if (PlatformHelper.IsOnWindows)
            {
                bool created;
                // On Windows a named mutex per host serialises pings to the same target across
                // threads and processes sharing the name.
                using (var mutex = MutexFactory.CreateMutex(true, "RsmPing_" + hostNameOrAddress, out created))
                {
                    // If we did not create the mutex, then we will wait on it until there is no more waiting thread or
                    // the mutex is released by another thread.
                    if (!created)
                    {
                        mutex.WaitOne();
                    }

                    try
                    {
                        // Do sync call
                        return DoPingMachineWithDetails(hostNameOrAddress, timeout, maxRetries);
                    }
                    finally
                    {
                        // Released in finally so a thrown exception cannot leave the named mutex
                        // held for later callers.
                        mutex.ReleaseMutex();
                    }
                }
            }
            else
            {
                return DoPingMachineWithDetails(hostNameOrAddress, timeout, maxRetries);
            }
        }

        private static Tuple<IPStatus, int, bool> DoPingMachineWithDetails(string hostNameOrAddress, int timeout, int maxRetries)
        {
            // At least one ping is always sent, even when maxRetries is zero or negative, because
            // the loop is do-while.
            var iterations = 0;
            var status = IPStatus.Unknown;
            var hadException = false;
            try
            {
                do
                {
                    var ping = new Ping();
                    var reply = ping.Send(hostNameOrAddress, timeout);
                    if (reply != null)
                    {
                        status = reply.Status;
                        // If we got a response that we should not retry, no need to send more ping requests
                        if (IsSuccessOrNotWorthRetryingIpStatus(status)) break;
                    }
                    else
                    {
                        status = IPStatus.Unknown;
                    }
                    // A break on a final status skips this increment, so a first-try success
                    // reports zero iterations; three failures with maxRetries 3 report three.
                    iterations++;
                }
                while (iterations < maxRetries);
            }
            catch (PingException)
            {
                hadException = true;
            }
            catch (SocketException)
            {
                hadException = true;
            }
            return new Tuple<IPStatus, int, bool>(status, iterations, hadException);
        }

        /// <summary>
        /// Determine if we should retry the ping. 
        /// </summary>
        /// <param name="status">ipstatus enum of the request</param>
        /// <returns>False means it is worth retrying.</returns>
        private static bool IsSuccessOrNotWorthRetryingIpStatus(IPStatus status)
        {
            // Success and definitive routing failures stop retrying; unreachable and unknown
            // results, and any status not listed, are retried.
            switch (status)
            {
                case IPStatus.Success:
                case IPStatus.DestinationProtocolUnreachable:
                case IPStatus.BadRoute:
                case IPStatus.BadDestination:
                    return true;
                case IPStatus.Unknown:
                case IPStatus.DestinationNetworkUnreachable:
                case IPStatus.DestinationHostUnreachable:
                default:
                    return false;
            }
        }
    }
}
