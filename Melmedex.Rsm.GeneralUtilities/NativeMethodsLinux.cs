using System;
using System.Runtime.InteropServices;

namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>
    /// Contains the native/unmanaged methods from Linux that RSM uses.
    /// </summary>
    public static class NativeMethodsLinux
    {
        /// <sumary>
        /// Mirrors the passwd Linux struct
        /// </sumary>
        public struct passwd
        {
            /// <sumary>
            /// Account name.
            /// </sumary>
            public string pw_name;

            /// <sumary>
            /// Encrypted password (obsolete).
            /// </sumary>
            public string pw_passwd;

            /// <sumary>
            /// User ID.
            /// </sumary>
            public uint pw_uid;

            /// <sumary>
            /// User's group ID.
            /// </sumary>
            public uint pw_gid;

            /// <sumary>
            /// General information about the account (not used).
            /// </sumary>
            public string pw_gecos;

            /// <sumary>
            /// pw_dir: Initial working directory.
            /// </sumary>
            public string pw_dir;

            /// <sumary>
            /// Program to use as a shell.
            /// </sumary>
            public string pw_shell;
        }

        /// <sumary>
        /// Native enum indicating the options passed to 
        /// the Process.waitpid native function
        /// </sumary>
        [Flags]
        // ReSharper disable once InconsistentNaming
        public enum WaitOptions
        {
            // ReSharper disable InconsistentNaming

            /// <sumary>Return immediately if no child has exited; used to poll the running status of a process.</sumary>
            WNOHANG = 1,

            /// <sumary>Also return if a child has stopped.</sumary>
            WUNTRACED = 2

            // ReSharper restore InconsistentNaming
        }

        /// <summary>
        /// Waits for the requested process to exit and returns its status. 
        /// The return value is -1 in case of an error.
        /// </summary>
        /// <param name="pid">Process ID.</param>
        /// <param name="status">Status of the requested process.</param>
        /// <param name="options">Waits according to the options passed.</param>
        /// <returns>Status of the request, -1 in case of an error.</returns>
        // ReSharper disable once InconsistentNaming
        [DllImport("libc", SetLastError = true)]
        public static extern int waitpid(int pid, out int status, int options);

        /// <summary>
        /// Gets the Linux user passwd information from the username.        
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>When successful, returns a pointer to a passwd 
        /// struct. On error, returns an IntPtr.Zero. No errors are defined. </returns>
        [DllImport("libc")]
        public static extern IntPtr getpwnam(string username);

        /// <summary>
        /// Gets the Linux user passwd information from the user ID.        
        /// </summary>
        /// <param name="uid">The user ID.</param>
        /// <returns>When successful, returns a pointer to a passwd 
        /// struct. On error, returns an IntPtr.Zero. No errors are defined. </returns>
        [DllImport("libc")]
        public static extern IntPtr getpwuid(uint uid);

        /// <summary>
        /// Gets the Linux user passwd information from the user ID.
        ///  
        /// </summary>
        /// <param name="uid">The user ID.</param>
        /// <param name="pwbuf">The pointer to memory allocated for a passwd structure.</param>
        /// <param name="stringBuf">The pointer to memory that is used to store the strings 
        /// pointed to by the returned structure.</param>
        /// <param name="stringBufSize">The number of bytes in the string buffer.</param>
        /// <param name="pwbuf_p">After the call, this will point to memory allocated in pwbuf 
        /// containing user passwd information.  Will be IntPtr.Zero if no passwd information is found.</param>
        /// <returns>On success, returns zero. On error, returns an error number that 
        /// Marshal.ThrowExceptionForHR can use to throw an exception.</returns>
        [DllImport("libc")]
        public static extern int getpwuid_r(uint uid, IntPtr pwbuf, IntPtr stringBuf,
                                            int stringBufSize, out IntPtr pwbuf_p);

        /// <summary>
        /// Sets the user identity of the calling process.
        /// </summary>
        /// <param name="uid">The new user identity.</param>
        /// <returns>On success, returns zero. On error, returns an error number that 
        /// Marshal.ThrowExceptionForHR can use to throw an exception.</returns>
        [DllImport("libc")]
        public static extern int setuid(uint uid);

        /// <summary>
        /// Sets the effective user ID of the calling process.
        /// </summary>
        /// <param name="uid">The new effective user identity.</param>
        /// <returns>On success, returns zero. On error, returns an error number that 
        /// Marshal.ThrowExceptionForHR can use to throw an exception.</returns>
        [DllImport("libc")]
        public static extern int seteuid(uint uid);

        /// <summary>
        /// Returns the real user ID of the calling process.
        /// </summary>
        /// <returns>The real user ID of the calling process.</returns>
        [DllImport("libc")]
        public static extern uint getuid();

        /// <summary>
        /// Returns the effective user ID of the calling process.
        /// </summary>
        /// <returns>The effective user ID of the calling process.</returns>
        [DllImport("libc")]
        public static extern uint geteuid();

        /// <summary>
        /// Change the root directory.
        /// </summary>
        /// <param name="path">A pointer to the pathname of the root directory.</param>
        /// <returns>On success, zero is returned.  On error, -1 is returned
        /// and errno is set appropriately. </returns>
        [DllImport("libc")]
        public static extern int chroot(string path);
    }
}
