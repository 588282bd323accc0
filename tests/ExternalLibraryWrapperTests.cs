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
            // No Config folder lies near the build output, so the fallback root variable names a temp tree.
            Assembly me = typeof(ExternalLibraryWrapperTests).Assembly;
            string module = me.GetName().Name;
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string file = Path.Combine(root, "RSM", "Config", "Language", "de", module + ".ts");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><TS version=\"2.1\" language=\"de\"><context><name>" + module +
                "</name><message><source>Hello {0}</source><translation>Hallo {0}</translation></message>" +
                "<message><source>Later</source><translation type=\"unfinished\">Bald</translation></message></context></TS>");
            Environment.SetEnvironmentVariable("AWP_ROOTDV_DEV", root);
            try
            {
                Message.InitilizeMessage("de");
                Assert.Equal(file, Message.CurrentTranslationFilePath("x/" + module));
                Assert.Equal("Hallo Welt", Message.Format(me, "Hello {0}", "Welt"));
                Assert.Equal("Later", Message.Format(me, "Later"));
                Message.MarkMissingTranslations = true;
                Assert.Equal("#Bye 2#", Message.Format(me, "Bye {0}", 2));
                Message.Language = "fr";
                Assert.Equal("#Hello Welt#", Message.Format(me, "Hello {0}", "Welt"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWP_ROOTDV_DEV", null);
                Directory.Delete(root, true);
            }
        }
    }
}
