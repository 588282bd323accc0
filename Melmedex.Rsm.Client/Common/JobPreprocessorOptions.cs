/*
 * Holds the two settings that steer job preprocessing: the SEC conversion mode handed to SEC
 * preprocessing, and whether file definitions are merged from a job template. Both values are
 * fixed at construction.
 */
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Sec;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Common
{
    internal class JobPreprocessorOptions
    {
        private readonly SecConversionMode _secConversionMode;
        private readonly bool _loadFileDefinitionsFromTemplateFile;

        internal JobPreprocessorOptions(SecConversionMode secConversionMode, bool loadFileDefinitionsFromTemplateFile)
        {
            _secConversionMode = secConversionMode;
            _loadFileDefinitionsFromTemplateFile = loadFileDefinitionsFromTemplateFile;
        }

        /// <summary>
        /// Reads SecConversionMode from the client application settings at each construction and
        /// always enables template loading.
        /// </summary>
        internal JobPreprocessorOptions()
            : this(ApplicationConfiguration.AppSettingsConfiguration.ClientSettings.Get<SecConversionMode>("SecConversionMode"), true)
        {
        }

        internal SecConversionMode SecConversionMode
        {
            get { return _secConversionMode; }
        }

        internal bool LoadFileDefinitionsFromTemplateFile
        {
            get { return _loadFileDefinitionsFromTemplateFile; }
        }
    }
}
