using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class RSMConfigureTests
    {
        [Fact]
        public void InstallRunSetsPortsAndGeneratesLauncherScript()
        {
            // A temporary install: bin/ with the program, Config/ a copy of the shipped one.
            string root = Path.Combine(Path.GetTempPath(), "rsmconfigure" + Guid.NewGuid().ToString("N"));
            string bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
            string from = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var name in new[] { "Melviren.Deployment.RSMConfigure.exe", "Melmedex.Rsm.Utilities.dll",
                "Melmedex.Rsm.GeneralUtilities.dll", "MisaLix.ExternalLibraryWrapper.dll", "Melviren.Localization.dll",
                "Interop.IWshRuntimeLibrary.dll" })
            {
                File.Copy(Path.Combine(from, name), Path.Combine(bin, name));
            }
            string config = Path.Combine(root, "Config");
            string shipped = Path.Combine(from, "..", "..", "Config");
            foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string target = config + file.Substring(shipped.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Process.Start("chmod", "+x \"" + Path.Combine(config, "tools", "linux", "generate_service_script") + "\"").WaitForExit();
            try
            {
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "Melviren.Deployment.RSMConfigure.exe") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = bin
                };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables.Remove("MELMEDEX_RSM_APPSETTINGS_DIR");
                string output;
                using (var process = Process.Start(info))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }

                string script = Path.Combine(config, "tools", "linux", "rsmlauncher");
                Assert.Contains("Generated " + script, output);
                Assert.Contains(Path.Combine(bin, "MisaLix.Launcher.exe"), File.ReadAllText(script));

                // Each port is a prefix put before the same service version string.
                var settings = XDocument.Load(Path.Combine(config, "MisaLix.AppSettings.config")).Descendants("add")
                    .ToLookup(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
                string version = settings["Port"].Single().Substring(1);
                Assert.Equal("10" + version, settings["LauncherXmlRpcPort"].Single());
                Assert.Equal("13" + version, settings["NodeCommunicationPort"].Single());
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
