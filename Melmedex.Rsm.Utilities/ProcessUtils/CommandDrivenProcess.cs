#region using statements

using System;
using System.Collections.Generic;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Used to run a process that need input and will be asynchronously
    /// redirected output.
    /// </summary>
    public class CommandDrivenProcess : IDisposable, IFinishableCommand, IInputReceiver
    {
        #region Delegate

        public delegate void LogOutputMessage(string message, OutputSource source);

        #endregion  // Delegate

        #region Event

        public event LogOutputMessage LogOutput;

        #endregion  // Event

        #region Fields

        private readonly string _arguments = string.Empty;

        /// <summary>
        /// Extra environment variables for the child process
        /// </summary>
        private readonly Dictionary<string, string> _environment;

        private readonly string _fileName = string.Empty;

        private readonly string _workingDir = string.Empty;

        /// <summary>
        /// Used to run the process
        /// </summary>
        private IProcess _process;

        private bool _disposed;
        #endregion  // Fields

        #region Constructor

        /// <summary>
        /// Parametrized Constructor
        /// </summary>
        /// <param name="fileName">The file name of the program to run.</param>
        /// <param name="arguments">The arguments to that program.</param>
        /// <param name="workingDir">The directory to run that program in.</param>
        public CommandDrivenProcess(string fileName, string arguments, string workingDir)
        {
            // No checks here; an empty working directory is refused later, when Run is called.
            _fileName   = fileName;
            _arguments  = arguments;
            _workingDir = workingDir;
            _environment = new Dictionary<string, string>();
        }

        #endregion  // Constructor

        #region Properties

        /// <summary>
        /// This is a dictionary of any "special" environment variables you want to
        /// set for the process you are running.  Calls to Run() may throw and Exception
        /// if you add any environment variables that are not able to be added, such as
        /// duplicate keys, etc.  In these cases, Run() will still return true as we will
        /// attempt to start the application, but you may run into unexpected behavior with 
        /// the application.
        /// </summary>
        public Dictionary<string, string> EnvironmentVariables
        {
            get { return _environment; }
        }

        #endregion  // Properties

        #region Methos

        /// <summary>
        /// This method runs the program.  May throw an Exception
        /// See the warnings for EnvironmentVariables property.  Calls back
        /// in the event handler with each line of standard output.
        /// </summary>
        /// <param name="hToken">The user token</param>
        /// <returns>True if able to run the program, false otherwise.</returns>
        public bool Run(IntPtr hToken)
        {
            if (string.IsNullOrEmpty(_workingDir))
            {
                // The message text is passed as the parameter-name argument of
                // ArgumentNullException.
                throw new ArgumentNullException("CommandDrivenProcess: working directory not specified");
            }
            
            // user wants us to send input to the process
            _process = ProcessManager.Start(_fileName, _arguments, _workingDir, RedirectionMode.AsyncRedirectionMode,
                                            _environment, true, hToken);
            if (_process == null)
            {
                return false;
            }
            // The handler is attached before reading starts, so no early line is missed.
            _process.OutputDataReceived += OnOutputRecieved;

            _process.BeginAsyncOutputRead();
            return true;
        }

        /// <summary>
        /// This method runs the program.  May throw an Exception
        /// See the warnings for EnvironmentVariables property.  Calls back
        /// in the event handler with each line of standard output.
        /// </summary>
        /// <returns>True if able to run the program, false otherwise.</returns>
        public bool Run()
        {
            return Run(IntPtr.Zero);
        }

        /// <summary>
        /// Ends the command.
        /// </summary>
        public void EndCommand()
        {
            if (_process != null)
            {
                _process.Dispose();
                _process = null;
            }
        }

        /// <summary>
        /// Used to stop the application.
        /// </summary>
        public void Kill()
        {
            if (_process == null)
            {
                return;
            }
            // stop the asynchronous callbacks
            _process.CancelAsyncOutputRead();
            // Throws only if no process exists, which the null check above rules out.
            if (IsCommandDone())
            {
                return;
            }
            _process.Kill();
        }

        /// <summary>
        /// Used to monitor when a process has completed.
        /// </summary>
        /// <returns>True if the process has exited, false otherwise.  Throws if the command has not been run.</returns>
        public bool IsCommandDone()
        {
            if (_process != null)
            {
                return _process.HasExited;
            }
            // Kill and ExitCode avoid this throw by checking for null first.
            throw new ApplicationException("CommandDrivenProcess: Command has not yet been run");
        }

        /// <summary>
        /// Send a string to the child process
        /// </summary>
        /// <param name="command">The string to send.  Any EOL characters are added to this.</param>
        public void SendLine(String command)
        {
            if (_process == null)
            {
                return;
            }
            _process.WriteStandardInput(command);
        }

        /// <summary>
        /// Send charaters to the child process.
        /// </summary>
        /// <param name="data">The characters to send.</param>
        public void Send(char[] data)
        {
            if (_process == null)
            {
                return;
            }
            _process.WriteStandardInput(data);
        }

        /// <summary>
        /// This returns the exit code of the process.
        /// </summary>
        public int ExitCode
        {
            get
            {
                // Check the condition first
                return ((_process != null) && _process.HasExited ? _process.ExitCode : -1);
            }
        }

        /// <summary>
        /// Returns the unique process id of the process.
        /// </summary>
        public int ProcessId
        {
            // Throws NullReferenceException if called before Run or after EndCommand.
            get { return _process.Id; }
        }

        #endregion  // Methods

        #region Event handler

        /// <summary>
        /// The event handler to return information with.  This is the proper way to 
        /// get output from the application you Run().
        /// </summary>
        /// <param name="Sender">The IProcess that sent his event.  May be null..</param>
        /// <param name="dataRecievedEvent">The argument with the message.</param>
        private void OnOutputRecieved(object Sender, DataReceivedEventArgs dataRecievedEvent)
        {
            if (LogOutput != null)
            {
                LogOutput(dataRecievedEvent.Data, dataRecievedEvent.Source);
            }
        }
        #endregion  // Event handler

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~CommandDrivenProcess()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Only the managed process is released, and only on an explicit Dispose; the finalizer
        /// path just sets the flag.
        /// </summary>
        void Dispose(bool disposing)
        {
            // Check to see if Disposed has already been called.
            if (!_disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (_process != null)
                    {
                        _process.Dispose();
                        _process = null;
                    }
                }
                // Note disposing has been done.
                _disposed = true;
            }
        }

        #endregion  // IDispose
    }  // CommandDrivenProcess Class
}
