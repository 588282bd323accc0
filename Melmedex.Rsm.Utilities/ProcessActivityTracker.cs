/*
 * Tracks when activity was last reported and whether the process has been idle longer than a
 * configurable timeout. Touch stamps the current time, and IsActive compares that stamp with the
 * timeout under the same lock.
 */
using System;

namespace Melmedex.Rsm.Utilities
{
    public static class ProcessActivityTracker
    {
        private static readonly object SyncRoot = new object();

        private static TimeSpan _idleTimeout =
            TimeSpan.FromMinutes(ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<double>("IdleTimeoutMinutes"));

        private static DateTime _lastActivity = DateTime.Now;

        public static void Touch()
        {
            lock (SyncRoot)
            {
                _lastActivity = DateTime.Now;
            }
        }

        public static TimeSpan IdleTimeout
        {
            get => _idleTimeout;
            set => _idleTimeout = value;
        }

        public static bool IsActive
        {
            get
            {
                lock (SyncRoot)
                {
                    // The comparison is strict: with a 30-minute timeout, a touch 29 minutes ago
                    // gives true, and one exactly 30 minutes ago gives false.
                    return (DateTime.Now - _lastActivity < _idleTimeout);
                }
            }
        }
    }
}
