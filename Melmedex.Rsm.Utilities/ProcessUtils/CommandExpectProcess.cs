using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Expect-style interaction with a spawned process: the process output (standard output and
    /// standard error, in arrival order) is gathered as it comes, without waiting for line ends, and
    /// Expect waits until it matches one of the given regular expressions. Input is sent back through
    /// SendLine and Send.
    /// </summary>
    public class CommandExpectProcess : IDisposable, IFinishableCommand, IInputReceiver
    {
        /// <summary>
        /// Time Expect waits for a match when no timeout is given.
        /// </summary>
        public const int DefaultTimeout = 30000;

        /// <summary>
        /// How long Expect still waits for trailing output once the process has exited.
        /// </summary>
        private const int DrainTime = 500;

        private readonly object _outputLock = new object();

        /// <summary>Output not yet consumed by an Expect.</summary>
        private readonly StringBuilder _unmatched = new StringBuilder();

        /// <summary>The output consumed by the last Expect, up to and including its match.</summary>
        private string _lastExpectOutput = string.Empty;

        /// <summary>What was received since the last match (what came before it, such as a logon's
        /// password prompt, is the dialogue, not the program's output), kept per stream for GetLinesFromCache.</summary>
        private readonly StringBuilder _stdoutCache = new StringBuilder();
        private readonly StringBuilder _stderrCache = new StringBuilder();

        private IProcess _process;
        private bool _disposed;

        public enum OutputSource
        {
            Stdout,
            Stderr
        }

        private CommandExpectProcess(IProcess process)
        {
            _process = process;
        }

        /// <summary>
        /// Starts the application with its input and output redirected, and begins gathering its output.
        /// </summary>
        /// <param name="application">The program to run.</param>
        /// <param name="arguments">Its command line arguments.</param>
        /// <param name="workingDirectory">The directory to start it in.</param>
        /// <param name="environment">Extra environment variables; may be null.</param>
        /// <returns>The running process wrapper.</returns>
        public static CommandExpectProcess Spawn(string application, string arguments, string workingDirectory, IDictionary<string, string> environment)
        {
            var env = environment == null ? new Dictionary<string, string>() : new Dictionary<string, string>(environment);
            var process = ProcessManager.Start(application, arguments, workingDirectory, RedirectionMode.AsyncRedirectionMode, env, true, IntPtr.Zero);
            if (process == null)
            {
                return null;
            }
            var expectProcess = new CommandExpectProcess(process);
            process.OutputDataReceived += expectProcess.OnOutputReceived;
            process.BeginAsyncOutputRead();
            return expectProcess;
        }

        /// <summary>The spawned process.</summary>
        public IProcess Process => _process;

        /// <summary>The exit code, or -1 while the process is running.</summary>
        public int ExitCode => (_process != null && _process.HasExited) ? _process.ExitCode : -1;

        /// <summary>
        /// True once the process has exited.
        /// </summary>
        public bool IsCommandDone()
        {
            if (_process == null)
            {
                throw new ApplicationException("CommandExpectProcess: Command has not yet been run");
            }
            return _process.HasExited;
        }

        /// <summary>
        /// Waits up to DefaultTimeout for the output to match one of the patterns.
        /// </summary>
        public int Expect(params string[] patterns)
        {
            return Expect(DefaultTimeout, patterns);
        }

        /// <summary>
        /// Waits until the output not yet consumed matches one of the regular expressions. The output
        /// up to the end of the earliest match is consumed.
        /// </summary>
        /// <param name="timeout">Milliseconds to wait.</param>
        /// <param name="patterns">Regular expressions to look for.</param>
        /// <returns>The index of the pattern that matched, or -1 on timeout or when the process ended
        /// without a match (the unmatched output is then consumed).</returns>
        public int Expect(int timeout, params string[] patterns)
        {
            var regexes = patterns.Select(p => new Regex(p, RegexOptions.Multiline)).ToArray();
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            DateTime? exitSeen = null;

            lock (_outputLock)
            {
                while (true)
                {
                    var text = _unmatched.ToString();
                    int bestIndex = -1;
                    Match best = null;
                    for (int i = 0; i < regexes.Length; i++)
                    {
                        var match = regexes[i].Match(text);
                        if (match.Success && (best == null || match.Index < best.Index))
                        {
                            best = match;
                            bestIndex = i;
                        }
                    }

                    if (best != null)
                    {
                        var end = best.Index + best.Length;
                        _lastExpectOutput = text.Substring(0, end);
                        _unmatched.Remove(0, end);
                        _stdoutCache.Clear();
                        _stderrCache.Clear();
                        return bestIndex;
                    }

                    var now = DateTime.UtcNow;
                    if (exitSeen == null && _process.HasExited)
                    {
                        exitSeen = now;
                    }
                    if (now >= deadline || (exitSeen != null && now >= exitSeen.Value.AddMilliseconds(DrainTime)))
                    {
                        _lastExpectOutput = text;
                        _unmatched.Clear();
                        return -1;
                    }

                    var wait = deadline - now;
                    Monitor.Wait(_outputLock, (int)Math.Min(100, Math.Max(1, wait.TotalMilliseconds)));
                }
            }
        }

        /// <summary>
        /// Gets the output consumed by the last Expect, also after a timeout.
        /// </summary>
        /// <param name="removeEmptyLines">True to leave out blank lines.</param>
        /// <returns>The lines joined by new lines.</returns>
        public string GetOutputLinesFromLastExpect(bool removeEmptyLines)
        {
            string output;
            lock (_outputLock)
            {
                output = _lastExpectOutput;
            }
            var lines = output.Split('\n').Select(l => l.TrimEnd('\r'));
            if (removeEmptyLines)
            {
                lines = lines.Where(l => !string.IsNullOrWhiteSpace(l));
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Gets every line the process has written to the given stream since the last match.
        /// </summary>
        public List<string> GetLinesFromCache(OutputSource source)
        {
            string output;
            lock (_outputLock)
            {
                output = (source == OutputSource.Stderr ? _stderrCache : _stdoutCache).ToString();
            }
            return output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        }

        /// <summary>
        /// Writes the line to the process input, followed by a line feed.
        /// </summary>
        public void SendLine(string line)
        {
            _process?.WriteStandardInput(line);
        }

        /// <summary>
        /// Writes the characters to the process input as given.
        /// </summary>
        public void Send(char[] buffer)
        {
            _process?.WriteStandardInput(buffer);
        }

        private void OnOutputReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            lock (_outputLock)
            {
                _unmatched.Append(e.Data);
                (e.Source == ProcessUtils.OutputSource.StdErr ? _stderrCache : _stdoutCache).Append(e.Data);
                Monitor.PulseAll(_outputLock);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_process != null)
            {
                _process.Dispose();
            }
        }
    }
}
