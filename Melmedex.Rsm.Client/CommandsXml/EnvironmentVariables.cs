using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Defines commonly used predefined environment variables.
    /// </summary>
    internal sealed class EnvironmentVariables
    {
        /// <summary>
        /// A shared empty array; being zero-length, it cannot be altered through the shared
        /// reference.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Empty = new KeyValuePair<string, string>[] {};
    }
}
