using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;

namespace Melmedex.Rsm.GeneralUtilities.FileSystem
{
    /// <summary>
    /// Provides utility methods for working with Windows paths
    /// </summary>
    public static class WindowsPathUtilities
    {
        /// <summary>
        /// Gets the local path from a UNC Path.
        /// </summary>
        /// <param name="uncPath">
        /// For example: \\Hostname\ShareName\SubFolder
        /// </param>
        /// <returns>
        /// The local path, for example: C:\SubFolder
        /// </returns>
        public static string GetLocalPathFromUnc(string uncPath)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                throw new PlatformNotSupportedException(string.Format(CultureInfo.InvariantCulture,
                                                                      "GetLocalPathFromUNC can only be called from Windows."));
            }

            string localPath;
            string uncNoHostname = uncPath.Replace(@"\\", "");
            string[] uncPathParts = uncNoHostname.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            if (uncPathParts.Length < 2)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                                          "Invalid UNCPath argument. UNCPath must at least have \\\\server\\shareName"));
            }

            string actualUncServerName = uncPathParts[0];
            string friendlyShareName = uncPathParts[1];

            try
            {
                // We loop through all shared files on the server.  When we encounter
                // the one which matches the share name we started with, we know we can
                // pick off the local (server relative) path using the WMI property, "Path".
                string uncScope = @"\\" + actualUncServerName + @"\root\cimv2";
                string shareQuery = "Select * From Win32_Share Where Name = '" +
                                    friendlyShareName.Replace("'", @"\'") + "'";
                using (
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(uncScope, shareQuery))
                using (ManagementObjectCollection shares = searcher.Get())
                {
                    localPath = string.Empty;
                    foreach (var share in shares)
                    {
                        using (var shareObject = (ManagementObject)share)
                        {
                            localPath = (string)shareObject["Path"];
                        }
                    }
                }

                // Check the localPath and include any value in the uncPath after the 
                // server and sharename
                if (string.IsNullOrEmpty(localPath) == false && uncPathParts.Length > 2)
                {
                    for (int i = 2; i < uncPathParts.Length; i++)
                    {
                        if (localPath.EndsWith(@"\", StringComparison.Ordinal))
                            localPath = localPath + uncPathParts[i];
                        else
                            localPath = localPath + @"\" + uncPathParts[i];
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                var tie = e as System.Reflection.TargetInvocationException;
                if (tie != null)
                {
                    // for message, we want the innermost exception
                    message = tie.InnerException.Message;
                }
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture,
                                  "Failed to get local path from UNC Path: {0}. {1}", uncPath, message));
            }
            return localPath;
        }

        /// <summary>
        /// Get a collection of UNC paths for the given local or UNC path
        /// </summary>
        /// <param name="path">
        /// Local or UNC Path. If Local path, must be an existing directory or drive.
        /// </param>
        /// <returns>
        /// If input is a UNC path, returns the given UNC Path plus the FQDN
        /// If the file/dir is local to the machine and shared, returns any local paths that point to the
        /// file or directory
        /// If the file/dir is local and mapped as a network drive, returns UNC paths for all the 
        /// computer aliases and IP addresses
        /// </returns>
        public static IEnumerable<string> GetUncPathsForPath(string path)
        {
            var foundPaths = new HashSet<string>();
            DoGetUncPathsForPath(path, foundPaths);
            return foundPaths;
        }

        /// <summary>
        /// Getss a dictionary of information about the Windows network drives that are currently 
        /// mapped at the moment (Does not include drives mapped after this public method is called)
        /// </summary>
        /// <returns>
        /// A dictionary of MappedDriveInfo objects, with the drive letter as key
        /// </returns>
        public static IDictionary<string, MappedDriveInfo> GetMappedDrivesTable()
        {
            var drives = GetMappedDrivesNative();
            var table = new Dictionary<string, MappedDriveInfo>();
            foreach (var driveInfo in drives)
            {
                table.Add(driveInfo.DriveLetter, driveInfo);
            }
            return table;
        }

        /// <summary>
        /// Gets a collection of MappedDriveInfo objects with information about the Windows network
        /// drives that are currently mapped (Does not include drives mapped after this public method is called)
        /// </summary>
        /// <returns>
        /// A collection of the currently mapped network drives
        /// </returns>
        public static IEnumerable<MappedDriveInfo> GetMappedDrives()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                throw new InvalidOperationException("This method is only valid to use on Windows");
            }

            using (
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                                                                                 "SELECT * FROM Win32_MappedLogicalDisk"))
            {
                var driveInfoList = new List<MappedDriveInfo>();
                foreach (var drive in searcher.Get())
                {
                    try
                    {
                        string driveLetter = (string)drive["Name"];
                        string uncPath = (string)drive["ProviderName"];
                        driveInfoList.Add(new MappedDriveInfo(driveLetter[0].ToString(), uncPath));
                    }
                    finally
                    {
                        drive.Dispose();
                    }
                }
                return driveInfoList;
            }

        }

        /// <summary>
        /// Gets a collection of MappedDriveInfo objects with information about the Windows network
        /// drives that are currently mapped (Does not include drives mapped after this public method is called)
        /// Uses native Windows methods to determine the mapped drives
        /// </summary>
        /// <returns>
        /// A collection of the currently mapped network drives
        /// </returns>
        public static IEnumerable<MappedDriveInfo> GetMappedDrivesNative()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                throw new InvalidOperationException("This method is only valid to use on Windows");
            }

            var driveInfoList = new List<MappedDriveInfo>();
            var networkDrives = from di in DriveInfo.GetDrives()
                                where di.DriveType == DriveType.Network
                                select di;
            foreach (DriveInfo di in networkDrives)
            {
                var sb = new StringBuilder(1024); // Max remote name length can be longer than this utilized here
                int size = sb.Capacity;

                // letter only (input like "C:\\" is incorrect)
                string driveName = di.Name.TrimEnd(new[] { '\\', ':' });

                int result = NativeMethods.WNetGetConnection(driveName + ":", sb, ref size);
                if (result != 0)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    string msg = new Win32Exception(lastError).Message;
                    throw new Win32Exception(lastError,
                                             string.Format(CultureInfo.InvariantCulture,
                                                           "{0} {1} WNetGetConnection failed", msg, driveName));
                }
                driveInfoList.Add(new MappedDriveInfo(driveName, sb.ToString()));
            }
            return driveInfoList;
        }

        /// <summary>
        /// Attempts to convert the given path to a UNC Path if it is a mapped drive path
        /// </summary>
        /// <param name="path">
        /// A mapped drive path (For example: Z:\MelmedexJobs
        /// </param>
        /// <param name="uncPath">
        /// The UNC Path for the mapped drive
        /// </param>
        /// <returns>
        /// True if path is a mapped drive path and it is successfully converted.  False otherwise
        /// </returns>
        public static bool TryConvertMappedDrivePathToUncPath(string path, out string uncPath)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            return TryConvertMappedDrivePathToUncPath(path, GetMappedDrivesTable(), out uncPath);
        }

        /// <summary>
        /// Given an UNC network path, returns the name of the share itself
        /// </summary>
        /// <param name="networkPath">
        /// An UNC path to a network file or folder
        /// </param>
        /// <returns>
        /// The share name or null, if it cannot be found
        /// </returns>
        public static string ParseShareNameFromUncPath(string networkPath)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                throw new InvalidOperationException("Only supported on Windows");
            }

            if (!PathUtilities.IsUncPath(networkPath))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                                          "{0} is not a UNC path", networkPath));
            }

            string shareName = null;
            string pathToCheck = networkPath.Replace(@"\", "/");

            Uri uri;
            try
            {
                uri = new Uri(pathToCheck);
            }
            catch (ArgumentNullException)
            {
                return null;
            }
            catch (UriFormatException)
            {
                return null;
            }

            if (uri.IsUnc && uri.IsAbsoluteUri)
            {
                string[] segments = uri.Segments;
                if (segments.Length > 1)
                {
                    shareName = segments[1];
                    if (shareName.EndsWith("/", StringComparison.Ordinal))
                    {
                        shareName = shareName.Substring(0, shareName.Length - 1);
                    }
                }
            }

            return shareName;
        }

        internal static bool TryConvertMappedDrivePathToUncPath(string path,
                                                                IDictionary<string, MappedDriveInfo>
                                                                    mappedDriveTable, out string uncPath)
        {
            if (PathUtilities.IsUncPath(path))
            {
                uncPath = null;
                return false;
            }

            string driveLetter;
            if (PathUtilities.TryParseDriveLetter(path, out driveLetter))
            {
                if (mappedDriveTable.ContainsKey(driveLetter))
                {
                    uncPath = mappedDriveTable[driveLetter].UncPath;
                    if (path.Length > 3)
                    {
                        uncPath = uncPath + "\\" + path.Substring(3);
                    }
                    return true;
                }
            }
            uncPath = null;
            return false;
        }

        //------------------------------
        // Helper methods
        //------------------------------        

        // recursive function
        private static void DoGetUncPathsForPath(string path, HashSet<string> foundUncPaths)
        {
            string localPath = path;
            bool isLocal = false;

            // Is this path valid for this machine?
            if (!Directory.Exists(path))
            {
                // No. 12/23/2012. After RSM runs a DB2DDEL command, the Job 
                // Directory UNC path gets changed. This then can change either the Job 
                // Command URL or the Extra Environment Variables CoreRoot variable 
                // (which is used in the DB2 script).
                // Implemented this change to put a condition on the recursive function
                // attempting to again create the UNC path. Now, if the path doesn't 
                // exist from the beginning, the recursive if statement won't call 
                // DoGetUncPathsForPath, which results in the dirs and files getting
                // created correctly using the UNC sql files.

                return;
            }

            bool isUncPath = PathUtilities.IsUncPath(localPath);
            if (isUncPath)
            {
                foundUncPaths.Add(path);


                string machineName = PathUtilities.ParseHostNameFromUncPath(path);
                if (NetworkUtilities.IsLocalMachine(machineName))
                {
                    localPath = GetLocalPathFromUnc(path);
                    isLocal = true;
                }
                else
                {
                    string fullyQualifiedName = NetworkUtilities.GetHostFQDN(machineName);
                    string fqdnPath = path.Replace(machineName, fullyQualifiedName);
                    foundUncPaths.Add(fqdnPath);

                    IList<IPAddress> ipList = NetworkUtilities.GetIPAddressList(machineName);
                    foreach (IPAddress ipAddress in ipList)
                    {
                        if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            string ipPath = path.Replace(machineName, ipAddress.ToString());
                            foundUncPaths.Add(ipPath);
                        }
                    }
                }
            }
            else
            {
                isLocal = true;
            }

            if (isLocal)
            {
                // look for file or directory of files being shared locally
                DoGetUncPathsForLocalPathNative(localPath, foundUncPaths, string.Empty);

                // look for network drive

                string uncPath;
                if (TryConvertMappedDrivePathToUncPath(path, out uncPath))
                {
                    // call this function again, using UNC network path
                    DoGetUncPathsForPath(uncPath, foundUncPaths);
                }
            }
        }

        // recursive function, does not work on Unix!!
        private static void DoGetUncPathsForLocalPath(string localPath, HashSet<string> foundUncPaths,
                                                      string subDirectory)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return;
            }

            if (Directory.Exists(localPath) == false)
            {
                throw new DirectoryNotFoundException(localPath);
            }

            // Helper function to get UNC path from machine name and share name
            Func<string, string, string> composeUncPath = (machineName, shareName) =>
            {
                string uncPath = @"\\" + machineName + @"\" + shareName;
                if (string.IsNullOrEmpty(subDirectory) == false)
                {
                    uncPath = uncPath + @"\" + subDirectory;
                }
                return uncPath;
            };

            // get any possible local aliases for the machine we are on
            IEnumerable<string> machineNames = NetworkUtilities.GetAllNamesAndIPAddressesForLocalMachine(true);

            // search for a share with the exact local path
            using (
                var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_share WHERE path ='" +
                                                            localPath.Replace(@"\", @"\\").Replace("'", @"\'") + "'"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                string shareName; 
                foreach (ManagementObject share in collection)
                {
                    try
                    {
                        shareName = (string)share["Name"];
                    }
                    finally
                    {
                        share.Dispose();
                    }

                    // exclude administrative sharing: these names always end in $, and are not accessible remotely
                    // also disregard sharing of special folders
                    if ((shareName.Length != 2) || (shareName[1] != '$'))
                    {
                        foreach (string alias in machineNames)
                        {
                            foundUncPaths.Add(composeUncPath(alias, shareName));
                        }
                    }
                }
            }

            DirectoryInfo parent = Directory.GetParent(localPath);
            if (parent != null) // can return null if rootDirectory
            {
                var thisDirectory = new DirectoryInfo(localPath);
                string dir = thisDirectory.Name;
                if (string.IsNullOrEmpty(subDirectory) == false)
                {
                    dir = dir + @"\" + subDirectory;
                }

                DoGetUncPathsForLocalPath(parent.FullName, foundUncPaths, dir);
            }
        }

        // recursive function, does not work on Unix!!
        private static void DoGetUncPathsForLocalPathNative(string localPath, HashSet<string> foundUncPaths,
                                                            string subDirectory)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return;
            }

            if (Directory.Exists(localPath) == false)
            {
                throw new DirectoryNotFoundException(localPath);
            }

            var shareInfo = new List<NativeMethods.ShareInfo2>();
            int read = 0;
            int total = 0;
            int resume = 0;
            int structSize = Marshal.SizeOf(typeof(NativeMethods.ShareInfo2));
            IntPtr pointerStruct = IntPtr.Zero;
            StringBuilder sb = null;

            int returnCode = NativeMethods.NetShareEnum(sb, 2, ref pointerStruct, unchecked((uint)-1), ref read,
                                                        ref total, ref resume);

            if (returnCode == 0)
            {
                IntPtr currentPtr = pointerStruct;
                for (int i = 0; i < read; i++)
                {
                    var shareInfo2 = (NativeMethods.ShareInfo2)Marshal.PtrToStructure(currentPtr, typeof(NativeMethods.ShareInfo2));
                    if (shareInfo2.netname.EndsWith("$") == false)
                    {
                        shareInfo.Add(shareInfo2);
                    }
                    currentPtr = new IntPtr((currentPtr.ToInt64()) + structSize);
                }
                NativeMethods.NetApiBufferFree(pointerStruct);
            }
            else
            {
                DoGetUncPathsForLocalPath(localPath, foundUncPaths, subDirectory);
                return;
            }

            // Helper function to get UNC path from machine name and share name
            Func<string, string, string> composeUncPath = (machineName, shareName) =>
            {
                string uncPath = @"\\" + machineName + @"\" + shareName;
                if (string.IsNullOrEmpty(subDirectory) == false)
                {
                    uncPath = uncPath + @"\" + subDirectory;
                }
                return uncPath;
            };

            // get any possible local aliases for the machine we are on
            IEnumerable<string> machineNames = NetworkUtilities.GetAllNamesAndIPAddressesForLocalMachine(true);

            foreach (NativeMethods.ShareInfo2 shareInfo2 in shareInfo)
            {
                if (shareInfo2.path.ToUpperInvariant() == localPath.ToUpperInvariant())
                {
                    foreach (string alias in machineNames)
                    {
                        foundUncPaths.Add(composeUncPath(alias, shareInfo2.netname));
                    }
                }
            }

            DirectoryInfo parent = Directory.GetParent(localPath);
            if (parent != null) // can return null if rootDirectory
            {
                var thisDirectory = new DirectoryInfo(localPath);
                string dir = thisDirectory.Name;
                if (string.IsNullOrEmpty(subDirectory) == false)
                {
                    dir = dir + @"\" + subDirectory;
                }

                DoGetUncPathsForLocalPathNative(parent.FullName, foundUncPaths, dir);
            }
        }
    }
}
