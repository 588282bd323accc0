using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Defines the platform codes that can be used in the commands.xml file.
    /// </summary>
    public sealed class Platforms
    {
        /// <summary>
        /// Platform code for 64 bit Windows
        /// </summary>
        public const string Windows64 = "winx64";
        /// <summary>
        /// Platform code for 64 bit Linux
        /// </summary>
        public const string Linux64 = "linx64";

        /// <summary>
        /// The private constructor means this type is used only through its constants and static
        /// properties.
        /// </summary>
        private Platforms() { }

        public static IEnumerable<string> Empty
        {
            get { return new string[]{}; }
        }

        public static IEnumerable<string> AllWindows
        {
            get { return new string[]{Windows64}; }
        }

        public static IEnumerable<string> AllLinux
        {
            get { return new string[]{Linux64}; }
        }

        public static IEnumerable<string> AllPlatforms
        {
            // The order is Windows first, then Linux, and it is kept in the joined platform
            // attribute, for example "winx64|linx64".
            get { return new string[]{Windows64, Linux64}; }
        }
    }
}
