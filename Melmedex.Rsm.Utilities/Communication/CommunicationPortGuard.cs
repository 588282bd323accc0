using System;
using System.Collections.Generic;
using System.Threading;

namespace Melmedex.Rsm.Utilities.Communication
{
    /// <summary>
    /// Protects against rapid port progression in rapid-fire environments
    /// that can cause the OS to be unable to assign a port for TCP connection
    /// But also ensure that we can still submit multiple jobs in parallel if ports are available.
    /// </summary>                   
    public static class CommunicationPortGuard
    {
        private static readonly object LockObject;
        private static readonly Dictionary<int, Tuple<object, ManualResetEvent>> PortLocks;
        static CommunicationPortGuard()
        {
            LockObject = new object();
            PortLocks = new Dictionary<int, Tuple<object, ManualResetEvent>>();
        }

        /// <summary>
        /// Wait until the port is not in use anymore. 
        /// </summary>
        public static void ObtainPortLock(int portNumber)
        {
            Tuple<object, ManualResetEvent> entry;
            lock (LockObject)
            {
                // The first caller for a port only registers it and does not wait; each later
                // caller blocks until ReleasePortLock is called.
                if (!PortLocks.ContainsKey(portNumber))
                {
                    PortLocks.Add(portNumber, new Tuple<object, ManualResetEvent>(new object(), new ManualResetEvent(false)));
                    return; // if there can't be a collision, we're good.
                }
                entry = PortLocks[portNumber];
            }

            // The per-port object admits one waiter at a time, and the event is reset right after
            // the wake so each release frees exactly one caller.
            lock (entry.Item1)
            {
                entry.Item2.WaitOne();
                entry.Item2.Reset();   //only one collision at a time 
            }
        }


        /// <summary>
        /// Releases the port lock, allowing a new client to use it
        /// </summary>
        public static void ReleasePortLock(int portNumber)
        {
            // Read under LockObject, so it cannot run while ObtainPortLock is adding an entry. A
            // release for a port that was never obtained throws.
            lock (LockObject)
            {
                if(PortLocks.ContainsKey(portNumber))
                    PortLocks[portNumber].Item2.Set();
                else
                {
                    throw new InvalidOperationException("Cannot release a port lock that doesn't exist!");
                }
            }
        }
    }
}
