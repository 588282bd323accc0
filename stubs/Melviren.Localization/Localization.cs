// Stand-in for the maker's Melviren.Localization library, which no registry serves: a small
// working replacement with only the members that MisaLix.ExternalLibraryWrapper calls. It reads
// translation files in the Qt Linguist ".ts" XML layout (TS/context/name, message/source,
// translation) and looks messages up by the calling assembly's name as the context.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Melviren.Localization
{
    /// <summary>Tells where the translation file of a module or module set lies.</summary>
    public interface ITranslationHelper
    {
        string GetTranslationFilePath(string module, string languageCode);
        string GetTranslationSetFilePath(string moduleSet, string languageCode);
    }

    /// <summary>Keeps the loaded translations: context (module) to source text to translated text.</summary>
    public class TranslationProvider
    {
        private readonly Dictionary<string, Dictionary<string, string>> _contexts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>Reads a .ts file; messages outside a named context go to the module's context.</summary>
        public void Load(string path, string defaultContext)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            lock (_contexts)
            {
                foreach (XmlNode message in doc.SelectNodes("//message"))
                {
                    XmlNode name = message.ParentNode?.SelectSingleNode("name");
                    string context = string.IsNullOrEmpty(name?.InnerText) ? defaultContext : name.InnerText;
                    string source = message.SelectSingleNode("source")?.InnerText;
                    XmlNode translation = message.SelectSingleNode("translation");
                    if (source == null || translation == null || translation.InnerText.Length == 0 ||
                        translation.Attributes?["type"]?.Value == "unfinished")
                    {
                        continue;
                    }
                    if (!_contexts.TryGetValue(context, out var entries))
                    {
                        _contexts[context] = entries = new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    entries[source] = translation.InnerText;
                }
            }
        }

        public bool TryTranslate(string context, string source, out string translation)
        {
            lock (_contexts)
            {
                translation = null;
                return _contexts.TryGetValue(context, out var entries) && entries.TryGetValue(source, out translation);
            }
        }

        public void Clear()
        {
            lock (_contexts)
            {
                _contexts.Clear();
            }
        }
    }

    /// <summary>Formats messages in the current language, translating them where a file has them.</summary>
    public class MessageObj
    {
        private readonly ITranslationHelper _helper;
        private readonly List<string> _modules = new List<string>();
        private TranslationProvider _provider = new TranslationProvider();
        private string _language;

        public MessageObj(string language, ITranslationHelper helper)
        {
            _language = language;
            _helper = helper;
        }

        /// <summary>When set, a message with no translation is shown between '#' marks.</summary>
        public bool MarkMissingTranslations { get; set; }

        public void SetTranslationProvider(TranslationProvider provider)
        {
            _provider = provider;
        }

        /// <summary>Changes the language and reads again the modules read so far.</summary>
        public void SetLanguage(string language)
        {
            _language = language;
            _provider.Clear();
            foreach (string module in _modules.ToArray())
            {
                Read(_helper.GetTranslationFilePath(module, language), module);
            }
        }

        /// <summary>Reads a module's file; a missing file leaves its messages as written.</summary>
        public void ReadModuleTranslations(string moduleName)
        {
            if (!_modules.Contains(moduleName))
            {
                _modules.Add(moduleName);
            }
            Read(_helper.GetTranslationFilePath(moduleName, _language), moduleName);
        }

        public void ReadModuleSetTranslationsIfExisting(string moduleSetName, bool inBackground)
        {
            string path = _helper.GetTranslationSetFilePath(moduleSetName, _language);
            Read(path, moduleSetName);
        }

        public string FormatWithContext(Assembly context, string message, params object[] arguments)
        {
            string text = message;
            if (message != null && !_provider.TryTranslate(context.GetName().Name, message, out text))
            {
                text = MarkMissingTranslations ? "#" + message + "#" : message;
            }
            return arguments == null || arguments.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, arguments);
        }

        private void Read(string path, string module)
        {
            if (path != null && File.Exists(path))
            {
                _provider.Load(path, module);
            }
        }
    }
}
