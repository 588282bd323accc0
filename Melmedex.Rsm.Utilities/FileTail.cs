using System;
using System.Text;
using System.Timers;
using System.IO;
using System.Threading;
 

namespace Melmedex.Rsm.Utilities
{

    /// <summary>
    /// Provides event data for the FileTail.MoreData event.
    /// </summary>
    public sealed class NewDataAvailableEventArgs : EventArgs
    {
        private readonly string _data;

        public NewDataAvailableEventArgs(string data)
        {
            _data = data;
        }

        /// <summary>
        /// Avalable data read from the file.
        /// </summary>
        public string Data
        {
            get { return _data; }
        }
    }

    /// <summary>
    /// Provides data from the end of a file as it is written.
    /// Polling Interval and Tailbytes property set to default values.
    /// </summary>
    public class FileTail : IDisposable
    {
        /// <summary>
        /// Event is raised when new data is available.
        /// </summary>
        public event EventHandler<NewDataAvailableEventArgs> MoreData;

        #region Privates

        private FileSystemWatcher _fileWatcher;
        private System.Timers.Timer _timer;
        private string _filepath = string.Empty;
        /// <summary>
        /// Byte offset just past the last data handed to MoreData; the next read starts here.
        /// </summary>
        private long _previousSeekPosition;
        /// <summary>
        /// This sets both the read buffer size and how much trailing data a single event can carry.
        /// </summary>
        private int _maxBytesToRead = 2048000;
        private int _pollingInterval = 5000;

        private bool _isEnabled = true;

        private bool _doAggressivePolling;

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public FileTail(string filepath)
        {
            _filepath = filepath;
        }

        /// <summary>
        /// Set constructor for DoAggressivePolling.  There are 2 different polling methods, where the default method 
        /// uses System.IO.FileSystemWatcher to "watch" the file for changed. The other method sets a timer, and 
        /// checks the file for changes at the time period set by PollingInterval.  
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="doAggressivePolling"></param>
        public FileTail(string filepath, bool doAggressivePolling)
        {
            _filepath = filepath;
            _doAggressivePolling = doAggressivePolling;
        }

        /// <summary>
        /// If false, events are not raised.  Defaults to true.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// Ready the listener, and begins processing.
        /// </summary>
        public void Start()
        {
            // With no path, Start does nothing and neither a watcher nor a timer is created.
            if (string.IsNullOrEmpty(_filepath))
            {
                return;
            }

            _previousSeekPosition = 0;
            var fi = new FileInfo(_filepath);

            if (_doAggressivePolling)
            {
                _timer = new System.Timers.Timer();
                _timer.Interval = _pollingInterval;
            }
            else
            {
                _fileWatcher = new FileSystemWatcher();
                _fileWatcher.IncludeSubdirectories = false;
                _fileWatcher.Path = fi.DirectoryName;
                _fileWatcher.Filter = fi.Name;
            }

            // When the file is missing, only its creation is awaited (watcher) or the timer runs;
            // the first read happens on a later event.
            if (!fi.Exists)
            {
                if (_doAggressivePolling) // must be using timer
                {
                    // The timer path is subscribed here, and InternalStart never runs in this
                    // case, so timerElapsed is attached only once.
                    _timer.Elapsed += timerElapsed;
                    _timer.Enabled = true;
                    _timer.Start();

                }
                else // must be using FileSystemWatcher
                {
                    _fileWatcher.Created += FileCreatedHandler;
                    _fileWatcher.EnableRaisingEvents = true;
                }
                return;
            }

            // Data already in the file is sent right away, before any change events, so the reader
            // starts with the current content.
            checkFile();
            InternalStart();
        }

