using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class RSMConfigureTests
    {
        // A temporary install (bin/ a copy of the build output, Config/ of the shipped one): RSMConfigure sets the ports
        // and generates rsmlauncher; -launcher installs it as a boot service (as root; else the script starts it) and the
        // launcher answers on its XML-RPC port; RSMUnconfigure -launcher stops it and removes the boot service.
        [Fact]
        public void ConfiguresStartsAndRemovesTheLauncherService()
        {
            string root = Path.Combine(Path.GetTempPath(), "rsmconfigure" + Guid.NewGuid().ToString("N"));
            string bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
            string from = AppDomain.CurrentDomain.BaseDirectory;
            // Only the top-level build files are copied, so the programs run from bin exactly as
            // in an install.
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            string config = Path.Combine(root, "Config");
            string shipped = Path.Combine(from, "..", "..", "Config");
            foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                // The substring keeps its leading separator, so the relative layout is preserved:
                // <shipped>/tools/linux/x becomes <root>/Config/tools/linux/x.
                string target = config + file.Substring(shipped.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string tools = Path.Combine(config, "tools", "linux");
            // The glob sits outside the quotes so the shell expands it; only the folder name is
            // quoted.
            Process.Start("sh", "-c \"chmod +x '" + tools + "'/*\"").WaitForExit();
            string Run(string program, string args)
            {
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, program) + "\" " + args)
                    { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = bin };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                // With the override removed, the programs use the copied Config instead of a
                // settings folder inherited from the environment.
                info.EnvironmentVariables.Remove("MELMEDEX_RSM_APPSETTINGS_DIR");
                using (var process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                    return output;
                }
            }
            try
            {
                string script = Path.Combine(tools, "rsmlauncher");
                Assert.Contains("Generated " + script, Run("Melviren.Deployment.RSMConfigure.exe", ""));
                Assert.Contains(Path.Combine(bin, "MisaLix.Launcher.exe"), File.ReadAllText(script));

                // Each port is a prefix put before the same service version string.
                var settings = XDocument.Load(Path.Combine(config, "MisaLix.AppSettings.config")).Descendants("add")
                    .ToLookup(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
                // The first character of Port is dropped; for example, Port 9160 gives 160, so
                // LauncherXmlRpcPort must be 10160 and NodeCommunicationPort 13160.
                string version = settings["Port"].Single().Substring(1);
                Assert.Equal("10" + version, settings["LauncherXmlRpcPort"].Single());
                Assert.Equal("13" + version, settings["NodeCommunicationPort"].Single());

                int xmlRpcPort = int.Parse(settings["LauncherXmlRpcPort"].Single());
                // Only root can install the boot service; other accounts start the launcher
                // through the generated script.
                if (Environment.UserName == "root")
                    Assert.Contains("Installed and started rsmlauncher", Run("Melviren.Deployment.RSMConfigure.exe", "-launcher"));
                else
                    Process.Start(new ProcessStartInfo(script, "start") { UseShellExecute = false }).WaitForExit();
                // Waits up to 150 × 200 ms = 30 s for the launcher to listen.
                for (int i = 0; i < 150 && !LauncherTests.Listening(xmlRpcPort); i++) Thread.Sleep(200);
                Assert.Equal(ServiceCallOutcome.Success,
                    Serializer.DeserializeWebResult(LauncherTests.LauncherClient(xmlRpcPort).GetRsmVersion()).Outcome);

                Run("Melviren.Deployment.RSMUnconfigure.exe", "-launcher");
                // This also holds for a non-root run, where the file was never created.
                Assert.False(File.Exists("/etc/init.d/rsmlauncher"));
                // Waits up to 50 × 200 ms = 10 s for the port to close.
                for (int i = 0; i < 50 && LauncherTests.Listening(xmlRpcPort); i++) Thread.Sleep(200);
                Assert.False(LauncherTests.Listening(xmlRpcPort));
            }
            finally
            {
                // This runs even after a failure, so no launcher or boot service from this
                // temporary install stays behind.
                Process.Start(new ProcessStartInfo(Path.Combine(tools, "uninstall_daemon"), "-launcher") { UseShellExecute = false }).WaitForExit();
                Directory.Delete(root, true);
            }
        }
    }
}
