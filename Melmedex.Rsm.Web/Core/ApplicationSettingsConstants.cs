namespace Melmedex.Rsm.Web.Core
{
    /// <summary>
    /// Keys for application settings. Renaming one breaks lookup of existing settings.
    /// </summary>
    static class ApplicationSettingsConstants
    {
        // Do not localize these strings - they are keys to configuration settings
        internal const string ObscureData = "ObscureData";
        /// <summary>
        /// Key naming the obscuring method setting.
        /// </summary>
        internal const string ObscureMethod = "ObscureMethod";
    }
}
