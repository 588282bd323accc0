namespace Melmedex.Rsm.GeneralUtilities.FileSystem
{
    /// <summary>Provides access to information about mapped drives (Windows only).</summary>
    public class MappedDriveInfo
    {
        /// <summary>Initializes a new instance of the <see cref="MappedDriveInfo"/> class.</summary>
        /// <param name="driveLetter">The drive letter for this mapped drive (include the colon).</param>
        /// <param name="uncPath">The UNC path the drive letter is mapped to.</param>
        public MappedDriveInfo(string driveLetter, string uncPath)
        {
            this.DriveLetter = driveLetter;
            this.UncPath = uncPath;
        }

        /// <summary>Gets the drive letter for this mapped drive (including the colon).</summary>
        public string DriveLetter { get; private set; }

        /// <summary>Gets the UNC path this drive letter is mapped to.</summary>
        public string UncPath { get; private set; }

        /// <summary>Determines whether this instance is equal to another <see cref="MappedDriveInfo"/> instance.</summary>
        /// <param name="obj">The object to compare to this instance.</param>
        /// <returns>true if the instances refer to the same drive letter and UNC path; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            MappedDriveInfo other = obj as MappedDriveInfo;

            if (other == null)
            {
                return false;
            }

            // Ordinal, case-sensitive comparison: "z:" and "Z:" are different drives.
            return this.DriveLetter == other.DriveLetter
                && this.UncPath == other.UncPath;
        }

        /// <summary>Returns the hash code of this instance.</summary>
        public override int GetHashCode()
        {
            // Throws if either value is null, though Equals accepts nulls.
            return this.DriveLetter.GetHashCode() ^ this.UncPath.GetHashCode();
        }
    }
}
