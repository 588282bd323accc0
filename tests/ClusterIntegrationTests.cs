/*
 * Runs a cluster type's submit definition in-process. CreateCluster loads the command XML from
 * memory, seeds the variables it substitutes, and returns a Cluster that reports output and
 * failures to a Callbacks recorder. Submit runs the primary /bin/sh command, collects the
 * variables it defines with !RSM_DEFINE lines, and then runs the IronPython post-command with
 * them. The tests compare the resulting variables, the captured stdout and the recorded callback
 * lines. The exit code handed in as EXIT_CODE decides whether the primary command succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.Readers;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Variables;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // Runs alone: the settings are read once per process, and the messages the commands format
    // set up the shared translator that other tests change.
    [CollectionDefinition("ClusterIntegration", DisableParallelization = true)]
    public class ClusterIntegrationCollection { }

    [Collection("ClusterIntegration")]
    public class ClusterIntegrationTests
    {
        // A cluster type's commands file: the submit runs a shell process, then parses its output
        // with an IronPython script.
        // A variable that the process defines twice keeps its last value.
        private const string CommandsXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<jobCommands version=""3"" name=""Test Cluster Commands"">
  <environment>
    <env name=""GREETING"">hello</env>
  </environment>
  <submit>
    <primaryCommand name=""submit"">
      <application><app>/bin/sh</app></application>
      <arguments>
        <arg>-c</arg>
        <arg>""echo %GREETING% %RSM_HPC_COMMAND%; echo !RSM_DEFINE RSM_HPC_OUTPUT_JOBID=41; echo !RSM_DEFINE RSM_HPC_OUTPUT_JOBID=42; exit %EXIT_CODE%""</arg>
      </arguments>
      <outputs><variableName>RSM_HPC_OUTPUT_JOBID</variableName></outputs>
    </primaryCommand>
    <postcommands>
      <command name=""parseSubmit"">
        <application><pythonapp>%RSM_HPC_SCRIPTS_DIRECTORY_LOCAL%/parse.py</pythonapp></application>
        <arguments><arg>%RSM_HPC_OUTPUT_JOBID%</arg></arguments>
        <outputs><variableName>RSM_HPC_PARSE</variableName></outputs>
      </command>
    </postcommands>
  </submit>
</jobCommands>";

        /// <summary>
        /// Reads the primary command's stdout from the environment and defines RSM_HPC_PARSE from
        /// it and the first argument. For stdout "hello solve.sh" and argument 42 it defines "HELLO
        /// SOLVE.SH #42".
        /// </summary>
        private const string ParseScript =
            "out = ipyEnviron.get('RSM_HPC_PRIMARY_STDOUT')\n" +
            "print('parsing ' + out)\n" +
            "print('!RSM_DEFINE RSM_HPC_PARSE=' + out.upper() + ' #' + ipyArgv[0])\n";

        /// <summary>
        /// Created once per process by the static initializer. The folder serves as the scripts
        /// folder, the IronPython home and the folder passed to Submit.
        /// </summary>
        private static readonly string Scripts = CreateScriptsAndSettings();

        // The shipped settings file (Config/) has JobScript EnableIronPython on.
        private static string CreateScriptsAndSettings()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ci_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "parse.py"), ParseScript);
            return dir;
        }

        private static ICluster CreateCluster(string exitCode, Callbacks callbacks)
        {
            // The %VAR% references in the XML resolve against these. EXIT_CODE becomes the shell's
            // exit status, so "0" passes and "3" fails.
            var variables = new Dictionary<string, VariableValue>
            {
                { "RSM_HPC_CLUSTER_TARGET_PLATFORM", new VariableValue("Linux", false) },
                { "RSM_HPC_SCRIPTS_DIRECTORY_LOCAL", new VariableValue(Scripts, false) },
                { "RSM_IRON_PYTHON_HOME", new VariableValue(Scripts, false) },
                { "EXIT_CODE", new VariableValue(exitCode, false) },
            };
            var info = new HpcCommandsInfo(new MemoryStream(Encoding.UTF8.GetBytes(CommandsXml)), null);
            return new Cluster(info, variables, callbacks, callbacks);
        }

        [Fact]
        public void SubmitRunsProcessThenIronPythonAndReadsTheirOutputs()
        {
            var callbacks = new Callbacks();
            using (ICluster cluster = CreateCluster("0", callbacks))
            {
                // Runs with a 60-second handle timeout; JobCommand supplies RSM_HPC_COMMAND as
                // solve.sh on Linux.
                ITopLevelCommandResults results = cluster.Submit(new JobHandleWithTimeout(60000), Scripts, new JobCommand());

                Assert.True(results.RanToSuccessfulCompletion, string.Join("\n", callbacks.Lines));
                Assert.Equal("42", results.FinalPrimaryVariables["RSM_HPC_OUTPUT_JOBID"]);
                // The !RSM_DEFINE lines are not kept in the recorded stdout, which leaves only the
                // echo of GREETING and the command.
                Assert.Equal(new[] { "hello solve.sh" }, ((IExternalCommandResults)results.PrimaryCommandResults).Stdout);
                Assert.Equal("HELLO SOLVE.SH #42", results.FinalPreAndPostVariables["RSM_HPC_PARSE"]);
                Assert.Contains("stdout: hello solve.sh", callbacks.Lines);
                Assert.Contains("parsing hello solve.sh", callbacks.Lines);
            }
        }

        [Fact]
        public void FailingCommandIsReportedAndLaterCommandsAndMissingCommandsDoNotRun()
        {
            var callbacks = new Callbacks();
            using (ICluster cluster = CreateCluster("3", callbacks))
            {
                ITopLevelCommandResults results = cluster.Submit(new JobHandleWithTimeout(60000), Scripts, new JobCommand());

                Assert.True(results.FailureOccurred);
                // The shell's exit code 3 is reported unchanged, and the failure callback names
                // the submit command.
                Assert.Equal(3, ((IExternalCommandResults)results.PrimaryCommandResults).ExitCode);
                Assert.Contains("failed: submit", callbacks.Lines);
                // The post-command did not run, so its variable was never defined.
                Assert.False(results.FinalPreAndPostVariables.ContainsKey("RSM_HPC_PARSE"));

                // The XML has no cancel section, so UsesCancel is false and Cancel throws.
                Assert.False(cluster.UsesCancel());
                Assert.Throws<MissingTopLevelCommandException>(() => cluster.Cancel(Scripts, "42"));
            }
        }

        private sealed class JobCommand : IClusterJobCommandDefinition
        {
            public string Evaluate(IJobHandle jobHandle, Platform targetPlatform)
            {
                return targetPlatform == Platform.Linux ? "solve.sh" : "solve.bat";
            }
        }

        private sealed class Callbacks : ITopLevelCommandCallbacks, ITopLevelCommandErrorNotificationCallbacks
        {
            /// <summary>
            /// List&lt;T&gt; has no synchronization of its own, so the output callbacks lock Lines
            /// while appending.
            /// </summary>
            public readonly List<string> Lines = new List<string>();

            public void StdoutReceived(string data) { lock (Lines) Lines.Add("stdout: " + data); }
            public void StderrReceived(string data) { lock (Lines) Lines.Add("stderr: " + data); }
            public void DisplayOutput(string message) { lock (Lines) Lines.Add(message); }
            public void DisplayDebugOutput(string message) { lock (Lines) Lines.Add(message); }
            public void ExternalOperationFailed(IExternalOperationData operationData, IExternalOperationResults operationResults) { Lines.Add("failed: " + operationData.DisplayName); }
            public void ExternalOperationHasIncorrectOutputs(IExternalOperationData operationData, IExternalOperationResults operationResults) { Lines.Add("incorrect outputs: " + operationData.DisplayName); }
        }
    }
}
