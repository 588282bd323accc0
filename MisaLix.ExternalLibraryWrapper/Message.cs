/*
 * Holds one process-wide message translator that InitilizeMessage must build before use. The
 * Language and MarkMissingTranslations properties pass straight through to it. Format names the
 * module by its calling assembly, has TranslationFile read that module's translations once, and
 * then formats with the assembly as context.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Melviren.Localization;

namespace MisaLix.ExternalLibraryWrapper
{
    public static class Message
    {
        /// <summary>
        /// Stays null until InitilizeMessage runs, so the Language setter, MarkMissingTranslations,
        /// Format and the Read methods throw if they are called before it.
        /// </summary>
        private static MessageObj _messageTranslator = null;
        private static TranslationHelper _translationHelper = null;
        private static string _currentLanguage = null;
        /// <summary>
        /// Setting the language also switches the translator, which keeps the cached code used by
        /// CurrentTranslationFilePath in step.
        /// </summary>
        public static string Language
        {
            get { return _currentLanguage; }
            set
            {
                _currentLanguage = value;
                _messageTranslator.SetLanguage(value);
            }
        }

        public static bool MarkMissingTranslations
        {
            get => _messageTranslator.MarkMissingTranslations;
            set => _messageTranslator.MarkMissingTranslations = value;
        }

        public static void InitilizeMessage(string language)
        {
            _currentLanguage = language;
            _translationHelper = new TranslationHelper();
            _messageTranslator = new MessageObj(language, _translationHelper);
            _messageTranslator.SetTranslationProvider(new TranslationProvider());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Format(string message, params object[] arguments)
        {
            // NoInlining keeps this frame real, so GetCallingAssembly reports the assembly that
            // called Format, not one it was inlined into.
            return Format(Assembly.GetCallingAssembly(), message, arguments);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format(Assembly callingAssembly, string message, params object[] arguments)
        {
            string moduleName = callingAssembly.GetName().Name; // We shouldn't use GetExecutingAssembly as this may be called from within an inlined function, so the assembly will not point at the correct module
            // Translations are read only on the first Format from a module; on later calls
            // TranslationFile's seen check returns at once.
            TranslationFile.LoadTranslation(moduleName);
            return _messageTranslator.FormatWithContext(callingAssembly, message, arguments);
        }

        internal static void ReadModuleTranslations(string moduleName)
        {
            _messageTranslator.ReadModuleTranslations(moduleName);
        }

        internal static void ReadModuleSetTranslationsIfExisting(string moduleSetName, bool inBackground)
        {
            _messageTranslator.ReadModuleSetTranslationsIfExisting(moduleSetName, inBackground);
        }

        /// <summary>
        /// Expect translation file to be at dir/languageCode/module where dir is determined
        /// by where the code is
        /// </summary>
        public static string CurrentTranslationFilePath(string module)
        {
            return _translationHelper.GetTranslationFilePath(module, _currentLanguage);
        }
    }
}
