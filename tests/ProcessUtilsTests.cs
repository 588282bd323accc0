/*
 * Exercises the process helpers against real /bin/sh children. A CommandLineCommand runs to
 * completion and collects stdout, stderr and the exit code. A CommandExpectProcess is driven
 * interactively by matching patterns in its output. A performance counter is looked up by a
 * negative id. Expect's return is read as the index of the matching pattern, or -1 on timeout.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Utilities.ProcessUtils;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class ProcessUtilsTests
    {
        [Fact]
        public void CommandLineCommand_RunsProcessAndCollectsOutputAndExitCode()
        {
            // The shell writes one line to each stream and exits 3, so each list holds exactly one
            // line and the exit code differs from success.
            var command = new CommandLineCommand("/bin/sh", "-c 'echo out; echo err 1>&2; exit 3'", Path.GetTempPath(), true);

            Assert.True(command.Run());

            Assert.True(command.IsCommandDone());
            Assert.Equal(new List<string> { "out" }, command.ReceivedStdOutMessages);
            Assert.Equal(new List<string> { "err" }, command.ReceivedStdErrMessages);
            Assert.Equal(3, command.Process.ExitCode);
        }

        [Fact]
        public void CommandExpectProcess_WaitsForShellPromptAndAnswers()
        {
            // PS1 sets the interactive shell's prompt to a known text for Expect to wait on.
            var environment = new Dictionary<string, string> { { "PS1", "ready> " } };
            using (var shell = CommandExpectProcess.Spawn("/bin/sh", "-i", Path.GetTempPath(), environment))
            {
                Assert.Equal(0, shell.Expect(10000, "ready> "));
                shell.SendLine("echo result=$((6*7))");
                // The first pattern can never match, so a return of 1 shows the second, a regular
                // expression, matched the shell's evaluation of 6*7.
                Assert.Equal(1, shell.Expect(10000, "no such text", "result=(\\d+)"));
                Assert.EndsWith("result=42", shell.GetOutputLinesFromLastExpect(true));

                shell.SendLine("exit 5");
                Assert.True(shell.Process.WaitForExit(10000));
                Assert.True(shell.IsCommandDone());
                Assert.Equal(5, shell.ExitCode);
            }
        }

        [Fact]
        public void CommandExpectProcess_ExpectTimesOutWhileProcessRuns()
        {
            using (var sleeper = CommandExpectProcess.Spawn("/bin/sh", "-c 'echo started; sleep 30'", Path.GetTempPath(), null))
            {
                var watch = Stopwatch.StartNew();
                // Nothing matches, so Expect gives up after 500 ms; the elapsed range allows for
                // scheduling delay.
                Assert.Equal(-1, sleeper.Expect(500, "never printed"));
                Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);
                Assert.Equal("started", sleeper.GetOutputLinesFromLastExpect(true));
                Assert.False(sleeper.IsCommandDone());
                // ExitCode stays -1 while the process is still running.
                Assert.Equal(-1, sleeper.ExitCode);

                // Without the kill the sleep would run on for up to 30 seconds.
                sleeper.Process.Kill();
            }
        }

        [Fact]
        public void AsyncPerformanceCounterLibrary_NegativeIdGivesRequestedCounterOfFirstInstance()
        {
            // Any live process instance serves, since -1 asks for the first instance of the named
            // counter.
            string instance = new PerformanceCounterCategory("Process").GetInstanceNames().First();
            using (var counter = new AsyncPerformanceCounterLibrary().GetCounterByNameAndId(-1, instance, "Working Set"))
            {
                Assert.Equal("Working Set", counter.CounterName);
                Assert.Equal(instance, counter.InstanceName);
            }
        }
    }
}
