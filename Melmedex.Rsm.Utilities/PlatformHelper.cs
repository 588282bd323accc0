/*
 * Reports which operating system and runtime the process runs on and maps that to a command
 * platform. Any platform other than Unix or MacOSX counts as Windows. GetRsmPlatforms pairs the
 * three fixed environment variable names, by index, with per-platform values. The machine's fully
 * qualified name comes from DNS and falls back to the short host name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;

namespace Melmedex.Rsm.Utilities
{
    public static class PlatformHelper
    {
        public static readonly ReadOnlyCollection<string> RsmPlatformEnvironmentVariables;

        static PlatformHelper()
        {
            // The order of these names matters, because GetRsmPlatforms reads them by index 0, 1
            // and 2.
            RsmPlatformEnvironmentVariables = new List<string> { "RSM_PLATFORM1", "RSM_PLATFORM2", "RSM_PLATFORM3" }.AsReadOnly();
        }

        /// <summary>
        /// Mono is detected by whether the runtime can load the type "Mono.Runtime"; no version
        /// check is made.
        /// </summary>
        public static bool IsOnMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Windows is decided by exclusion: for example, Win32NT gives true, while Unix or MacOSX
        /// gives false.
        /// </summary>
        public static bool IsOnWindows => Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX;

        /// <summary>
        /// Uses the same test as IsOnWindows, so every non-Windows platform, including macOS, maps
        /// to Linux_x86_64.
        /// </summary>
        public static CommandPlatform GetCurrentCommandPlatform => IsOnWindows ? CommandPlatform.Win64 : CommandPlatform.Linux_x86_64;

        /// <summary>
        /// Will return the computer's FQDN
        /// </summary>
        public static string GetFullQualifiedMachineName()
        {
            var hostName = Dns.GetHostName();
            try
            {
                var entry = Dns.GetHostEntry(hostName);
                // A null entry and a thrown lookup both fall back to the plain host name, so the
                // caller always receives a name.
                return entry == null ? hostName : entry.HostName;
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("Failed to get GetFullQualifiedMachineName:{0}", ex.Message));
                LogService.Log(LogLevel.ERROR, ex.StackTrace);
                return hostName;
            }
        }

        /// <summary>
        /// Return corresponding platform environment variables.
        /// Throw ArgumentException if the passed in enum is not processed.
        /// </summary>
        public static ReadOnlyCollection<KeyValuePair<string, string>> GetRsmPlatforms(CommandPlatform platform)
        {
            switch (platform)
            {
                case CommandPlatform.Win64:
                    return new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>(RsmPlatformEnvironmentVariables[0],"Win64"),
                        new KeyValuePair<string, string>(RsmPlatformEnvironmentVariables[1],"winx64"),
                        new KeyValuePair<string, string>(RsmPlatformEnvironmentVariables[2],"winx64")
                    }.AsReadOnly();
                case CommandPlatform.Linux_x86_64:
                    return new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>(RsmPlatformEnvironmentVariables[0],"Linux64"),
                        new KeyValuePair<string, string>(RsmPlatformEnvironmentVariables[1],"linx64"),
                        new KeyValuePair<string, string>(RsmPlatformEnvironmentVariables[2],"linux64")
                    }.AsReadOnly();
            }
            // Reached for any CommandPlatform value other than Win64 and Linux_x86_64.
            throw new ArgumentException(Locale.Message.Format("Unsupported Platform"));
        }

        /// <summary>
        /// Repeats the platform test of GetCurrentCommandPlatform inline, so both properties give
        /// the same result.
        /// </summary>
        public static CommandPlatform CurrentCommandPlatform => Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX ? CommandPlatform.Win64 : CommandPlatform.Linux_x86_64;
    }
}
