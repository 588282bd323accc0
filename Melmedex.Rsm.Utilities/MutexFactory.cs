using System;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Factory to create Mutex objects which are file based or not depending on the platform.
    /// </summary>
    public static class MutexFactory
    {
        /// <summary>
        /// Create a new Mutex instance.
        /// </summary>
        /// <param name="tryToOwnInitially">true if the calling thread should try to obtain ownership of the mutex; otherwise, false.</param>
        /// <param name="name">The name of the Mutex.</param>
        /// <param name="isOwnedInitially">true if the calling thread already owns the named system Mutex; otherwise, false.</param>
        public static IMutex CreateMutex(bool tryToOwnInitially, string name, out bool isOwnedInitially)
        {
            // A name is required because the mutex must be shared between processes by name.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("Mutex can not be created without a valid name.");
            }
            // The check ignores case and rejects names beginning with these words, since those are
            // Windows namespace prefixes for kernel object names.
            if (name.StartsWith("Local", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Global", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(SystemMessage.Format("Mutex name can not start with 'local' or 'global'. {0}", name));
            }

            // Windows uses the system mutex; every other platform uses the file based one.
            return CreateMutex(tryToOwnInitially, name, !PlatformHelper.IsOnWindows, out isOwnedInitially);
        }

        internal static IMutex CreateMutex(bool tryToOwnInitially, string name, bool useFileBasedImplementation, out bool isOwnedInitially)
        {
            // The system mutex implementation is refused on Unix, so it can only be chosen off
            // Unix.
            if (!useFileBasedImplementation && Environment.OSVersion.Platform==PlatformID.Unix)
            {
                throw new InvalidOperationException("Non file based Mutex implementation is not supported on Linux");
            }

            if (useFileBasedImplementation)
            {
                return new FileBasedMutex(tryToOwnInitially, name, out isOwnedInitially);
            }

            return new GlobalMutexWrapper(tryToOwnInitially, name, out isOwnedInitially);
        }
    }
}
