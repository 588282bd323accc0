using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// An <see cref="ILogger"/> implementation which pipes log information to an underlying <see cref="StreamWriter"/> this could be to a <see cref="FileStream"/> or other suitable output stream.
    /// </summary>
    public class FileLogger: ILogger,IDisposable
    {
        /// <summary>
        /// The writer is null when the file could not be opened, and every member then checks for
        /// that instead of throwing.
        /// </summary>
        private readonly StreamWriter _writer;
        private bool _isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogger"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public FileLogger(string filePath) : this(filePath, false)
        {
        }

        private readonly object _lock= new object();
        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogger"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="append">Whether to append to the file, or overwrite it.</param>
        public FileLogger(string filePath, bool append)
        {
            try
            {
                // With append false, an existing file is overwritten.
                _writer = new StreamWriter(filePath, append);
            }
            catch (IOException ex)
            {
                // Only IOException is caught; other failures, such as access denied or a bad path,
                // still propagate from the constructor.
                _writer = null;
                Console.WriteLine(@"***** Unable to create log file from {0}, file logging is not available. {1}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Disposal takes the same lock as Log, so the writer is not closed in the
                    // middle of a write.
                    lock (_lock)
                    {
                    if (_writer != null)
                    {
                        _writer.Flush();
                        _writer.Close();
                    }
                }
            }
        }
            // The flag is set even when disposing is false, so a later call does nothing.
            _isDisposed = true;
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="FileLogger"/> is reclaimed by garbage collection.
        /// </summary>
        ~FileLogger()
        {
            // The finalizer does not touch _writer, because that managed object may already have
            // been finalized.
            Dispose(false);
        }

        /// <summary>
        /// Writes a message to the underlying stream.
        /// </summary>
        /// <param name="level">The level of the message, this is ignored by this implementation.</param>
        /// <param name="msg">The message to write.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Log(LogLevel level, string msg)
        {
            lock (_lock)
            { 
            if (_writer != null && !string.IsNullOrEmpty(msg))
            {
                _writer.WriteLine(msg);
                // Each line is flushed at once, so the file is complete up to the last message if
                // the process stops.
                _writer.Flush();
            }
        }
    }
}
}
