using System;
using System.IO;
using System.Threading;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// A named, non-recursive mutex shared between processes through a lock file: the owner keeps the
    /// file open without sharing and locked. Used where the system mutex isn't available.
    /// </summary>
    public sealed class FileBasedMutex : IMutex
    {
        private const int PollMilliseconds = 50;
        private readonly string _path;
        private FileStream _stream;
        private bool _disposed;

        public FileBasedMutex(bool tryToOwnInitially, string name, out bool isOwnedInitially)
            : this(tryToOwnInitially, name, null, out isOwnedInitially)
        {
        }

        /// <summary>
        /// The lock file of a mutex tied to a directory lies in the temporary folder, named after the
        /// mutex and the directory, so that the directory itself gets no extra file. Each account has its
        /// own lock folder (as a named mutex belongs to its session), which no other account makes unwritable.
        /// </summary>
        public FileBasedMutex(bool tryToOwnInitially, string name, string directory, out bool isOwnedInitially)
        {
            string folder = Path.Combine(Path.GetTempPath(), "RsmMutex_" + Environment.UserName);
            Directory.CreateDirectory(folder);
            string fileName = directory == null ? name
                : name + "_" + ((uint)Path.GetFullPath(directory).ToUpperInvariant().GetHashCode()).ToString("X8");
            _path = Path.Combine(folder, fileName + ".lock");
            isOwnedInitially = tryToOwnInitially && TryAcquire();
        }

        public void WaitOne()
        {
            WaitOne(Timeout.Infinite);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            int index;
            return WaitOne(new WaitHandle[0], millisecondsTimeout, out index);
        }

        public bool WaitOne(WaitHandle breakHandle)
        {
            return WaitOne(breakHandle, Timeout.Infinite);
        }

        public bool WaitOne(WaitHandle breakHandle, int millisecondsTimeout)
        {
            int index;
            return WaitOne(new[] { breakHandle }, millisecondsTimeout, out index);
        }

        public bool WaitOne(WaitHandle[] breakHandles, out int index)
        {
            return WaitOne(breakHandles, Timeout.Infinite, out index);
        }

        /// <summary>
        /// Returns true with index int.MinValue once the mutex is owned; false with the index of the
        /// break handle that fired, or with WaitHandle.WaitTimeout when the time ran out.
        /// </summary>
        public bool WaitOne(WaitHandle[] breakHandles, int millisecondsTimeout, out int index)
        {
            DateTime deadline = millisecondsTimeout == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            while (true)
            {
                if (TryAcquire())
                {
                    index = int.MinValue;
                    return true;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    index = WaitHandle.WaitTimeout;
                    return false;
                }
                index = breakHandles.Length == 0 ? WaitHandle.WaitTimeout : WaitHandle.WaitAny(breakHandles, PollMilliseconds);
                if (index != WaitHandle.WaitTimeout)
                {
                    return false;
                }
                if (breakHandles.Length == 0)
                {
                    Thread.Sleep(PollMilliseconds);
                }
            }
        }

        public void ReleaseMutex()
        {
            if (_stream == null)
            {
                throw new ApplicationException("The mutex is not owned: " + _path);
            }
            _stream.Dispose();
            _stream = null;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _stream?.Dispose();
                _stream = null;
                _disposed = true;
            }
        }

        private bool TryAcquire()
        {
            if (_stream != null)
            {
                return false;
            }
            FileStream stream = null;
            try
            {
                // No sharing keeps other handles of this process out; the lock keeps other processes out.
                stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                stream.Lock(0, 1);
                _stream = stream;
                return true;
            }
            catch (IOException)
            {
                stream?.Dispose();
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                stream?.Dispose();
                return false;
            }
        }
    }
}