        /// <summary>
        /// Stops the file listener.
        /// </summary>
        public void Stop()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
            }
            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Stop();
                _timer.Dispose();
            }
            // One last read after monitoring stops picks up anything written since the previous
            // event.
            if (_fileWatcher != null || _timer != null)
            {
                checkFile();
            }
        }

        /// <summary>
        /// Get or set the number of bytes read within the file.  Defaults to 2048000 bytes.
        /// </summary>
        public int MaxBytesToRead
        {
            get { return _maxBytesToRead; }
            set { _maxBytesToRead = value; }
        }

        /// <summary>
        /// Get or set the polling interval in milliseconds.  Defaults to 5 seconds (5000 milliseconds).
        /// </summary>
        public int PollingInterval
        {
            get { return _pollingInterval; }
            set { _pollingInterval = value; }
        }

        /// <summary>
        /// Reads the whole file as UTF-8 regardless of the tail position; returns null when the
        /// file does not exist.
        /// </summary>
        public string GetAllDataAvailable()
        {
            string data;
            if (File.Exists(_filepath))
            {
                using (var sr = new StreamReader(_filepath, Encoding.UTF8))
                {
                    data = sr.ReadToEnd();
                }
            }
            else
            {
                return null;
            }
            return data;
        }

        #region Events

        /// <summary>
        /// Starts the chosen monitoring option.
        /// </summary>
        private void InternalStart()
        {
            if (_doAggressivePolling)
            {
                _timer.Elapsed += timerElapsed;
                _timer.Enabled = true;
                _timer.Start();
            }
            else
            {
                _fileWatcher.Changed += FileChangedHandler;
                _fileWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// The watcher's Created event leads to InternalStart, which adds the Changed handler and
        /// turns raising events on.
        /// </summary>
        private void FileCreatedHandler(object source, FileSystemEventArgs e)
        {
            InternalStart();
        }

        private void FileChangedHandler(object source, FileSystemEventArgs e)
        {
            checkFile();
        }

        /// <summary>
        /// Handles the elapsed time for the timer when it is enabled.
        /// </summary>
        private void timerElapsed(object sender, ElapsedEventArgs e)
        {
            checkFile();
        }

        /// <summary>
        /// Checks the file, reads the file, send the file modification to the client.
        /// </summary>
        private void checkFile()
        {
            // When disabled, no read happens and the position does not move, so whatever is
            // written in the meantime comes out on the next enabled check.
            if (!_isEnabled)
            {
                return;
            }

            // Timer and watcher callbacks run on pool threads; the lock keeps two reads from using
            // the same offset at once.
            lock (this)
            {
                bool trimmed = false;
                bool isStreamRead = false;
                var buffer = new byte[_maxBytesToRead];
                int count = 0;

                if (File.Exists(_filepath))
                {
                    // ReadWrite sharing lets the writer go on appending while this reads.
                    using (var fs = new FileStream(_filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (fs.Length > _previousSeekPosition)
                        {
                            // If the backlog is bigger than the buffer, the older part is skipped.
                            // For example, with 5,000,000 new bytes and a 2,048,000 buffer,
                            // reading starts 2,048,000 bytes before the end.
                            if (fs.Length - _previousSeekPosition > _maxBytesToRead)
                            {
                                _previousSeekPosition = fs.Length - _maxBytesToRead;
                                trimmed = true;
                            }
                            _previousSeekPosition = fs.Seek(_previousSeekPosition, SeekOrigin.Begin);
                            count = fs.Read(buffer, 0, _maxBytesToRead);
                            isStreamRead = true;
                        }
                        fs.Close();
                    }

                    if (isStreamRead)
                    {
                        // The position advances by the bytes actually read, not by fs.Length, so a
                        // short read is continued on the next check.
                        _previousSeekPosition += count;

                        EventHandler<NewDataAvailableEventArgs> dataAvailable = MoreData;
                        if (dataAvailable != null)
                        {
                            var chunk = new byte[count];
                            Buffer.BlockCopy(buffer, 0, chunk, 0, count);
                            // Each chunk is decoded on its own, so a multi-byte UTF-8 character
                            // split across a boundary comes out garbled.
                            var data = Encoding.UTF8.GetString(chunk);

                            // The "..." prefix shows readers that data was skipped before this
                            // chunk.
                            string finaldata = string.Format("{0}{1}", ((trimmed) ? "..." : string.Empty), data);
                                                     
                            dataAvailable.Invoke(this, new NewDataAvailableEventArgs(finaldata));
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Calls the Stop method.  This is the I/IDisposable implementation.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
