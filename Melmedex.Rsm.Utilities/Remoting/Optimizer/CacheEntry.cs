/*
 * Holds one cached remote object together with the port it was reached on and two times: when it
 * was last used and when it was last validated. DateTime.MinValue in either time means that event
 * has not happened yet, and constructors that omit a time fill it in that way. Update replaces the
 * object, records the given validation time and stamps the access time in one call.
 */
using System;

namespace Melmedex.Rsm.Utilities.Remoting.Optimizer
{
    internal class CacheEntry
    {
        private object _remoteObject;
        private DateTime _lastAccessedTime;
        private DateTime _lastValidated;
        private int _port;

        internal CacheEntry(object remoteObject, int port, DateTime lastAccessedTime, DateTime lastValidated)
        {
            _remoteObject = remoteObject;
            _lastAccessedTime = lastAccessedTime;
            _lastValidated = lastValidated;
            _port = port;
        }

        internal CacheEntry(object remoteObject, int port, DateTime lastAccessedTime)
            : this(remoteObject, port, lastAccessedTime, DateTime.MinValue)
        {
        }

        internal CacheEntry(object remoteObject, int port)
            : this(remoteObject, port, DateTime.MinValue, DateTime.MinValue)
        {
        }

        internal DateTime LastValidated
        {
            get
            {
                return _lastValidated;
            }
        }

        internal DateTime LastAccess
        {
            get
            {
                return _lastAccessedTime;
            }
        }

        internal object RemoteObject
        {
            get
            {
                return _remoteObject;
            }
        }

        internal int Port
        {
            get
            {
                return _port;
            }
        }

        internal void UpdateValidation(DateTime timestamp)
        {
            _lastValidated = timestamp;
        }

        internal void UpdateAccess()
        {
            // Uses the local clock, so LastAccess should be compared with DateTime.Now rather than
            // with UTC times.
            _lastAccessedTime = DateTime.Now;
        }

        internal void Update(object remoteObject, DateTime lastValidated)
        {
            _remoteObject = remoteObject;
            UpdateValidation(lastValidated);
            UpdateAccess();
        }
    }
}
