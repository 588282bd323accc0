/*
 * Starts an external help viewer process, finds the TCP port it listens on, and sends it help
 * topic lines over a localhost connection. ShowHelp queues SendContent on a thread-pool thread;
 * when no connection exists, StartHelp runs StartHelpServer, DeterminePort and OpenStream in that
 * order, then the message is written. The port is found by a nested reader that polls a shared
 * port list file for the line carrying this process's session id. One lock guards the status,
 * client and writer, and the connect and wait loops release it between attempts so QuitHelp can
 * abort a connection in progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Utilities;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Handles communication with anshelp
    /// </summary>
    internal class HelpProvider
    {
        /// <summary>
        /// Set by OpenStream once a connection succeeds; the writer below wraps its network stream.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// Non-null only after a successful OpenStream; QuitHelp closes it and sets it back to
        /// null.
        /// </summary>
        private StreamWriter _clientStream;
        

        /// <summary>
        /// Counts consecutive failed writes; reset to zero after any successful write, and
        /// resending stops once it passes 3.
        /// </summary>
        private int _writeMessageRetryCount;

        /// <summary>
        /// Starts as Disconnected (the enum's default value) and moves through Connecting to
        /// Connected; QuitHelp may set Aborted while a connection attempt is in progress.
        /// </summary>
        private HelpStatus _helpStatus;

        /// <summary>
        /// Passed to the viewer as --sessionID and matched by PortReader to pick this process's
        /// line out of the shared port file.
        /// </summary>
        private static readonly string HelpSessionId;

        /// <summary>
        /// Guards _helpStatus, _client and _clientStream across ShowHelp worker threads and
        /// QuitHelp.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Quits anshelp
        /// </summary>
        public void QuitHelp()
        {
            // Waits at most 1.5 s for the lock, and the rest of the method runs whether or not it
            // was obtained.
            var lockTaken = Monitor.TryEnter(_lock, TimeSpan.FromMilliseconds(1500));
            // During a connection attempt only the status is changed; OpenStream sees Aborted
            // after its next attempt, resets to Disconnected and returns false.
            if (_helpStatus == HelpStatus.Connecting)
            {
                _helpStatus = HelpStatus.Aborted;
                if (lockTaken)
                {
                    Monitor.Exit(_lock);
                }
                return;
            }
            try
            {
                // The stream is only written when connected; any write error is swallowed so
                // shutdown still closes the writer.
                if (_helpStatus == HelpStatus.Connected)
                {
                    _clientStream.WriteLine("QUIT:");
                }
            }
            catch (Exception)
            {
                // ignored
            }
            if (_clientStream != null)
            {
                _clientStream.Close();
                _clientStream = null;
            }

            _helpStatus = HelpStatus.Disconnected;
            if (lockTaken)
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Shows custom help topic inside anshelp
        /// </summary>
        public void ShowHelp(string helpId)
        {
            // Returns at once; the send, including starting the viewer if needed, runs on a
            // thread-pool thread.
            Action<string> action = SendContent;
            action.BeginInvoke(helpId, null, null);
        }

        #region private members

        private void SendContent(string content)
        {
            try
            {
                Monitor.Enter(_lock);
                // Monitor is reentrant, so without this exit the lock would be held twice and the
                // single exits inside StartHelp and OpenStream would not let other threads in.
                if (_helpStatus != HelpStatus.Connected)
                {
                    // StartHelp takes the lock itself, so it is released here to keep it held once.
                    bool started;
                    Monitor.Exit(_lock);
                    try
                    {
                        started = StartHelp();
                    }
                    finally
                    {
                        Monitor.Enter(_lock);
                    }
                    // A false result means another attempt was aborted or stuck, or this attempt
                    // was aborted, so nothing is written.
                    if (!started)
                    {
                        return;
                    }
                }
                WriteMessageToStream(content);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Starts anshelp application
        /// </summary>
        private bool StartHelp()
        {
            lock (_lock)
            {
                if (_helpStatus == HelpStatus.Connected)
                {
                    return true;
                }

                // Another thread is mid-connection: poll up to 30 times at 100 ms, about 3 s,
                // releasing the lock each time so that thread can progress.
                if ((_helpStatus == HelpStatus.Connecting) || (_helpStatus == HelpStatus.Aborted))
                {
                    var retryCount = 0;
                    while (retryCount++ < 30)
                    {
                        Monitor.Exit(_lock);
                        Thread.Sleep(100);
                        Monitor.Enter(_lock);
                        if (_helpStatus == HelpStatus.Connected)
                        {
                            return true;
                        }

                        // The other attempt gave up, so this thread breaks out and starts a new
                        // viewer itself.
                        if (_helpStatus == HelpStatus.Disconnected)
                        {
                            break;
                        }
                    }
                    // Still Connecting or Aborted after about 3 s, so this attempt gives up.
                    if (_helpStatus != HelpStatus.Disconnected)
                    {
                        return false;
                    }
                }

                // Each step either returns true or throws; the false branches here are not reached
                // by the code as shown.
                var success = StartHelpServer();
                if (!success)
                {
                    return false;
                }

                int port;
                success = DeterminePort(out port);
                if (!success)
                {
                    return false;
                }

                success = OpenStream(port);
                return success;
            }
        }

        private bool StartHelpServer()
        {
            var awpLocale = ApplicationConfiguration.AwpLocaleEnvironmentVariable;
            // Without the locale variable the viewer is asked for "en-us".
            if (string.IsNullOrEmpty(awpLocale))
            {
                awpLocale = "en-us";
            }
            var helpserverClassPath = ApplicationConfiguration.GetHelpServerClassPath();
            var helpserverExe = GetHelpServerExe(helpserverClassPath);
            var arguments = string.Format("--language {0} --sessionID {1}", awpLocale, HelpSessionId);
            // On Unix the viewer runs under mono: the viewer path becomes the first argument, e.g.
            // "<viewer> --language en-us --sessionID <id>".
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // start help under mono
                arguments = helpserverExe + " " + arguments;
                helpserverExe = ProcessHelper.GetMonoExePath();
            }
            // Disposing the Process object only frees the handle; the started viewer keeps
            // running.
            using (var process = new Process())
            {
                process.StartInfo.FileName = helpserverExe;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = true;
                process.Exited += helpserver_Exited;
                try
                {
                    process.Start();
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Exception starting Help Viewer:\n{0}", e.ToString()));
                }
            }

            return true;
        }

        private bool DeterminePort(out int port)
        {
            string portText = null;
            var retryCount = 0;
            var reader = new PortReader();
            reader.Start();

            // Polls every 100 ms for up to 300 tries, about 30 s; if the reader is still busy
            // then, Port is still null and the next check throws.
            while (reader.Reading && (retryCount++ < 300))
            {
                Thread.Sleep(100);
            }
            portText = reader.Port;

            if (portText == null)
            {
                throw new Exception(string.Format("Unable to retrieve com port from Help Server."));
            }
            // If ReadPort gave up, Port holds its descriptive message, so parsing fails and the
            // exception quotes that message as the received text.
            var success = int.TryParse(portText, out port);
            if (!success)
            {
                throw new Exception(string.Format("Unable to retrieve com port from Help Server.{0}Expecting port but received '{1}'",
                    Environment.NewLine, portText));
            }
            if (port == -1)
            {
                throw new Exception(string.Format("Received invalid port from Help Server.{0}Received '{1}' as port",
                    Environment.NewLine, portText));
            }

            return true;
        }

        private bool OpenStream(int port)
        {
            TraceWriter.WriteLine("Connecting to Help Server at port {0}.", port);
            // Set before the loop so QuitHelp can see a connection is pending and mark it Aborted.
            _helpStatus = HelpStatus.Connecting;
            var success = false;
            var retryCount = 0;
            // Up to 50 attempts about 100 ms apart, roughly 5 s, for the viewer to start
            // listening.
            while (!success && (retryCount++ < 50))
            {
                // Released while connecting so QuitHelp can take the lock and abort; taken again
                // in finally before the status check.
                Monitor.Exit(_lock);
                try
                {
                    _client = new TcpClient("localhost", port);
                    success = true;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
                finally
                {
                    Monitor.Enter(_lock);
                }
                if (_helpStatus == HelpStatus.Aborted)
                {
                    _helpStatus = HelpStatus.Disconnected;
                    return false;
                }
            }

            if (!success)
            {
                _helpStatus = HelpStatus.Disconnected;
                throw new System.Exception(string.Format("Unable to connect to Help Server on port {0}.", port));
            }
            var stream = _client.GetStream();
            // AutoFlush sends each WriteLine immediately instead of leaving it buffered.
            _clientStream = new StreamWriter(stream)
            {
                AutoFlush = true
            };
            _helpStatus = HelpStatus.Connected;
            return true;
        }

        private void WriteMessageToStream(string message)

        {
            try
            {
                // Lines without a colon are treated as topic ids and prefixed, e.g. "topic42"
                // becomes "WB2:topic42", while "QUIT:" passes unchanged.
                if (!message.Contains(":"))
                {
                    message = string.Format("WB2:{0}", message);
                }
                _clientStream.WriteLine(message);
                _writeMessageRetryCount = 0;
            }
            catch (System.IO.IOException e)
            {
                // Marking Error before QuitHelp makes it skip the QUIT write and just close the
                // writer; this thread already holds the lock, so its TryEnter succeeds at once.
                _helpStatus = HelpStatus.Error;
                QuitHelp();
                if (_writeMessageRetryCount++ < 3)
                {
                    // Resends asynchronously through a fresh connection; the message already has a
                    // colon, so it is not prefixed again. After 3 failed resends the error is
                    // thrown.
                    ShowHelp(message);
                }
                else
                {
                    throw new Exception(string.Format("Error writing '{0}' to Help Server stream.", message), e);
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Error writing '{0}' to Help Server stream.", message), e);
            }
        }

        private void helpserver_Exited(object sender, EventArgs e)
        {
            var p = sender as Process;
            // Only exit code 1 is reported; other exit codes are ignored.
            if (p.ExitCode == 1)
            {
                throw new Exception(string.Format("Help Server exited with Code 1. {0}", Environment.NewLine));
            }
        }

        private static string GetHelpServerExe(string helpServerClassPath)
        {
            // Builds "<classpath>/HelpViewer/MELMEDEXHelpViewer.exe" with the platform's separator
            // and throws if that file does not exist.
            var helpserverExe = string.Format("{0}{1}HelpViewer{1}MELMEDEXHelpViewer.exe", helpServerClassPath,
                Path.DirectorySeparatorChar);
            if (!File.Exists(helpserverExe))
            {
                throw new Exception(string.Format("Help Server ({0}) not found", helpserverExe));
            }
            return helpserverExe;
        }

        #endregion

        #region nested classes and enums

        /// <summary>
        /// Reads the viewer's port on a background delegate; callers poll Reading and then read
        /// Port.
        /// </summary>
        private class PortReader
        {
            #region fields

            private readonly string _pidfilepath;
            private string _port;
            private bool _reading;

            #endregion

            #region ctors

            public PortReader()
            {
                // The port list file lives in an anshelp folder under the application data
                // directory and may hold lines from several viewer sessions.
                _pidfilepath = string.Format("{0}{1}anshelp{1}port.list", ApplicationConfiguration.MelmedexApplicationDataDirectoryPath,
                    Path.DirectorySeparatorChar);
            }

            #endregion

            #region public methods

            /// <summary>
            /// _reading is set before the asynchronous read starts so a poll right after Start
            /// cannot see it as finished.
            /// </summary>
            public void Start()
            {
                _reading = true;
                ReadPortDelegate action = ReadPort;
                AsyncCallback callback = ReadingComplete;
                action.BeginInvoke(callback, null);
            }

            public bool Reading
            {
                get { return _reading; }
            }

            public string Port
            {
                get { return _port; }
            }

            #endregion

            #region private methods

            private string ReadPort()
            {
                var found = false;
                var retryCount = 0;
                // With no session id the token "NoID" is matched instead.
                var currentSessionToken = String.IsNullOrEmpty(HelpSessionId) ? "NoID" : HelpSessionId;
                // Up to 10 passes with a 2 s pause, about 20 s in total, waiting for the viewer to
                // write its line.
                while (!found && (retryCount++ < 10))
                {
                    if (File.Exists(_pidfilepath))
                    {
                        try
                        {
                            // ReadWrite sharing lets the file be read while the viewer still holds
                            // it open for writing.
                            using (
                                var sr =
                                    new StreamReader(new FileStream(_pidfilepath, FileMode.Open, FileAccess.Read,
                                        FileShare.ReadWrite)))
                            {
                                string line;
                                while ((line = sr.ReadLine()) != null)
                                {
                                    // Only lines with exactly one colon count: "5123: ABCD" gives
                                    // port "5123" and token "ABCD", which matches when it ends
                                    // with the session id, ignoring case.
                                    var split = line.Split(':');
                                    if (split.Length == 2)
                                    {
                                        var sessionToken = split[1].Trim();
                                        if (sessionToken.EndsWith(currentSessionToken, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            found = true;
                                            return split[0];
                                        }
                                    }
                                }
                                sr.Close();
                            }
                        }
                        catch (IOException)
                        {
                            // ignored
                        }
                    }
                    Thread.Sleep(2000);
                }

                // The failure is returned as text rather than thrown; DeterminePort turns it into
                // a parse error.
                return string.Format("Could not find Help Server port for sessionId({0}) in {1}", HelpSessionId, _pidfilepath);
            }

            private void ReadingComplete(IAsyncResult ar)
            {
                // The async result carries the delegate that was invoked, whose EndInvoke yields
                // the string ReadPort returned.
                var result = (AsyncResult)ar;
                var readPort = (ReadPortDelegate)result.AsyncDelegate;
                _port = readPort.EndInvoke(ar);
                // Cleared after _port is set so a poller that sees Reading false also sees the
                // port.
                _reading = false;
            }

            #endregion

            #region nested delegate class

            private delegate string ReadPortDelegate();

            #endregion
        }

        /// <summary>
        /// Connecting and Aborted make StartHelp wait for the other attempt; Error is set by a
        /// failed write just before QuitHelp resets to Disconnected.
        /// </summary>
        enum HelpStatus
        {
            Disconnected,
            Connecting,
            Connected,
            Error,
            Aborted,
        }

        #endregion

        #region ctor

        public HelpProvider()
        {
            // nothing here
        }

        static HelpProvider()
        {
            // The id is generated once per process, so each process has its own session id.
            HelpSessionId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        #endregion
    }
}
