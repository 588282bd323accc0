/*
 * Maps a module and a language code to its translation file under the configuration folder found
 * near the running assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Melviren.Localization;
using Melmedex.Rsm.GeneralUtilities.FileSystem;

namespace MisaLix.ExternalLibraryWrapper
{
    class TranslationHelper : Melviren.Localization.ITranslationHelper
    {
        private const string TranslationFileExtension = ".ts";
        public string GetTranslationFilePath(string module, string languageCode)
        {
			string config = DirectoryLocator.LocateConfigFolder(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 4);
			// An empty or whitespace-only result counts as not found, so the fallback search runs;
			// if that also fails, the lookup throws instead of returning a path.
			if (String.IsNullOrWhiteSpace(config))
			{
				config = DirectoryLocator.FindConfigDirectoryToFallbackOn(null);
			}
			if (string.IsNullOrWhiteSpace(config))
			{
				throw new FileNotFoundException("Could not find Rsm Config Folder from " + Assembly.GetExecutingAssembly().Location);
			}

            // Only the last path segment is kept, so module Plugins/Foo with language de gives
            // config/Language/de/Foo.ts.
            string moduleName = Path.GetFileName(module);
            return Path.Combine(config, "Language", languageCode, moduleName + TranslationFileExtension);
        }

        public string GetTranslationSetFilePath(string moduleSet, string languageCode)
        {
            throw new NotImplementedException("The method GetTranslationSetFilePath must be inherited but we never use it currently");
        }
    }
}
