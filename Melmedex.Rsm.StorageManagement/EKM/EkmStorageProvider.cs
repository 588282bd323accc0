using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Ekm;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement.EKM
{
    /// <summary>
    /// Transfers job files to and from a Portal job space; every operation parses the storage id,
    /// opens the named connection and then calls the raw service.
    /// </summary>
    internal class EkmStorageProvider : AbstractStorageProvider
    {
        private static readonly IPortalConnectionFactory ConnectionFactory;
        private static readonly Type RawServiceType;
        private IPortalServiceRaw _rawService;

        /// <summary>
        /// Constructor.
        /// </summary>
        public EkmStorageProvider(int id, TransferPackage package, AddMessagesCallback addMessagesCallback,
                                  ThreadDoneCallback threadDoneCallback) : base(id, package, addMessagesCallback, threadDoneCallback) { }

        /// <summary>
        /// Runs once per AppDomain; the resolve handler goes in first so the Portal types found
        /// next can load their dependencies.
        /// </summary>
        static EkmStorageProvider()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            Type connectionFactory;
            // Locates the raw service and connection factory types by interface name in the
            // connector path, so only the interfaces are bound here.
            EkmApiUtilities.FindEkmApiTypes(EkmApiUtilities.GetEkmConnectorPath(), typeof(IPortalServiceRaw).Name,
                                            out RawServiceType,
                                            typeof(IPortalConnectionFactory).Name, out connectionFactory);

            // The factory type must have a public parameterless constructor or the type
            // initializer fails and the class is unusable for the process.
            ConnectionFactory = (IPortalConnectionFactory)Activator.CreateInstance(connectionFactory);
        }

        /// <summary>
        /// Expands storage name into the full path.
        /// </summary>
        /// <param name="remotePath">Remote path in RSM internal format.</param>
        /// <returns>Path in standard (platform specific) syntax.</returns>
        protected override string DoGetRemoteExpandedPath(string remotePath)
        {
            // Portal ids need no expansion, so the path is returned unchanged.
            return remotePath;
        }

        /// <summary>
        /// Performs tranfer of data files between local machine and Job Space.
        /// </summary>
        protected override long DoTransfer()
        {
            string url;
            string userName;
            string workspace;
            string connectionName;
            string jobSpaceId;
            // Only the connection name and job space id are used here; the other parts are parsed
            // and ignored.
            EkmStorageManagement.ParseEkmStorageId(_package.RemotePath, out url, out userName, out workspace, out connectionName, out jobSpaceId);
            // Must come before the transfer, because UploadFiles and DownloadFiles throw if the
            // raw service has not been created.
            CheckConnectionAndCreateServiceObject(connectionName);
            // Check direction - default is download

            if (_package.Direction == TransferDirection.Upload)
            {
                // Any direction other than Upload, including Undefined, is treated as a download.
                UploadFiles(jobSpaceId, _package.LocalPath, _package.Files, _package.Exclusions, _cancelEvent);
            }
            else
            {
                // Default is download
                DownloadFiles(jobSpaceId, _package.LocalPath, _package.Files, _package.Exclusions, _cancelEvent);
            }

            // Returning 0 meant that we don't want to include any file size statistics at this point.
            // This is because we'd need to collect this information from the Portal, and Portal currently doesn't provide any means for doing this.
            // In addition, the total file size only matters when transferring files over the network, and for such mode, EKM doesn't perform the transfer.
            // Instead, it delegates it to the Portal.
            return 0L;
        }

        /// <summary>
        /// Creates storage space and returns its location.- a "job space".
        /// </summary>
        public override string CreateStorage(string location)
        {
            // An empty location is rejected the same way as null.
            if (string.IsNullOrEmpty(location))
            {
                throw new ArgumentNullException("location");
            }

            string url;
            string userName;
            string workspace;
            string connectionName;
            string jobSpaceId;
            EkmStorageManagement.ParseEkmStorageId(location, out url, out userName, out workspace, out connectionName, out jobSpaceId);
            // Throws if no configuration matches the connection name or the connection cannot be
            // opened.
            CheckConnectionAndCreateServiceObject(connectionName); // throws

            // The creation data uses the temp folder and fixed names; only the returned job space
            // id is kept.
            var jobSpaceCreationData = JobSpaceCreationData.CreateFrom(Path.GetTempPath(), "dummy", "StorageManagement");
            IJobSpaceCreationResult jobSpaceCreationResult = _rawService.CreateJobSpace(jobSpaceCreationData);

            return jobSpaceCreationResult.JobSpaceId;
        }

        /// <summary>
        /// Deletes storage we previously used so we can clean up and release the space back to Portal.
        /// </summary>
        public override void DeleteStorage(string location)
        {
            string url;
            string userName;
            string workspace;
            string connectionName;
            string jobSpaceId;
            EkmStorageManagement.ParseEkmStorageId(location, out url, out userName, out workspace, out connectionName, out jobSpaceId);
            CheckConnectionAndCreateServiceObject(connectionName); // throws

            // The job space is released on the Portal rather than deleted file by file.
            _rawService.ReleaseJobSpace(jobSpaceId);
        }

        /// <summary>
        /// Finds files in 'UploadDirectory' that matches file search patterns and ignores any that matches the exclusions
        /// </summary>
        /// <returns></returns>
        public override ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch)
        {
            if (packageToMatch == null)
            {
                throw new ArgumentNullException("packageToMatch");
            }

            // Only uploads need a local file list; for downloads an empty list is returned.
            if (packageToMatch.Direction == TransferDirection.Upload)
            {
                ILocalStorageManager sm = TransferManager.LocalStorageInstance;
                return sm.FindMatchingFiles(packageToMatch.LocalPath, packageToMatch.Files, packageToMatch.Exclusions);
            }

            // When we've got a download, the PortalProvider doesn't need to do anything, as
            // the download happens on the Hub.
            return new List<string>().AsReadOnly();
        }

        #region Heavy lifting

        private void UploadFiles(string jobSpaceId, string sourceDirectory,
                                 IEnumerable<string> fileSearchPatterns, IEnumerable<string> exclusionPatterns,
                                 WaitHandle cancelHandle)
        {
            if (_rawService == null)
            {
                throw new InvalidOperationException("_rawService is null");
            }

            if (string.IsNullOrEmpty(jobSpaceId))
            {
                throw new ArgumentNullException("jobSpaceId");
            }

            if (string.IsNullOrEmpty(sourceDirectory))
            {
                throw new ArgumentNullException("sourceDirectory");
            }

            if (fileSearchPatterns == null)
            {
                throw new ArgumentNullException("fileSearchPatterns");
            }

            if (exclusionPatterns == null)
            {
                throw new ArgumentNullException("exclusionPatterns");
            }

            if (cancelHandle == null)
            {
                throw new ArgumentNullException("cancelHandle");
            }

            // Find the full paths to the files we're going to upload
            ReadOnlyCollection<string> filesToUpload = ExpandLocalFileList(sourceDirectory, fileSearchPatterns, exclusionPatterns);
            // Aggregate throws on an empty sequence, so the summary line is logged only when there
            // is at least one file.
            if (filesToUpload.Count > 0)
            {
                string fileSpec = filesToUpload.Select(Path.GetFileName).Aggregate((a, b) => a + ", " + b);
                Messages.Add(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0,
                                            Message.Format("Uploading files to Portal: {0}", fileSpec)));
            }
            
            foreach (string fileToUpload in filesToUpload)
            {
                Messages.Add(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0,
                                            Message.Format("Uploading {0}...", fileToUpload)));

                // The remote name is the path relative to the source directory, so subfolders keep
                // their layout in the job space.
                _rawService.UploadFile(jobSpaceId, fileToUpload,
                                       PathHelper.StripOffBaseDirectory(sourceDirectory, fileToUpload), cancelHandle);

                // Cancellation is checked only between files, so the file that is in progress
                // completes first.
                if (WasCancelled(cancelHandle))
                {
                    break;
                }
            }
        }

        private void DownloadFiles(string jobSpaceId, string sourceDirectory,
                                   IEnumerable<string> fileSearchPatterns, IEnumerable<string> exclusionPatterns,
                                   ManualResetEvent cancelHandle)
        {
            if (_rawService == null)
            {
                throw new InvalidOperationException("_rawService is null");
            }

            if (string.IsNullOrEmpty(jobSpaceId))
            {
                throw new ArgumentNullException("jobSpaceId");
            }

            if (string.IsNullOrEmpty(sourceDirectory))
            {
                throw new ArgumentNullException("sourceDirectory");
            }

            if (fileSearchPatterns == null)
            {
                throw new ArgumentNullException("fileSearchPatterns");
            }

            if (exclusionPatterns == null)
            {
                throw new ArgumentNullException("exclusionPatterns");
            }

            if (cancelHandle == null)
            {
                throw new ArgumentNullException("cancelHandle");
            }

            // With no patterns nothing is downloaded, and the Aggregate below would also throw on
            // an empty list.
            if (!fileSearchPatterns.Any())
            {
                return;
            }
            
            // Normally, the Hub will not call us if no patterns have been defined, but it can happen if exclusion patterns have been defined.
            // In any case, we won't be transferring anything (nothing to upload) if there are no search patterns.
            // Therefore, we're not accessing the Hub (local) local file system in this case and we're also not invoking its ILocalStorageManager.FindMatchingFiles() operation.
            // At some point, we should probably also implement the ILocalStorageManager.FindMatchingFiles() operation on the Hub end...
            // But for now, this if-statement covers the case.

            List<string> filesToDownload = fileSearchPatterns.ToList();

            // Download patterns are used as file names, not expanded, so wildcards are passed to
            // the Portal as they are.
            string fileSpec = filesToDownload.Select(Path.GetFileName).Aggregate((a, b) => a + ", " + b);
            Messages.Add(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0,
                                        Message.Format("Downloading files from Portal: {0}", fileSpec)));

            foreach (string fileToDownload in filesToDownload)
            {
                Messages.Add(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0,
                                            Message.Format("Downloading {0}...", fileToDownload)));

                // Each file is written under the local directory using its remote name.
                _rawService.DownloadFile(jobSpaceId, fileToDownload, Path.Combine(sourceDirectory, fileToDownload), cancelHandle);

                if (WasCancelled(cancelHandle))
                {
                    break;
                }
            }
        }

        private static bool WasCancelled(WaitHandle cancelHandle)
        {
            // A zero timeout polls the handle without blocking; a null handle counts as not
            // cancelled.
            return cancelHandle != null && cancelHandle.WaitOne(0);
        }

        #endregion

        #region Testable

        /// <summary>
        /// Returns full paths under the directory and its subfolders that match any include pattern
        /// and no exclusion pattern; duplicates collapse to one entry.
        /// </summary>
        internal static ReadOnlyCollection<string> ExpandLocalFileList(string directory, IEnumerable<string> fileSearchPatterns, IEnumerable<string> exclusionPatterns)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }

            if (fileSearchPatterns == null)
            {
                throw new ArgumentNullException("fileSearchPatterns");
            }

            if (exclusionPatterns == null)
            {
                throw new ArgumentNullException("exclusionPatterns");
            }

            // Look up all the exclusion file names and store in a hash set
            var excludeFiles = new HashSet<string>();
            // Exclusions are expanded against the file system, so the comparison is between full
            // paths; for example "*.log" removes "run\\a.log" even when "*.*" included it.
            foreach (string file in exclusionPatterns.SelectMany(pattern => Directory.GetFiles(directory, pattern, SearchOption.AllDirectories)))
            {
                excludeFiles.Add(file);
            }

            // Look up all the files specified by the include patterns, and store in a hash set.
            var resultFiles = new HashSet<string>();
            foreach (string file in fileSearchPatterns.SelectMany(pattern => Directory.GetFiles(directory, pattern, SearchOption.AllDirectories)))
            {
                resultFiles.Add(file);
            }

            // For each of the exclusion files found, remove any "include files" that match it.
            // The filter is not a file path, so match on strict equality (as opposed to using .Contains())
            foreach (string file in excludeFiles.Where(resultFiles.Contains))
            {
                resultFiles.Remove(file);
            }

            // Order follows the hash set, so callers should not rely on any ordering.
            return resultFiles.ToList().AsReadOnly();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The connection name must also be a configuration name; an unknown name throws before any
        /// connection is opened.
        /// </summary>
        private void CheckConnectionAndCreateServiceObject(string connectionName)
        {
            var configManager = new ConfigurationManager();
            ClusterConfiguration config;
            if (!configManager.TryGetConfiguration(connectionName, out config))
            {
                throw new InvalidOperationException("No CC associated with the connection name.");
            }

            // The setting decides whether opening this connection closes one already open under
            // the same name.
            bool closeExistingConnectionOnOpen = AppSettingsConfiguration.ClientSettings.Get<bool>("PortalCloseExistingConnectionOnOpen");
            // NOTE: We depend on the connection name being the same as the configuration name when transferring files via the Portal INTERFACE (RSM-MELMEDEX Cloud, configuration mode),
            // so we specify the connection name as "connection name" for the call to OpenExisting and not as a "username".
            IConnection connection = ConnectionFactory.OpenExisting(connectionName, closeExistingConnectionOnOpen);
            if (connection.IsOpen)
            {
                // The raw service type has to accept the connection as its only constructor
                // argument.
                _rawService = (IPortalServiceRaw)Activator.CreateInstance(RawServiceType, new object[] { connection });
            }
            else
            {
                const string msg = "Couldn't open connection {0}";
                throw new System.Security.Authentication.InvalidCredentialException(SystemMessage.Format(msg, connectionName));
            }
        }

        #endregion

        #region Others

        /// <summary>
        /// Prefers the copy in the Portal folder, then falls back to the application bin folder;
        /// null leaves resolution to the runtime.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Using separate DLL so it gets copied when we build.
            string assemblyPath = new AssemblyName(args.Name).Name + ".dll";

            // Preferably in the Portal folder (that way we always get the same version).
            // First check if RSM folder has a path to the Portal folder.
            string portalDir = Path.GetDirectoryName(EkmApiUtilities.GetEkmConnectorPath());
            // Without a Portal folder the bin folder is not tried either.
            if (string.IsNullOrEmpty(portalDir))
            {
                return null;
            }

            string portalPath = Path.Combine(portalDir, assemblyPath);
            if (File.Exists(portalPath))
            {
                return Assembly.LoadFrom(portalPath);
            }

            // Otherwise we take what we builds with.
            string rsmPath = Path.Combine(PathHelper.RSMBinDirectory, assemblyPath);
            if (File.Exists(rsmPath))
            {
                return Assembly.LoadFrom(rsmPath);
            }

            return null;
        }

        #endregion
    }
}
