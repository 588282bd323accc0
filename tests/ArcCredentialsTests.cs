using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // An account other than the master's: master and node run as root (as their daemons do), a new
    // account with a password (removed afterwards) caches it with ARC/tools/linx64/arccredentials and
    // submits; the node logs it on (sudo -u <user> su <user>) for its job and for arclaunch's sub job.
    public class ArcCredentialsTests
    {
        private static readonly string Arc = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "ARC"));

        [Fact]
        public void AccountCachesItsPasswordAndItsJobLaunchesASubJobAsThatAccount()
        {
            if (Environment.UserName != "root") return;  // only root makes accounts and logs them on
            string user = "arc" + Guid.NewGuid().ToString("N").Substring(0, 8), root = Path.Combine(Path.GetTempPath(), user);
            string work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            Run("useradd", "-m -s /bin/bash " + user, null);
            Process master = null, node = null;
            try
            {
                Run("chpasswd", "", user + ":Arc-pw-1");
                Process.Start("chmod", "-R 777 " + root).WaitForExit();
                master = ArcMasterTests.StartMaster(root, out _);
                var nodeInfo = ArcMasterTests.Mono(root, "ArcNodeService.exe", "-clean");
                nodeInfo.EnvironmentVariables["ARC_ROOT"] = Arc;  // its jobs source ARC/tools/linx64/arc_env_profile
                node = Process.Start(nodeInfo);
                foreach (var process in new[] { master, node })
                {
                    process.OutputDataReceived += (s, e) => { lock (Log) Log.AppendLine(e.Data); };
                    process.ErrorDataReceived += (s, e) => { lock (Log) Log.AppendLine(e.Data); };
                    process.BeginOutputReadLine(); process.BeginErrorReadLine();
                }
                // The services run as root's daemons: no auto start for the account (which would not see
                // root's "/usr/bin/mono …" services by name, start its own and send no password).
                string settings = Path.Combine(root, "settings", "v" + new VersionInfo().VersionString, "MisaLix.AppSettings.config");
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"AutoStartServicesAsUser\" value=\"true\"", "\"AutoStartServicesAsUser\" value=\"false\""));
                File.WriteAllText(Path.Combine(work, "sub.sh"), "id -un\necho suberror >&2\n");
                File.WriteAllText(Path.Combine(work, "job.sh"), "id -un > who.txt\nmono '" + Arc + "/bin/arclaunch.exe' ${ARC_NODES%%:*} " + work + "/sub.sh\necho jobdone\n");
                Process.Start("chmod", "-R 777 " + work).WaitForExit();

                Assert.True(Run("setpriv", As(user, Arc + "/tools/linx64/arccredentials -c"), "Arc-pw-1", root, user) == 0, Log.ToString());
                Assert.True(Run("setpriv", As(user, "env RSM_HPC_VERSION=" + new VersionInfo().VersionString + " mono " + Arc + "/bin/arcsubmit.exe job.sh"), null, root, user) == 0, Log.ToString());
                // The job's and the sub job's output and error files hold what their scripts wrote (not su's password prompt).
                Func<string, string> text = pattern => string.Concat(Directory.GetFiles(work, pattern).Select(File.ReadAllText));
                for (var watch = Stopwatch.StartNew(); !text("?.Output").Contains("jobdone") && watch.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(500)) { }
                Thread.Sleep(2000);  // the node writes its own output of the job after the job ends
                lock (Log) Assert.True(text("*_arclaunch_*.Output") == user + "\n" && text("who.txt") == user + "\n" && text("?.Error") == ""
                    && text("*_arclaunch_*.Error") == "suberror\n", "master exited: " + master.HasExited + ", node exited: " + node.HasExited + ", files: "
                    + string.Join(" | ", Directory.GetFiles(work).Select(f => Path.GetFileName(f) + ": " + File.ReadAllText(f))) + "\n" + Log);
            }
            finally
            {
                foreach (var process in new[] { node, master }.Where(p => p != null && !p.HasExited)) { process.Kill(); process.WaitForExit(); }
                Run("userdel", "-r -f " + user, null);
                Directory.Delete(root, true);
            }
        }

        private static readonly StringBuilder Log = new StringBuilder();

        private static string As(string user, string command) => "--reuid=" + user + " --regid=" + user + " --init-groups " + command;

        // Runs a program (for the account: its home, and the settings folder under root), gives
        // it the input and returns its exit code.
        internal static int Run(string program, string args, string input, string root = null, string user = null)
        {
            var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (root != null)
            {
                info.WorkingDirectory = Path.Combine(root, "work");
                info.EnvironmentVariables["HOME"] = "/home/" + user;  // the node reads the cache key there
                info.EnvironmentVariables["MELMEDEX_RSM_APPSETTINGS_DIR"] = Path.Combine(root, "settings");
            }
            using (var process = Process.Start(info))
            {
                if (input != null) process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                lock (Log) Log.AppendLine(program + " " + args + ": " + process.StandardOutput.ReadToEnd() + error.Result);
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
