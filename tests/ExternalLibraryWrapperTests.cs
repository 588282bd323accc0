/*
 * Writes a one-context .ts file for this test assembly under the language folder that Message
 * reports, then formats translated, unfinished and missing texts. It finally switches to a
 * language without a file. The finally block resets the static language and marking settings and
 * deletes the folder, so other tests see the defaults.
 */
using System;
using System.IO;
using System.Reflection;
using MisaLix.ExternalLibraryWrapper;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class ExternalLibraryWrapperTests
    {
        [Fact]
        public void MessageFormatsAndTranslatesFromTsFile()
        {
            // The translation file goes where the wrapper looks: <Config>/Language/<language>/<module>.ts.
            Assembly me = typeof(ExternalLibraryWrapperTests).Assembly;
            string module = me.GetName().Name;
            Message.InitilizeMessage("zz");
            // A folder prefix on the module name is dropped; only the last part names the file.
            string file = Message.CurrentTranslationFilePath("x/" + module);
            Assert.EndsWith(Path.Combine("Config", "Language", "zz", module + ".ts"), file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><TS version=\"2.1\" language=\"zz\"><context><name>" + module +
                "</name><message><source>Hello {0}</source><translation>Hallo {0}</translation></message>" +
                "<message><source>Later</source><translation type=\"unfinished\">Bald</translation></message></context></TS>");
            try
            {
                Assert.Equal("Hallo Welt", Message.Format(me, "Hello {0}", "Welt"));
                // A translation marked unfinished is not used, so the source text comes back.
                Assert.Equal("Later", Message.Format(me, "Later"));
                Message.MarkMissingTranslations = true;
                // With marking on, an untranslated text is formatted and wrapped in # signs: "Bye
                // {0}" with 2 gives "#Bye 2#".
                Assert.Equal("#Bye 2#", Message.Format(me, "Bye {0}", 2));
                Message.Language = "fr";
                // fr has no file, so even Hello is untranslated.
                Assert.Equal("#Hello Welt#", Message.Format(me, "Hello {0}", "Welt"));
            }
            finally
            {
                Message.MarkMissingTranslations = false;
                Message.Language = "en";
                Directory.Delete(Path.GetDirectoryName(file), true);
            }
        }
    }
}
