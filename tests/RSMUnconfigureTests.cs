using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class RSMUnconfigureTests
    {
        // An install laid out in a temporary folder: bin holds the program, Config the settings and the
        // RSM scripts (tools/linux), ARC/tools/linx64 the cluster scripts. Each script prints its name and arguments.
        [Fact]
        public void RemovesOnlyTheChosenDaemonThroughItsScript()
        {
            string root = Path.Combine(Path.GetTempPath(), "rsmunconfig" + Guid.NewGuid().ToString("N"));
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "bin"));
                // Only the program and these assemblies are placed in bin, next to it.
                foreach (var file in new[] { "Melviren.Deployment.RSMUnconfigure.exe", "Melmedex.Rsm.Utilities.dll",
                    "Melmedex.Rsm.GeneralUtilities.dll", "MisaLix.ExternalLibraryWrapper.dll", "Melviren.Localization.dll" })
                {
                    File.Copy(Path.Combine(baseDir, file), Path.Combine(root, "bin", file));
                }
                Directory.CreateDirectory(Path.Combine(root, "Config"));
                File.Copy(Path.Combine(baseDir, "..", "..", "Config", "MisaLix.AppSettings.config"),
                    Path.Combine(root, "Config", "MisaLix.AppSettings.config"));
                foreach (var script in new[] { "Config/tools/linux/uninstall_daemon", "Config/tools/linux/rsmlauncher",
                    "ARC/tools/linx64/uninstall_daemon", "ARC/tools/linx64/arcnode" })
                {
                    string path = Path.Combine(root, script);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Each script prints its own name, its arguments and its working folder, so
                    // the output shows which script ran, with what, and where.
                    File.WriteAllText(path, "#!/bin/sh\necho \"ran $(basename $0) $@ in $(pwd)\"\n");
                    Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
                }

                // Only -arcnode is passed; the check below also requires that no launcher script
                // ran.
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "bin", "Melviren.Deployment.RSMUnconfigure.exe") + "\" -arcnode")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // With the override removed, the program reads root/Config.
                info.EnvironmentVariables.Remove("MELMEDEX_RSM_APPSETTINGS_DIR");
                using (var process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    Assert.Equal(0, process.ExitCode);
                    Assert.Contains("Unconfiguring RSM...", output);
                    // An administrator (uid 0) removes the daemon; anyone else only stops it.
                    string arcTools = Path.GetFullPath(Path.Combine(root, "ARC", "tools", "linx64"));
                    // Which script line is expected depends on whether the tool reported an
                    // administrator account.
                    Assert.Contains(output.Contains("User has Administrator")
                        ? "ran uninstall_daemon -arcnode in " + arcTools
                        : "ran arcnode stop in " + arcTools, output);
                    Assert.DoesNotContain("launcher", output);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
