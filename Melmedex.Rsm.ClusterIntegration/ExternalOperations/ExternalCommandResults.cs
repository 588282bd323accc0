using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ClusterIntegration.ProcessSupport;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Contains the result of an external command
    /// </summary>
    internal class ExternalCommandResults : IExternalCommandResults
    {
        private readonly int _exitCode;
        private readonly bool _wasKilled;
        private readonly bool _wasStarted;
        private readonly IDictionary<string, string> _outputVariables;
        private readonly ReadOnlyCollection<string> _stdout;
        private readonly ReadOnlyCollection<string> _stderr;

        /// <summary>
        /// The lists and the dictionary are stored as given, not copied, so the results share them
        /// with whatever produced them.
        /// </summary>
        internal ExternalCommandResults(int exitCode, bool wasKilled, bool wasStarted, ReadOnlyCollection<string> stdout, ReadOnlyCollection<string> stderr, IDictionary<string, string> outputVariables)
        {
            _exitCode = exitCode;
            _wasKilled = wasKilled;
            _wasStarted = wasStarted;
            _stdout = stdout;
            _stderr = stderr;
            _outputVariables = outputVariables;
        }

        /// <summary>
        /// Takes the captured output and variables from a process monitor whose capture has already
        /// ended.
        /// </summary>
        internal ExternalCommandResults(int exitCode, bool wasKilled, bool wasStarted, ProcessMonitor completedProcessMonitor)
            :this(exitCode, wasKilled, wasStarted, completedProcessMonitor.CapturedStdout, completedProcessMonitor.CapturedStderr, completedProcessMonitor.OutputVariables) { } 

        /// <summary>
        /// Takes the output and variables gathered by the IronPython callbacks object.
        /// </summary>
        internal ExternalCommandResults(int exitCode, bool wasKilled, bool wasStarted, IronPythonMonitoringCallback ipyCallbacks)
            :this(exitCode, wasKilled, wasStarted, ipyCallbacks.StdOut, ipyCallbacks.StdErr, ipyCallbacks.OutputVariables) { }

        /// <summary>
        /// Return code from the process execution.
        /// </summary>
        public int ExitCode
        {
            get { return _exitCode; }
        }

        /// <summary>
        /// Indicates whether the process was killed before it ended.
        /// </summary>
        public bool WasKilled
        {
            get { return _wasKilled; }
        }

        /// <summary>
        /// Indicates whether the process was able to start.
        /// </summary>
        public bool WasStarted
        {
            get { return _wasStarted; }
        }

        /// <summary>
        /// Indicates whether the process failed (i.e. has return code different than 0)
        /// </summary>
        public bool Failed
        {
            // A killed run never counts as failed, even though its exit code is then int.MinValue;
            // a run that never started has exit code 0 and so never fails either.
            get { return (ExitCode != 0) && (!WasKilled); }
        }

        /// <summary>
        /// The environmental variables set by the process.
        /// </summary>
        public IDictionary<string, string> OutputVariables
        {
            get { return _outputVariables; }
        }

        /// <summary>
        /// Returns the contents of standard output after process ran.
        /// </summary>
        public ReadOnlyCollection<string> Stdout
        {
            get { return _stdout; }
        }

        /// <summary>
        /// Returns the contents of standard error after process ran.
        /// </summary>
        public ReadOnlyCollection<string> Stderr
        {
            get { return _stderr; }
        }
    }
}
