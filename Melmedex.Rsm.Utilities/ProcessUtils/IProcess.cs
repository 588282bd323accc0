using System;
using System.Diagnostics;
using System.IO;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Interface which represent a process.
    /// </summary>
    public interface IProcess : IDisposable
    {
        #region Properties

        /// <summary>
        /// Gets the process id.
        /// </summary>
        /// <value>The process id.</value>
        int Id { get; }

        /// <summary>
        /// Gets the name of the process.
        /// </summary>
        /// <value>The name of the process.</value>
        string ProcessName { get; }

        /// <summary>
        /// Gets the name of the spawned process.
        /// </summary>
        /// <value>The name of the spawned process.</value>
        string SpawnedProcessName { get; }
        
        /// <summary>
        /// Gets the id of the spawned process.
        /// </summary>
        /// <value>Id of the program started by the user as opposed to a shell program .</value>
        int SpawnedProcessId { get; }

        /// <summary>
        /// Gets the command that was executed.
        /// </summary>
        /// <value>The command.</value>
        string Command { get; }

        /// <summary>
        /// Gets a value indicating whether this instance has completed.
        /// </summary>
        /// <value>
        /// true if this instance has completed; otherwise false.
        /// </value>
        bool HasCompleted { get; }
        
        /// <summary>
        /// Gets a value indicating whether this process has exited.
        /// </summary>
        /// <value>true if the process has exited; otherwise false.</value>
        bool HasExited { get; }

        /// <summary>
        /// Gets the process exit code.
        /// </summary>
        /// <value>The exit code.</value>
        int ExitCode { get; }

        /// <summary>
        /// Gets the process's standard input stream.
        /// </summary>
        /// <value>The standard input stream.</value>
        StreamWriter StandardInput { get; }

        /// <summary>
        /// Gets the process's standard output stream.
        /// </summary>
        /// <value>The standard output stream.</value>
        StreamReader StandardOutput { get; }
        
        /// <summary>
        /// Gets the process's standard error stream.
        /// </summary>
        /// <value>The standard error stream.</value>
        StreamReader StandardError { get; }

        /// <summary>
        /// Occurs when the process writes standard output data to the redirected stream.
        /// </summary>
        EventHandler<DataReceivedEventArgs> OutputDataReceived { get;set;}

        /// <summary>
        /// Gets the process start info.
        /// </summary>
        /// <value>Process start info.</value>
        ProcessStartInfo StartInfo { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Kills and terminates the  process.
        /// The user must call HasExited to ensure that the process has indeed exited
        /// </summary>
        void Kill();

        /// <summary>
        /// Waits until the process has exited.
        /// </summary>
        ///<param name="timeout">The amount of time in millisecond to wait.</param>
        /// <returns>true if the process has been exited. false if the process is still running but has been signaled to terminate</returns>
        bool WaitForExit(int timeout);

        /// <summary>
        /// Begins the async output read. Must be called after the operating system process is started
        /// </summary>
        void BeginAsyncOutputRead();

        /// <summary>
        /// Cancels the async output read. Must be called after the operating system process is started
        /// </summary>
        void CancelAsyncOutputRead();

        /// <summary>
        /// Writes a line to the process standard input stream
        /// </summary>
        /// <param name="line">line to write</param>
        void WriteStandardInput(string line);

        /// <summary>
        /// Writes data to the process standard input stream
        /// </summary>
        /// <param name="data">data to write</param>
        void WriteStandardInput(char[] data);

        #endregion
    }
}
