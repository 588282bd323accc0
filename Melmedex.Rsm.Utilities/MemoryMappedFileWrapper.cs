using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Wrapper around System.IO.MemoryMappedFiles to fix compatibility issues with Mono on Linux.
    /// </summary>
    /// <remarks>
    /// On Windows, create MemoryMappedFiles normally
    /// On Linux, simulate with normal file storage.
    /// Mono supports MemoryMappedFiles but it is unusable for interprocess communication.
    /// </remarks>
    public static class MemoryMappedFileWrapper
    {
        /// <summary>
        /// Capacity in bytes of the shared file; only the first eight bytes are used, holding the
        /// port and the process id as two 32-bit integers.
        /// </summary>
        private const int MmfCapacity = 1000;

        /// <summary>
        /// Check if a named MemoryMappedFile has been created. On Unix, simulate.
        /// </summary>
        /// <param name="name">MemoryMappedFile name.</param>
        /// <returns>true if the MemoryMappedFile has been created; false otherwise</returns>
        private static bool Exists(string name)
        {
            // On Windows, existence is probed by opening the named mapping, since there is no file
            // on disk to look for.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                try
                {
                    using (OpenExisting(name))
                    {
                        return true;
                    }
                }
                catch (FileNotFoundException e)
                {
                    LogService.Log(LogLevel.DEBUG, SystemMessage.Format("MemoryMappedFile {0} not found: {1}", name, e.Message));
                    return false;
                }
            }

            // On Unix the mapping is an ordinary file, so its presence on disk answers the
            // question.
            return File.Exists(name);
        }

        /// <summary>
        /// Opens a memory-mapped file that has the specified name from the system. On Unix, simulate.
        /// </summary>
        private static MemoryMappedFile OpenExisting(string name)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return MemoryMappedFile.OpenExisting(WindowsMffName(name), MemoryMappedFileRights.ReadWriteExecute);
            }

            // Opened read-only on Unix because callers of this path only read the port and process
            // id.
            return MemoryMappedFile.CreateFromFile(name, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        }

        /// <summary>
        /// Creates a new named memory-mapped file with the specified capacity. On Unix, simulate.
        /// </summary>
        /// <param name="name">A name for the memory-mapped file</param>
        /// <param name="capacity">The maximum size, in bytes, to allocate to the memory-mapped file.</param>
        /// <returns>A MemoryMappedFile instance that has the specified name and capacity.</returns>
        private static MemoryMappedFile CreateNew(string name, int capacity)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return MemoryMappedFile.CreateNew(WindowsMffName(name), capacity);
            }
            // The file is zero-filled to the full capacity before mapping, since CreateFromFile
            // with no capacity takes the size from the file; an empty file could not be mapped.
            List<byte> bytes = new List<byte>(capacity);
            for (int i = 0; i < capacity; i++)
            {
                bytes.Add(0);
            }
            File.WriteAllBytes(name, bytes.ToArray());
            // Permissions are adjusted after writing so other processes can open the simulated
            // mapping.
            PathHelper.ChmodFileLinux(Path.GetDirectoryName(name), Path.GetFileName(name), "22");
            return MemoryMappedFile.CreateFromFile(name);
        }


        /// <summary>
        /// Utility function to build the memory-mapped file name used on Windows.
        /// </summary>
        private static string WindowsMffName(string name)
        {
            return name;
        }


        /// <summary>
        /// Dispose the memory-mapped file and deletes the file if on Linux.
        /// </summary>
        /// <param name="name">MemoryMappedFile name.</param>
        public static void Delete(string name, MemoryMappedFile mmf)
        {
            if (mmf == null)
            {
                throw new ArgumentNullException("mmf");
            }
            // The mapping is disposed before the file is removed so the file is no longer held
            // open when deleted.
            mmf.Dispose();
            // On Windows the named mapping goes away with its last handle, so there is no file to
            // delete.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return;
            }
            try
            {
                // The name is turned into a temp path here, so callers pass the same short name
                // they gave to CreatePortAndPidFile.
                File.Delete(MakeFileName(name));
            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.ERROR,SystemMessage.Format("Exception deleting MemoryMappedFile: {0}", e.Message));
            }
        }

        /// <summary>
        /// Utility function to transform mmf name (global name on windows) to a local path on Linux.
        /// </summary>
        private static string MakeFileName(string fullName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return fullName;
            }
            // On Unix the name becomes a file under the temp directory, e.g. "svc" becomes
            // "/tmp/svc" when the temp path is "/tmp".
            return Path.Combine(Path.GetTempPath(), fullName);
        }

        /// <summary>
        /// Creates new memory mapped file and puts port and PID into it.
        /// </summary>
        /// <param name="memFileName">Memory mapped file name.</param>
        /// <param name="port">Port number to put to file.</param>
        public static MemoryMappedFile CreatePortAndPidFile(string memFileName, int port)
        {
            MemoryMappedFile mmf;
            bool isOwner;
            // The lock name is built from the short name, before MakeFileName, so writer and
            // reader agree on it on both platforms.
            using (IMutex mutex = MutexFactory.CreateMutex(true, "MMFLock_" + memFileName, out isOwner))
            {
                // When the mutex is not owned on creation, another process holds it or created it
                // first, so wait for it before touching the file.
                if (!isOwner)
                    mutex.WaitOne();
                try
                {
                    int processId = ProcessHelper.GetCurrentProcessID();

                    memFileName = MakeFileName(memFileName);
                    mmf = CreateNew(memFileName, MmfCapacity);

                    using (MemoryMappedViewStream viewStream = mmf.CreateViewStream())
                    {
                        BinaryWriter writer = new BinaryWriter(viewStream);

                        // Write order is port first, then process id; GetPortAndPid reads them in
                        // the same order.
                        writer.Write(port);
                        writer.Write(processId);
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            // The mapping is returned open; on Windows the named mapping lives only while a handle
            // exists, so the caller must keep it until Delete.
            return mmf;
        }

        /// <summary>
        /// Reads port and pid from a memory mapped file.
        /// </summary>
        /// <param name="memFileName">Memory mapped file name.</param>
        /// <returns>Port and PID.</returns>
        public static Tuple<int, int> GetPortAndPid(string memFileName)
        {
            bool isOwner;
            using (IMutex mutex = MutexFactory.CreateMutex(true, "MMFLock_" + memFileName, out isOwner))
            {
                if (!isOwner)
                    mutex.WaitOne();
                try
                {
                    memFileName = MakeFileName(memFileName);

                    // A missing file yields (0, 0), the same value returned after any read
                    // failure, so callers cannot tell the two apart.
                    if (!Exists(memFileName))
                    {
                        return new Tuple<int, int>(0, 0);
                    }

                    // Length 0 maps the view from the offset to the end of the mapping.
                    using (MemoryMappedFile mmf = OpenExisting(memFileName))
                    using (MemoryMappedViewStream viewStream = mmf.CreateViewStream(
                        0,
                        0,
                        MemoryMappedFileAccess.Read))
                    {
                        BinaryReader reader = new BinaryReader(viewStream);

                        int port = reader.ReadInt32();
                        int processId = reader.ReadInt32();

                        return new Tuple<int, int>(port, processId);
                    }
                }
                catch (Exception e)
                {
                    LogService.Log(LogLevel.ERROR,SystemMessage.Format("Exception accessing MemoryMappedFile: {0}", e.Message));
                    LogService.Log(LogLevel.ERROR,e.StackTrace);
                    if (e.InnerException != null)
                    {
                        LogService.Log(LogLevel.ERROR,SystemMessage.Format("InnerException accessing MemoryMappedFile: {0}", e.InnerException.Message));
                        LogService.Log(LogLevel.ERROR,e.InnerException.StackTrace);
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            // Reached only when an exception was caught and logged above.
            return new Tuple<int, int>(0, 0);
        }
    }
}
