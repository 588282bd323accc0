/*
 * Sets the console language and output encoding from the caller's flag and two boolean settings.
 * The language is forced to en-us unless useUtf8Encoding or EnableRsmLocale is true, and output
 * becomes UTF-8 when useUtf8Encoding or EnableUTF8Encoding is true. With all three false, only the
 * language changes.
 */
using System;
using System.Text;

namespace Melmedex.Rsm.Utilities
{
    public class ConsoleHelper
    {
        public static void OverrideDisplayLanguageBasedOnSettings(bool useUtf8Encoding)
        {
            var rsmLocaleEnabled = ApplicationConfiguration.AppSettingsConfiguration.
                       MelvirenConfigSettings.Get<bool>("EnableRsmLocale");
            
            var utf8LocaleEnabled = ApplicationConfiguration.AppSettingsConfiguration.
                       MelvirenConfigSettings.Get<bool>("EnableUTF8Encoding");

            if (!useUtf8Encoding && !rsmLocaleEnabled)
            {
                Locale.Message.SetLanguage("en-us");
            }
            
            if (useUtf8Encoding || utf8LocaleEnabled)
            {
                Console.OutputEncoding = Encoding.UTF8;
            }
        }
    }
}
