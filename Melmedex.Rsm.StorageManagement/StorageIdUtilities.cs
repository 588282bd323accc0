/*
 * Builds and parses persistable storage ids made of the architecture name, a # and a platform
 * portion, so LocalNoCopy with no copy gives LocalNoCopy#no copy.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System;
    using System.Globalization;

    internal static class StorageIdUtilities
    {
        internal static string CreatePersistableId(StorageArchitecture architecture, string platformSpecificPortion)
        {
            string architecturePrefix = GetPersistableArchitecturePrefix(architecture);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", architecturePrefix, platformSpecificPortion);
        }

        internal static string GetPersistableArchitecturePrefix(StorageArchitecture architecture)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", architecture, EndOfArchitectureToken);
        }

        /// <summary>
        /// Returns the architecture named before the first #. A null or empty id throws
        /// ArgumentNullException; a missing # (index -1) or one at index 0 throws
        /// ArgumentException; a name that is not a StorageArchitecture member makes Enum.Parse
        /// throw.
        /// </summary>
        internal static StorageArchitecture PeekArchitecture(string persistableId)
        {
            if (string.IsNullOrEmpty(persistableId))
            {
                throw new ArgumentNullException("persistableId");
            }

            int posOfArchitectureEndToken = persistableId.IndexOf(EndOfArchitectureToken, StringComparison.Ordinal);

            if (posOfArchitectureEndToken <= 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid format : {0}", persistableId));
            }

            string architectureName = persistableId.Substring(0, posOfArchitectureEndToken);
            return (StorageArchitecture)Enum.Parse(typeof(StorageArchitecture), architectureName);
        }

        internal static string PlatformDependentId(string id)
        {
            // Returns everything after the first #; with no #, IndexOf gives -1, the start index
            // becomes 0 and the whole id comes back.
            return id.Substring(id.IndexOf(EndOfArchitectureToken, StringComparison.Ordinal) + 1);
        }

        internal const string EndOfArchitectureToken = "#";
    }
}
