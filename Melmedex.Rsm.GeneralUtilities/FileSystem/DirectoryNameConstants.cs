namespace Melmedex.Rsm.GeneralUtilities.FileSystem
{
    /// <summary>
    /// Provides constants used to name directories. Note that the Rsm* directories are defined in 
    /// <see cref="Directories"/>, since they are also used in things like cleanup and shutdown configuration
    /// </summary>
    public static class DirectoryNameConstants
    {
        /// <summary>
        /// This folder is created in %CommonProg%\Melmedex\vXXX\RSM when running RsmConfig config add -language
        /// </summary>
        public const string Language = "Language";

        /// <summary>
        /// This folder is created in %CommonProg%\Melmedex\vXXX\RSM when running RsmConfig config
        /// </summary>
        public const string ConfigurationRoot = "Config";
    }
}
