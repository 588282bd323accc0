using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // rsm.exe as started from bin/, with its settings file (MELMEDEX_RSM_APPSETTINGS_DIR/v<version>)
    // a copy of the shipped one whose configuration and password directories are in a temp folder.
    public class RsmConsoleTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "rsmconsole" + Guid.NewGuid().ToString("N"));
        private readonly string _settingsFile;

        public RsmConsoleTests()
        {
            string version = Directory.CreateDirectory(Path.Combine(_root, "settings", "v" + new VersionInfo().VersionString)).FullName;
            _settingsFile = Path.Combine(version, "MisaLix.AppSettings.config");
            File.WriteAllText(_settingsFile, ShippedSettings()
                .Replace("key=\"ConfigurationDirectory\" value=\"\"", "key=\"ConfigurationDirectory\" value=\"" + Path.Combine(_root, "cfg") + "\"")
                .Replace("key=\"ClientPasswordCachingDirectory\" value=\"\"", "key=\"ClientPasswordCachingDirectory\" value=\"" + Path.Combine(_root, "pw") + "\""));
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static string ShippedSettings()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Config", "MisaLix.AppSettings.config"));
        }

        // Runs rsm.exe; asUser runs it as "nobody" (as root) on a terminal (script), which the password prompt reads.
        private (int code, string output) Rsm(string args, bool asUser = false, string password = null)
        {
            string rsm = "\"mono '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rsm.exe") + "' " + args + "\"";
            ProcessStartInfo info = asUser
                ? new ProcessStartInfo(Environment.UserName == "root" ? "setpriv" : "script",
                    (Environment.UserName == "root" ? "--reuid=65534 --regid=65534 --clear-groups script " : "") + "-qec " + rsm + " /dev/null")
                : new ProcessStartInfo("sh", "-c " + rsm);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = info.RedirectStandardInput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["HOME"] = _root;
            info.EnvironmentVariables["MELMEDEX_RSM_APPSETTINGS_DIR"] = Path.Combine(_root, "settings");
            using (var process = Process.Start(info))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = "";
                if (password != null)
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Enter password:"))
                        output += line + "\n";
                    process.StandardInput.Write(password + "\r");
                    process.StandardInput.Flush();
                }
                output += process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        [Fact]
        public void ConfigCreatesAConfigurationWithAQueueListsShowsAndDeletesIt()
        {
            var created = Rsm("config create ARC -name mycluster -rq fast -p lin");
            Assert.Equal(0, created.code);
            Assert.Contains("fast [mycluster, Local]", created.output);
            Assert.Equal(0, Rsm("config create queue -n slow -cc mycluster -cq night").code);

            var list = Rsm("config list");
            Assert.Contains("slow [mycluster, night]", list.output);
            Assert.Contains("    mycluster", list.output);
            Assert.Contains("<type>ARC</type>", Rsm("config list -cc mycluster").output);

            Assert.Equal(0, Rsm("config delete -rq slow").code);
            Assert.Equal(0, Rsm("config delete -rq fast -cc mycluster").code);
            list = Rsm("config list");
            Assert.DoesNotContain("mycluster", list.output);
            Assert.Contains("Local [localhost, local]", list.output);
        }

        [Fact]
        public void AppSettingsGetsAndSetsASettingInTheFile()
        {
            Assert.Contains("9160", Rsm("appsettings get LauncherService Port").output.Split('\n').Select(line => line.Trim()));
            Assert.Equal(0, Rsm("appsettings set LauncherService Port 9260").code);
            Assert.Contains("<add key=\"Port\" value=\"9260\" />", File.ReadAllText(_settingsFile));
            Assert.True(File.Exists(_settingsFile + ".original"));

            var unknown = Rsm("appsettings get LauncherService NoSuchSetting");
            Assert.Equal(1, unknown.code);
            Assert.Contains("could not be found", unknown.output);
        }

        [Fact]
        public void CredsCachesAPasswordForAConfigurationListsAndClearsIt()
        {
            // Administrator accounts (root) may not cache passwords: the commands run as nobody.
            Directory.CreateDirectory(Path.Combine(_root, "pw"));
            Process.Start("chmod", "-R a+rwX \"" + _root + "\"").WaitForExit();
            var cached = Rsm("creds cache -rq Local", true, "secret");
            Assert.Equal(0, cached.code);
            Assert.Single(Directory.GetFiles(Path.Combine(_root, "pw")));

            var list = Rsm("creds list", true);
            Assert.Contains("resolve to these destinations:", list.output);
            Assert.Contains("    localhost", list.output);

            Assert.Equal(0, Rsm("creds clear -a " + (Environment.UserName == "root" ? "nobody" : Environment.UserName), true).code);
            Assert.Contains("No credentials cached.", Rsm("creds list", true).output);
        }

        [Fact]
        public void MigrationCopiesChangedSettingsFromTheOlderSettingsFile()
        {
            // Version 180 keeps its settings file in the override folder itself, not in v180/.
            File.WriteAllText(Path.Combine(_root, "settings", "MisaLix.AppSettings.config"), File.ReadAllText(_settingsFile)
                .Replace("key=\"Port\" value=\"9160\"", "key=\"Port\" value=\"9460\""));
            var migrated = Rsm("migration settings -v180 -silent");
            Assert.Equal(0, migrated.code);
            Assert.Contains("1 settings to migrate.", migrated.output);
            Assert.Contains("<add key=\"Port\" value=\"9460\" />", File.ReadAllText(_settingsFile));
        }

        [Fact]
        public void BadArgumentsPrintTheReasonAndUsageAndReturnOne()
        {
            var unknown = Rsm("-bogus");
            Assert.Equal(1, unknown.code);
            Assert.Contains("Usage: rsm.exe xmlrpc|config|appsettings|creds|migration", unknown.output);

            var noQueue = Rsm("config create LSF -name lsf -p lin");
            Assert.Equal(1, noQueue.code);
            Assert.Contains("Cluster Queue not provided", noQueue.output);

            Assert.Contains("Version option must be specified.", Rsm("migration settings").output);
        }
    }
}
