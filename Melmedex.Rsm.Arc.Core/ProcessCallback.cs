using System;
using System.IO;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Arc.Core
{
    /// <summary>
    /// Callbacks of a job's process: standard output and messages go to the job's output file,
    /// standard error and error messages to its error file, one line at a time.
    /// </summary>
    public class ProcessCallback : ITopLevelCommandCallbacks
    {
        private readonly string _outputFile;
        private readonly string _errorFile;
        private readonly object _writeLock = new object();

        public ProcessCallback(string outputFile, string errorFile)
        {
            _outputFile = outputFile;
            _errorFile = errorFile;
        }

        /// <summary>
        /// True once the process has written anything to standard output or standard error.
        /// </summary>
        public bool AnyOutputRecieved { get; private set; }

        public void StdoutReceived(string data)
        {
            AnyOutputRecieved = true;
            AppendLine(_outputFile, data);
        }

        public void StderrReceived(string data)
        {
            AnyOutputRecieved = true;
            AppendLine(_errorFile, data);
        }

        public void DisplayOutput(string message)
        {
            AppendLine(_outputFile, message);
        }

        public void DisplayError(string message)
        {
            AppendLine(_errorFile, message);
        }

        public void DisplayDebugOutput(string message)
        {
            LogService.Debug("{0}", message);
        }

        private void AppendLine(string path, string text)
        {
            if (text == null || string.IsNullOrEmpty(path))
            {
                return;
            }
            lock (_writeLock)
            {
                File.AppendAllText(path, text + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// Job handle that reports a stop once the job's stop event has been set.
    /// </summary>
    public class JobKillHandle : IJobHandle
    {
        private readonly System.Threading.WaitHandle _stopEvent;

        public JobKillHandle(System.Threading.WaitHandle stopEvent)
        {
            _stopEvent = stopEvent;
        }

        public bool CancelRequested
        {
            get { return _stopEvent != null && _stopEvent.WaitOne(0); }
        }

        public bool HasBeenKilled
        {
            get { return CancelRequested; }
        }

        public bool ShouldStop
        {
            get { return CancelRequested; }
        }
    }
}
