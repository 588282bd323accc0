using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Timers;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// Managed process 
    public class ManagedProcess : IProcess, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// One wrapped Process per instance; Start assigns StartInfo to it, so an instance is meant
        /// to be started once.
        /// </summary>
        private readonly Process _process = new Process();
        /// <summary>
        /// -1 means "not yet looked up"; SpawnedProcessId retries the lookup while it stays -1, and
        /// Kill skips the spawned process unless it is above 0.
        /// </summary>
        private int _spawnedProcessId = -1;
        /// <summary>
        /// Each stream reads into its own 1024-byte buffer, so a callback for one never overwrites
        /// data pending for the other.
        /// </summary>
        private readonly byte[] _stdOutBuffer = new byte[1024];
        private readonly byte[] _stdErrBuffer = new byte[1024];
        /// <summary>
        /// Created up front but only started by BeginAsyncOutputRead; set to null once async IO is
        /// stopped, so every use checks for null under _timerLockObject.
        /// </summary>
        private Timer _streamFlushTimer = new Timer(1000);
        private readonly object _timerLockObject = new object();
        private EventHandler<DataReceivedEventArgs> _outputDataReceived;
        /// <summary>
        /// Volatile because it is written by the timer thread and read by the stream read callbacks
        /// on thread-pool threads.
        /// </summary>
        private volatile bool _asyncRunning = false;

        #endregion Private Fields

        #region IProcess Members

        /// Get the id for the process.
        public int Id { get; private set; }

        /// Get the process name
        public string ProcessName => Command;

        /// Get the name of the process that is spawned by this process
        public string SpawnedProcessName { get; private set; }

        /// Get the exit code of the process.
        public int ExitCode => _process.ExitCode;

        /// Get whether the process has exited.
        /// Retrieved from the operating system.
        public bool HasCompleted
        {
            get
            {
                try
                {
                    // HasExited throws InvalidOperationException when no process is associated,
                    // for example before Start.
                    return _process.HasExited;
                }
                catch (System.InvalidOperationException)
                {
                    // In that case the async flag is returned instead, so before any read has
                    // begun this reports false.
                    return _asyncRunning;
                }
            }
        }

        /// Mirrors HasCompleted - some code uses this property
        public bool HasExited => HasCompleted;

        /// Gets standard in stream for writing.
        public StreamWriter StandardInput => _process.StandardInput;

        /// Gets standard output stream for reading
        public StreamReader StandardOutput => _process.StandardOutput;

        /// Get the error output stream for reading
        public StreamReader StandardError => _process.StandardError;

        /// Gets start information for the process
        public ProcessStartInfo StartInfo => _process.StartInfo;

        // -----------------------------------------
        /// Get the Process Id of the spawned process
        /// i.e process spawned by this process.
        public int SpawnedProcessId
        {
            get
            {
                if (_spawnedProcessId == -1)
                {
                    // A failed lookup returns -1, so the next read of the property tries again
                    // instead of caching the failure.
                    _spawnedProcessId = GetSpawnedProcessId();
                }
                return _spawnedProcessId;
            }
        }

        /// Get the full command line used to start the process.
        public string Command => _process.StartInfo.FileName + " " + _process.StartInfo.Arguments;

        /// Event handler to read the standard error and output data.
        public EventHandler<DataReceivedEventArgs> OutputDataReceived
        {
            get { return _outputDataReceived; }
            set { _outputDataReceived = value; }
        }

        /// Begin reading streams Asynchronously.
        public void BeginAsyncOutputRead()
        {
            // Set before the first BeginRead so a callback that completes at once still continues
            // reading.
            _asyncRunning = true;
            // Reads go to the raw base streams rather than the line-based Process events, so
            // partial lines are delivered as soon as bytes arrive.
            _process.StandardOutput.BaseStream.BeginRead(_stdOutBuffer, 0, _stdOutBuffer.Length,
                StreamReadCallback, OutputSource.StdOut);
            _process.StandardError.BaseStream.BeginRead(_stdErrBuffer, 0, _stdErrBuffer.Length,
                StreamReadCallback, OutputSource.StdErr);

            // If there's no more data read from the stream - process is probably dead.
            // There's still one issue: if a process doesn't print anything out, flushing won't help.
            _streamFlushTimer.Elapsed += StreamFlushTimerElapsed;

            _streamFlushTimer.Start();
        }

        /// This will flush all baseStreams if they are ready
        private void StreamFlushTimerElapsed(object sender, ElapsedEventArgs e)
        {


            // The timer doubles as the exit check: once the process has exited it stops async IO
            // and disposes this timer.
            CheckProcessHasExitedAndStopAsyncIO(false);
            
            try
            {
                _process.StandardOutput.BaseStream.Flush();
                _process.StandardError.BaseStream.Flush();
            }
            catch (Exception ex)
            {
                // A flush can fail once the streams have been torn down; that is only logged
                // because the timer stops itself on exit.
                LogService.Debug($"Process {Id} didn't flush it's baseStreams. NullProcess: {_process == null} \r\n Ex: {ex.ToFullStackTrace()}");
            }
        }

        /// Reads the data from the base stream of either standard output or error.
        /// Converts the data to UTF8 ready for combining with another Line text or just sending to the event.
        private void StreamReadCallback(IAsyncResult ar)
        {
            // AsyncState carries the OutputSource passed to BeginRead, which picks the stream and
            // buffer to finish.
            var source = (OutputSource) ar.AsyncState;


            int dataRead;
            string friendlyName;
            string data;

            StreamReader stream;
            
            if (source == OutputSource.StdOut)
            {
                friendlyName = $"Standard Output stream";
                try
                {
                    stream = _process.StandardOutput;
                    if ( stream != _process.StandardOutput)
                    {
                        return; //stream already disposed of
                    }

                    // EndRead must be called on the same stream that started the read; 0 bytes
                    // means end of stream.
                    dataRead = _process.StandardOutput.BaseStream.EndRead(ar);
                }
                catch (InvalidOperationException ex)
                {
                    // These exceptions mean the stream or process went away between BeginRead and
                    // EndRead; the chain of reads ends here.
                    DealWithExceptionOnStreamReadEnd(friendlyName, ex);
                    return;
                }
                catch (NullReferenceException ex)
                {
                    DealWithExceptionOnStreamReadEnd(friendlyName, ex);
                    return;
                }
                catch (IOException ex)
                {
                    DealWithExceptionOnStreamReadEnd(friendlyName, ex);
                    return;
                }

                try
                {
                    stream = _process.StandardOutput;
                    if (stream != _process.StandardOutput)
                    {
                        return; //Process running out has been dealt with
                    }

                    // This also queues the next read, so the callback keeps itself alive until the
                    // stream ends or async is cancelled.
                    if (!TryGetDataFromStreamAndContinueAsyncIo(source, stream, dataRead, _stdOutBuffer, out data))
                    {
                        return;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // Any bytes rescued here are dropped because the method returns without
                    // raising the event; the stderr branch below forwards them.
                    DealWithExceptionOnStreamContinue(friendlyName, dataRead, _stdOutBuffer, ex, out data);
                    return;
                }
            }
            else if (source == OutputSource.StdErr)
            {
                friendlyName = $"Standard Error stream";
                try
                {
                    stream = _process.StandardError;
                    if (stream != _process.StandardError)
                    {
                        return; //Process running out has been dealt with
                    }

                    dataRead = _process.StandardError.BaseStream.EndRead(ar);
                }
                catch (InvalidOperationException ex)
                {
                    DealWithExceptionOnStreamReadEnd(friendlyName, ex);
                    return;
                }
                catch (NullReferenceException ex)
                {
                    DealWithExceptionOnStreamReadEnd(friendlyName, ex);
                    return;
                }
                catch (IOException ex)
                {
                    DealWithExceptionOnStreamReadEnd(friendlyName, ex);
                    return;
                }

                try
                {
                    stream = _process.StandardError;
                    if (stream != _process.StandardError)
                    {
                        return; //Process running out has been dealt with
                    }

                    if (!TryGetDataFromStreamAndContinueAsyncIo(source, stream, dataRead, _stdErrBuffer, out data))
                    {
                        return;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    if (!DealWithExceptionOnStreamContinue(friendlyName, dataRead, _stdErrBuffer, ex, out data))
                    {
                        return;
                    }
                }
            }
            else
            {
                LogService.Error("Invalid source found in Managed Process.");
                // Only StdOut and StdErr are ever passed as AsyncState, so this is reached only if
                // that contract changes.
                throw new InvalidDataException("Invalid source found.");
            }

            var e = new DataReceivedEventArgs(data, source);
            // Raised on a thread-pool thread with no null check, so a handler must be set before
            // BeginAsyncOutputRead.
            OutputDataReceived(this, e);
        }

        private bool TryGetDataFromStreamAndContinueAsyncIo(OutputSource source, StreamReader processStream, int dataRead,
            byte[] buffer, out string data)
        {
            // Empty by default so a zero-byte read yields no text.
            data = string.Empty;

            if (dataRead == 0) // 0 data read
            {
                // Zero bytes signals end of stream; the pause stops a fast loop of empty reads
                // while async reading is still flagged as running.
                System.Threading.Thread.Sleep(250);
            }
            else // Data read
            {
                // Each 1024-byte chunk is decoded on its own, so a multi-byte UTF-8 character
                // split across two reads decodes as replacement characters.
                data = new string(Encoding.UTF8.GetChars(buffer, 0, dataRead));
            }

            // Reading continues while async is running, or when data just arrived even after
            // cancellation, so the tail of the output is drained.
            if (_asyncRunning || dataRead > 0)
            {
                
                try
                {
                    processStream.BaseStream.BeginRead(buffer, 0, buffer.Length, StreamReadCallback, source);
                    CheckProcessHasExitedAndStopAsyncIO(false);
                }
                catch (ObjectDisposedException e)
                {
                    // A disposed stream means the process is gone; force the stop so the timer is
                    // not left running.
                    CheckProcessHasExitedAndStopAsyncIO(true);
                    LogService.Debug($"Process {Id} has failed Begin Reading the Stream. NullProcess: {_process == null} \r\n Ex: {e.ToFullStackTrace()}");
                }

            }


            if (dataRead == 0)
            {
                // False tells the caller that there is nothing to raise for this read.
                return false;
            }

            return true;
        }

        /// End async IO operations if the process is no longer alive.
        public void CancelAsyncOutputRead()
        {
            // Forced: stops reading and disposes the flush timer whether or not the process has
            // exited.
            CheckProcessHasExitedAndStopAsyncIO(true);
        }

        /// Write to st standard in for this process
        public void WriteStandardInput(string line)
        {
            StandardInput.WriteLine(line);
        }

        /// Write to st standard in for this process
        public void WriteStandardInput(char[] data)
        {
            StandardInput.Write(data);
            // Flush so char data reaches the child at once rather than waiting in the writer's
            // buffer.
            StandardInput.Flush();
        }

        /// Waits for process to until it creates a window on the desktop or specified time expires.
        public bool WaitForInputIdle(int milliseconds)
        {
            return _process.WaitForInputIdle(milliseconds);
        }

        /// Handles the receiving of error data of a process.
        private void process_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!_asyncRunning)
            {
                LogService.Error("Error Data Received called before Async started?");
                // These handlers only serve the line-based Process events, attached when Start is
                // called with AsyncRedirectionMode.
                throw new InvalidOperationException("Error Data can not be received without a Handler.");
            }

            if (_outputDataReceived == null)
            {
                LogService.Warn("Lost some Standard Error because Data Received Handler was not setup : " + e.Data);
                return;
            }

            var data = new DataReceivedEventArgs(e.Data, OutputSource.StdErr);
            _outputDataReceived(sender, data);
        }

        /// Handles the receiving of output data of a process.
        private void process_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!_asyncRunning)
            {
                LogService.Error("Output Data Received called before Async started?");
                throw new InvalidOperationException("Output Data can not be received without a Handler.");
            }

            if (_outputDataReceived == null)
            {
                LogService.Warn("Lost some Standard Output because Data Received Handler was not setup : " + e.Data);
                return;
            }

            var data = new DataReceivedEventArgs(e.Data, OutputSource.StdOut);
            _outputDataReceived(sender, data);
        }

        /// Utility class to check if the process has exited for the Streams.
        /// This will also Cancel the Async operations and end the Read too
        /// of the processes StreamFlushTimers
        private void CheckProcessHasExitedAndStopAsyncIO(bool forceStop)
        {
            if (forceStop || _process == null || HasExited)
            {
                // Cleared first so the read callbacks stop queueing new reads.
                _asyncRunning = false;

                var lockTaken = false;
                try
                {
                    // Dispose and the timer and read callbacks may all get here at once; the lock
                    // makes sure the timer is disposed and nulled only once.
                    System.Threading.Monitor.Enter(_timerLockObject, ref lockTaken);
                    if (_streamFlushTimer != null)
                    {
                        _streamFlushTimer.Stop();
                        _streamFlushTimer.Dispose();
                        _streamFlushTimer = null;
                    }
                }
                finally
                {
                    if (lockTaken) System.Threading.Monitor.Exit(_timerLockObject);
                }
            }
        }

        /// There is a discrepancy in the time between this call and the end
        /// that a stream my be killed by Windows.
        private void DealWithExceptionOnStreamReadEnd(string friendlyName, Exception ex)
        {
            CheckProcessHasExitedAndStopAsyncIO(false);
            // Gives the operating system time to finish tearing down the stream before the
            // callback returns.
            System.Threading.Thread.Sleep(500);

        }

        /// There is a discrepancy in the time between this call and the end
        /// that a stream my be killed by Windows.
        private bool DealWithExceptionOnStreamContinue(string friendlyName, int bytesRead, byte[] buffer, Exception ex, out string data)
        {
            //Similar case to DealWithExceptionOnStreamReadEnd
            data = string.Empty;
            LogService.Warn($"{friendlyName} was ready but still error-ed for Process {Id}. {ex.ToFullStackTrace()}");
                

            // Data that was read before the failure is still decoded, so the final chunk is not
            // lost.
            if (bytesRead > 0)
            {
                //At least we can save some data
                data = new string(Encoding.UTF8.GetChars(buffer, 0, bytesRead));
                return true;
            }
            
            return false;
        }

        /// Start wrapper
        public IProcess Start(ProcessStartInfo startInformation, RedirectionMode redirect)
        {
            try
            {
                // The Process line events are hooked up only in async mode; they fire only if
                // BeginOutputReadLine or BeginErrorReadLine is called.
                if (redirect == RedirectionMode.AsyncRedirectionMode)
                {
                    _process.OutputDataReceived += process_OutputDataReceived;
                    _process.ErrorDataReceived += process_ErrorDataReceived;
                }
                _process.StartInfo = startInformation;
                _process.Start();
                // Id is cached so it can still be logged after the process has exited.
                Id = _process.Id;

                return this;
            }
            catch (Exception ex)
            {
                LogService.Error("Managed Process has failed to start.");
                LogService.LogException(ex);
                // Logged and rethrown unchanged so callers still see the original exception.
                throw;
            }
        }

        /// Overridable command - set it to not where the standard error and output are redirected.
        public IProcess Start(ProcessStartInfo startInformation)
        {
            return Start(startInformation, RedirectionMode.NoRedirection);
        }

        /// Wait unit the process is killed.
        public bool WaitForExit(int timeout)
        {
            // Zero means wait without limit, not return at once; only this path also stops async
            // reading.
            if (timeout == 0)
            {
                _process.WaitForExit();
                CancelAsyncOutputRead();
                return true;
            }

            return _process.WaitForExit(timeout);
        }

        /// Kill the process.
        public void Kill()
        {
            //if we know about spawned process kill it and do not kill parent directly.
            //killing parent would also kill spawned..
            if (_spawnedProcessId > 0)
            {
                // The lookup returns null if the spawned process has already exited, and in that
                // case only the tree kill below runs.
                var spawnedProcess = GetProcessById(_spawnedProcessId);
                if (spawnedProcess != null)
                {
                    spawnedProcess.Kill();
                    spawnedProcess.WaitForExit();
                }
            }

            // Always runs after the spawned process is handled, so the wrapped process and any
            // children are killed too.
            KillProcessTree(_process.Id);
        }

        /// <summary>
        /// Kill all the processes in a tree:
        /// - level 0: the root process
        /// - level 1: all direct child processes
        /// - level 2: all child processes of level 1
        /// - etc
        /// </summary>
        /// <param name="rootPID">PID of level 0 process</param>
        public static void KillProcessTree(int rootPID)
        {
            // Mono reports Unix on Linux; every other platform is treated as Windows.
            if(Environment.OSVersion.Platform == PlatformID.Unix)
            {
                KillProcessTreeLinux(rootPID);
            }
            else
            {
                KillProcessTreeWindows(rootPID);
            }
        }

        /// <summary>
        /// Kill all the processes in a Windows process tree.
        /// </summary>
        /// <param name="pid">PID of level 0 process</param>
        private static void KillProcessTreeWindows(int pid)
        {
            // /T kills the whole tree under the PID, and /F forces termination.
            var processStartInfo = new ProcessStartInfo("taskkill.exe", string.Format("/PID {0} /T /F", pid));
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            using (var killProcess = Process.Start(processStartInfo))
            {
                // Output is read until it ends before WaitForExit so that a full pipe cannot block
                // taskkill.
                while (!killProcess.StandardOutput.EndOfStream)
                {
                    Console.WriteLine(killProcess.StandardOutput.ReadLine());
                }

                killProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Kill all the processes in a Linux process tree.
        /// </summary>
        /// <param name="rootPID">PID of level 0 process</param>
        private static void KillProcessTreeLinux(int rootPID)
        {
            //get the target process
            Process rootProcess = GetProcessById(rootPID);

            //build arguments for kill command
            string args = "-9 ";
            string signal = Environment.GetEnvironmentVariable("RSM_KILL_SIGNAL");
            // The signal is accepted only if every character is a letter or digit, so it cannot
            // inject extra arguments into the kill command line; otherwise -9 is used.
            if (!string.IsNullOrEmpty(signal) && Array.TrueForAll(signal.ToCharArray(), char.IsLetterOrDigit))
            {
                args = string.Format("-s {0} ", signal);
            }
            List<int> children = new List<int>();
            // Lists the whole subtree, e.g. root 100 with child 101 and grandchild 102 gives "kill
            // -9 101 102 100".
            FindChildProcessesLinux(rootPID, ref children);
            Console.WriteLine("Found {0} child processes", children.Count);
            foreach (int childPid in children)
            {
                args = args + childPid.ToString() + " ";
            }
            args += rootPID.ToString();
            Console.WriteLine("kill {0}",args);

            using (Process kill = Process.Start("kill", args))
            {
                kill.WaitForExit();
            }
            if (rootProcess != null)
            {
                //wait for target process to die
                rootProcess.WaitForExit(5000);
                // Gives the root 5 seconds to exit after the signal, then kills it with
                // Process.Kill.
                if (!rootProcess.HasExited)
                {
                    //still alive - brute force kill
                    rootProcess.Kill();
                }
            }

        }

        /// <summary>
        /// Get the process based on it PID. Return null if the process can't be found.
        /// </summary>
        /// <param name="PID">Process Id of the process to find</param>
        /// <returns>The process if found.</returns>
        private static Process GetProcessById(int PID)
        {
            Process process = null;
            try
            {
                // Throws for a PID that no longer exists; that case becomes null so the caller can
                // skip waiting.
                process = Process.GetProcessById(PID);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Process {0} not found: {1}",PID,ex.Message);
            }
            return process;
        }

        /// <summary>
        /// Find and process the child1 children of a process.
        /// </summary>
        /// <param name="parent">PID of the target process</param>
        /// <param name="children">target list to add the processId to</param>
        private static void FindChildProcessesLinux(int parent, ref List<int> children)
        {
            ProcessStartInfo pgrep = new ProcessStartInfo("pgrep",string.Format("-P {0}",parent));
            pgrep.UseShellExecute = false;
            pgrep.RedirectStandardOutput = true;
            pgrep.RedirectStandardError = true;

            using (Process query = Process.Start(pgrep))
            {
                // Waits before reading; pgrep prints one PID per line, which is small enough not
                // to fill the pipe.
                query.WaitForExit();
                while (!query.StandardOutput.EndOfStream)
                {
                    string line = query.StandardOutput.ReadLine();
                    int childPid;
                    if (int.TryParse(line, out childPid))
                    {
                        children.Add(childPid);
                    }
                }
            }

            // Grandchildren are gathered in a separate list because the children list cannot be
            // changed while it is being enumerated.
            List<int> grandChildren = new List<int>();
            foreach (var child in children)
            {
                // Recurses depth-first; each level's results are appended after its parents.
                FindChildProcessesLinux(child, ref grandChildren);
            }

            children.AddRange(grandChildren);
        }

        /// Gets the process id of the process spawned from this process
        private int GetSpawnedProcessId()
        {
            try
            {
                // Without a set name there is nothing to search for, so -1 is returned.
                var spawnedProcessName = SpawnedProcessName;
                if (spawnedProcessName != null)
                {
                    PerformanceCounter counter = null;
                    var performanceCounterLibrary =
                        (AsyncPerformanceCounterLibrary) AppDomain.CurrentDomain.GetData("AsyncPerformanceCounterLibrary");
                    if (performanceCounterLibrary != null)
                    {
                        counter = performanceCounterLibrary.GetCounterBySpawnedNameAndParentId(_process.Id, SpawnedProcessName, "ID Process");
                    }
                    else
                    {
                        counter = (new AsyncPerformanceCounterLibrary()).GetCounterBySpawnedNameAndParentId(_process.Id,
                            SpawnedProcessName, "ID Process");
                    }

                    // The "ID Process" counter's raw value is the PID.
                    return (int) counter.RawValue;
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
            
            return -1;
        }


        #endregion IProcess Members

        #region IDisposable Members

        public void Dispose()
        {
            // Stops async reads first so no callback touches the process after it is disposed.
            CancelAsyncOutputRead();

            var lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(_timerLockObject, ref lockTaken);
                if (_streamFlushTimer != null)
                {
                    // Normally already null here, because CancelAsyncOutputRead disposes the timer
                    // and clears the field.
                    _streamFlushTimer.Dispose();
                }
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(_timerLockObject);
            }

            if (_process != null)
            {
                _process.Dispose();
            }
        }

        #endregion IDisposable Members
    }
}
