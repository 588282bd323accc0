using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Runs a command line through an AsyncProcessRunner and keeps every line the process writes
    /// to standard output and standard error.
    /// </summary>
    public class CommandLineCommand : Command
    {
        private readonly string _fileName;
        private readonly string _arguments;
        private readonly string _workingDirectory;
        private readonly bool _redirectOutput;
        private readonly Dictionary<string, string> _environment = new Dictionary<string, string>();
        private AsyncProcessRunner _runner;

        /// <param name="fileName">The program to run.</param>
        /// <param name="arguments">Its arguments.</param>
        /// <param name="workingDirectory">The directory to run it in.</param>
        /// <param name="redirectOutput">True to collect standard output and error.</param>
        public CommandLineCommand(string fileName, string arguments, string workingDirectory, bool redirectOutput)
        {
            _fileName = fileName;
            _arguments = arguments;
            _workingDirectory = workingDirectory;
            _redirectOutput = redirectOutput;
            ReceivedStdOutMessages = new List<string>();
            ReceivedStdErrMessages = new List<string>();
        }

        /// <summary>Lines received on standard output.</summary>
        public List<string> ReceivedStdOutMessages { get; }

        /// <summary>Lines received on standard error.</summary>
        public List<string> ReceivedStdErrMessages { get; }

        /// <summary>Extra environment variables for the process.</summary>
        public Dictionary<string, string> EnvironmentVariables => _environment;

        /// <summary>The started process, or null before a run.</summary>
        public IProcess Process { get; private set; }

        /// <summary>
        /// Runs the command and waits until it has ended and its output has been read.
        /// </summary>
        public override bool Run()
        {
            if (!AsyncRun())
            {
                return false;
            }
            _runner.WaitUntilDone();
            return true;
        }

        public override bool AsyncRun()
        {
            return AsyncRun(IntPtr.Zero);
        }

        /// <summary>
        /// Starts the command, as the user of the given token when it is not zero, and returns at once.
        /// </summary>
        public bool AsyncRun(IntPtr hToken)
        {
            var redirect = _redirectOutput ? RedirectionMode.SyncRedirectionMode : RedirectionMode.NoRedirection;
            Process = ProcessManager.Start(_fileName, _arguments, _workingDirectory, redirect, _environment, true, hToken);
            if (Process == null)
            {
                return false;
            }

            _runner = new AsyncProcessRunner();
            if (_redirectOutput)
            {
                _runner.OnReceivedStdOutMessage += (sender, e) => { lock (ReceivedStdOutMessages) ReceivedStdOutMessages.Add(e.StandardIOMessage); };
                _runner.OnReceivedStdErrMessage += (sender, e) => { lock (ReceivedStdErrMessages) ReceivedStdErrMessages.Add(e.StandardIOMessage); };
            }
            _runner.AttachProcess(Process);
            _runner.Start();
            return true;
        }

        /// <summary>
        /// Releases the runner that watched the process; the output lines gathered stay readable.
        /// </summary>
        public void EndAsyncCommand()
        {
            if (_runner != null)
            {
                _runner.Dispose();
                _runner = null;
            }
        }

        /// <summary>
        /// Writes the standard output lines gathered so far to the file, replacing it when overwrite is true.
        /// </summary>
        public void WriteStdOut(string path, bool overwrite)
        {
            WriteLines(path, ReceivedStdOutMessages, overwrite);
        }

        /// <summary>
        /// Writes the standard error lines gathered so far to the file, replacing it when overwrite is true.
        /// </summary>
        public void WriteStdErr(string path, bool overwrite)
        {
            WriteLines(path, ReceivedStdErrMessages, overwrite);
        }

        private static void WriteLines(string path, List<string> lines, bool overwrite)
        {
            string[] copy;
            lock (lines) copy = lines.ToArray();
            if (overwrite) System.IO.File.WriteAllLines(path, copy);
            else System.IO.File.AppendAllLines(path, copy);
        }

        /// <summary>
        /// True once the process has ended and the runner watching it has finished.
        /// </summary>
        public override bool IsCommandDone()
        {
            if (_runner == null)
            {
                throw new InvalidOperationException("CommandLineCommand: Command has not yet been run");
            }
            return _runner.IsDone();
        }
    }
}
