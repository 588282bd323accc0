/*
 * Moves a transfer package's files between a local directory and a remote directory by plain
 * file-system copies through a network share that stands for the remote path. DoProviderTransfer
 * first resolves that share into _networkShareOfRemotePath, which every later copy reads, and then
 * runs either the upload chain (UploadFiles → UploadFileList → UploadFile → DoUploadFile →
 * UploadFileUsingOs) or the matching download chain. Files that are large enough are compressed
 * first and moved in a second pass, after all the others. Each file is retried up to _maxRetries
 * times when its copied size does not match, and the helpers signal skipped files with negative
 * sizes.
 */
namespace Melmedex.Rsm.StorageManagement.UserProxy.OS
{
   using System;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Globalization;
   using System.IO;
   using System.Threading;
   using GeneralUtilities;
   using GeneralUtilities.FileSystem;
   using Melmedex.Rsm.Utilities;
   using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
   using Melmedex.Rsm.Utilities.Locale;
   using Melmedex.Rsm.Utilities.Logging;
   using Melmedex.Rsm.Utilities.Unix;

   /// <summary>
   /// Transfer provider that copies over the file system instead of a socket protocol, and also
   /// creates, deletes and searches storage directories through the shared local storage manager.
   /// </summary>
   internal class OperatingSystemStorageProvider : UserProxyStorageProvider
   {
      /// <summary>
      /// Share name read once for the whole type from the user-proxy settings, with "RSM" passed to
      /// TryGet as the default; it is used only when a Windows UNC path has to be built for a
      /// remote machine.
      /// </summary>
      private static readonly string _userProxyNetworkShareName = AppSettingsConfiguration.UserProxySettings.TryGet("UserProxyShareName", "RSM");

      /// <summary>
      /// Set at the start of each DoProviderTransfer and read by UploadFileUsingOs and
      /// DownloadFileUsingOs; null means no usable share was found, and then every file copy throws
      /// and goes through the retry path.
      /// </summary>
      private string _networkShareOfRemotePath;

      /// <summary>
      /// All state (id, package, callbacks) is kept by the base class; this provider adds nothing
      /// at construction.
      /// </summary>
      public OperatingSystemStorageProvider(int id, TransferPackage package, AddMessagesCallback addMessagesCallback, ThreadDoneCallback threadDoneCallback) :
         base(id, package, addMessagesCallback, threadDoneCallback)
      { }


      /// <summary>
      /// Entry point for one transfer; returns the total bytes moved in the chosen direction.
      /// </summary>
      protected override long DoProviderTransfer()
      {
         // Must happen before any copy because the *UsingOs methods check and use this field;
         // resolution failures are logged and turned into null, not thrown.
         _networkShareOfRemotePath = GetNetworkShareForRemotePath();
         LogNetworkShareMessage(_networkShareOfRemotePath);

         // Only Upload and Download are handled; any other direction records InvalidOperation in
         // _error before throwing so the caller can read the cause.
         if (_package.Direction == TransferDirection.Upload)
            return UploadFiles();
         if (_package.Direction == TransferDirection.Download)
            return DownloadFiles();
         _error = TransferError.InvalidOperation;
         throw new InvalidOperationException("Unknown Direction Not allowed");
      }


      /// <summary>
      /// Returns the directory path reported by the local storage manager, which is what callers
      /// should use from then on, not the location they passed in.
      /// </summary>
      public override string CreateStorage(string location)
      {
         // Null and empty both end up here, so an empty string also raises ArgumentNullException.
         if (string.IsNullOrEmpty(location))
            throw new ArgumentNullException("location");

         string driveLetter;
         // On a non-Windows host, a path with a drive letter cannot be created sensibly, so it is
         // refused before the writability test touches the file system.
         if (!PlatformHelper.IsOnWindows && PathUtilities.TryParseDriveLetter(location, out driveLetter))
            throw new InvalidOperationException(Message.Format("Directory looks like a Windows path but running on Linux."));
         // The writability test runs before creation, so an unwritable location never reaches the
         // storage manager.
         if (!FileUtilities.TryWritabilityTest(location))
            throw new InvalidOperationException(Message.Format("Directory {0} is not writable.", location));

         // Directory work is handed to the process-wide local storage instance kept by
         // TransferManager.
         ILocalStorageManager localStorageManager = TransferManager.LocalStorageInstance;
         string directory = localStorageManager.CreateDirectory(location);
         AddMessage(new LogMessage(LogMessageType.FileHandling, Message.Format("Created storage directory {0}", directory)));
         return directory;
      }


      /// <summary>
      /// Unlike CreateStorage, null and empty locations raise ArgumentException here, and no
      /// writability or drive-letter checks are made before deleting.
      /// </summary>
      public override void DeleteStorage(string location)
      {
         if (string.IsNullOrEmpty(location))
            throw new ArgumentException("location is not valid");

         ILocalStorageManager localStorageManager = TransferManager.LocalStorageInstance;
         // Passes true as the second argument to DeleteDirectory; a success message is logged only
         // if the call returns without throwing.
         localStorageManager.DeleteDirectory(location, true);
         AddMessage(new LogMessage(LogMessageType.FileHandling, Message.Format("Deleted storage directory {0}", location)));
      }


      /// <summary>
      /// Searches the package's source side: the local path for uploads, the remote path for any
      /// other direction, filtered by the package's file patterns and exclusions.
      /// </summary>
      public override ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch)
      {
         if (packageToMatch == null)
            throw new ArgumentNullException("packageToMatch");

         ILocalStorageManager localStorageManager = TransferManager.LocalStorageInstance;
         return localStorageManager.FindMatchingFiles(packageToMatch.Direction == TransferDirection.Upload ? packageToMatch.LocalPath : packageToMatch.RemotePath, packageToMatch.Files,
                                                      packageToMatch.Exclusions);
      }


      /// <summary>
      /// Location discovery from network paths and mappings is not offered by this provider; any
      /// call throws.
      /// </summary>
      public override string FindLocation(IEnumerable<string> networkPaths, IEnumerable<string> mappings, string markerName)
      {
         throw new NotImplementedException("this method is not required for this Provider");
      }
      /// <summary>
      /// Logs at most one message saying why the resolved share may not be usable, checked in
      /// order: none, missing, read-only, or simply different from the remote path; nothing is
      /// logged when the share equals the remote path and is writable.
      /// </summary>
      private void LogNetworkShareMessage(string networkShareOfRemotePath)
      {
         // Null here is the normal result when GetNetworkShareForRemotePath failed or found no
         // existing directory.
         if (string.IsNullOrEmpty(networkShareOfRemotePath))
         {
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, Message.Format("Remote directory not shared.")));
         }
         else if (!Directory.Exists(networkShareOfRemotePath))
         {
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, Message.Format("Remote directory {0} not shared.", networkShareOfRemotePath)));
         }
         else if (FileUtilities.IsReadOnly(networkShareOfRemotePath))
         {
            // Read-only is reported together with the current identity, since access rights of
            // that account are what decide writability.
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                      Message.Format("Remote directory {0} not accessible to {1}.", networkShareOfRemotePath, IdentityHelper.CurrentIdentity)));
         }
         else if (_package.RemotePath != networkShareOfRemotePath)
         {
            // Informs the user which share path will actually be written for their remote path,
            // e.g. a remote local path mapped onto a UNC share.
            AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.OperatingSystem, 0,
                                      Message.Format("Remote directory {0} shared as {1}.", _package.RemotePath, networkShareOfRemotePath)));
         }
      }

      /// <summary>
      /// Upload runs in two passes over the same per-file method: the first pass uploads small
      /// files and collects compressed copies of large ones, the second uploads those copies.
      /// </summary>
      private long UploadFiles()
      {
         // Matching is done against the package's local path; PackageSize is computed from this
         // same list so progress percentages are relative to what will really be sent.
         ReadOnlyCollection<string> fileList = Utilities.GetLocalMatchingFiles(_package, _package.LocalPath, false, false);
         PackageSize = GetLocalPackageSize(fileList);

         //
         // first upload non-compressed files...need this since a compressed file requires
         // more remote space to decompress it (so need to give more time to do that)
         //
         List<string> compressedFiles = new List<string>();
         // compressedFiles is filled by UploadFileList with the names of the compressed files
         // created during this first pass.
         long totalBytesUploaded = UploadFileList(fileList, compressedFiles);

         // Cancellation skips the compressed pass entirely; compressed copies already created are
         // not uploaded in that case.
         if (IsCancelled)
         {
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("Transfer cancelled")));
            return totalBytesUploaded;
         }

         //
         // now upload compressed files
         //
         totalBytesUploaded += UploadFileList(compressedFiles, null);
         // Bytes counted include both passes; files that already existed remotely add nothing to
         // the total.
         return totalBytesUploaded;
      }


      /// <summary>
      ///    Uploads the files in <paramref name="files" />.
      /// </summary>
      /// <param name="files">The list of client files.</param>
      /// <param name="compressedFiles">
      ///    if not null, then this method will add files to the list that need
      ///    to be uploaded later after transfer server decompresses them.
      /// </param>
      /// <returns>The number of bytes uploaded.</returns>
      private long UploadFileList(IEnumerable<string> files, List<string> compressedFiles)
      {
         // Only non-negative results are summed: -2 (compressed, deferred) and -1 (already on the
         // remote side) are excluded.
         long totalBytesUploaded = 0;
         // A failure on one file is logged and the loop moves on to the next, so one bad file does
         // not stop the rest of the package.
         foreach (var file in files)
         {
            try
            {
               long bytesUploaded = UploadFile(file);
               // -2 is only deferred when a list was given; in the second pass (list is null) such
               // a result is simply not counted.
               if (bytesUploaded == -2 && compressedFiles != null)
               {
                  // compressed first (we need more space on remote when uncompressing)
                  compressedFiles.Add(file + Melmedex.Rsm.Utilities.Compression.Utilities.CompressedInputFileExtension);
                  continue;
               }
               // Zero counts as a success here, so a cancelled copy that returned 0 still updates
               // Progress, though with no bytes added.
               if (bytesUploaded >= 0)
               {
                  totalBytesUploaded += bytesUploaded;
                  // Progress is held at 99 until the whole transfer finishes; for example 1000 of
                  // 1000 bytes gives 100 percent, which is stored as 99.
                  int percent = PercentTransferred(totalBytesUploaded, PackageSize);
                  Progress = percent >= 100 ? 99 : percent;
               }
            }
            catch (ThreadAbortException)
            {} // don't need to throw
            catch (Exception ex)
            {
               // Only the first error kind is kept, so a later generic exception does not
               // overwrite a more specific error such as ConnectionLost set by UploadFile.
               if (_error == TransferError.NoError)
                  _error = TransferError.Exception;
               AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.OperatingSystem, 0, Message.Format("Exception uploading file: {0}", ex.Message)));
               AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, ex.StackTrace));
            }
            // Checked after every file, including failed ones, so cancellation stops the loop
            // between files.
            if (IsCancelled)
               break;
         }
         return totalBytesUploaded;
      }


      /// <summary>
      ///    Upload a file to the transfer server.
      /// </summary>
      /// <param name="localFilePath">The local file.</param>
      /// <returns>Return the number of bytes uploaded.</returns>
      private long UploadFile(string localFilePath)
      {
         // if file is large enough, then compress it (create a new file, f.cmpr, in the same directory as f)
         CompressionResult compressionResult = Utilities.CompressFile(localFilePath, Melmedex.Rsm.Utilities.Compression.Utilities.CompressedInputFileExtension, _package.CompressionThreshold, false,
                                                                      AddMessage);
         // Success means a compressed copy now sits beside the original; the original itself is
         // not copied, and the caller queues the copy for the second pass.
         if (compressionResult == CompressionResult.Success)
            return -2; // don't transfer yet (let the transfer server remotely uncompress it after all files uploaded)

         // Stays 0 if the loop never copies, e.g. when cancelled before the first attempt or when
         // _maxRetries is zero or less.
         long bytesUploaded = 0;
         int attempts = 0;

         // The full path is needed so the remote relative name can be derived from it and so the
         // compressed-file extension check in the finally block works on a real path.
         localFilePath = Path.GetFullPath(localFilePath);
         // Each attempt re-runs the whole copy; with _maxRetries = 3, attempts are numbered 0, 1
         // and 2, and a failure on attempt 2 throws instead of retrying.
         while (attempts < _maxRetries)
         {
            if (IsCancelled)
               break;

            // Reset each attempt; set only when the copied size differs from the local size or the
            // copy threw.
            bool needToRetry = false;
            try
            {
               // The "Uploading file" message is logged once per file, not once per attempt.
               if (attempts == 0)
                  AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.OperatingSystem, 0, Message.Format("Uploading file: {0}", localFilePath)));
               long remoteFileSize;

               // Returns -1 when the remote file already exists, 0 when a cancelled copy was
               // abandoned, otherwise the bytes now present on the remote side.
               bytesUploaded = DoUploadFile(localFilePath, out remoteFileSize);

               // The local size is read after the copy, so it is compared with the remote result
               // only for this attempt.
               long localFileSize = new FileInfo(localFilePath).Length;
               // An existing remote file is never overwritten and never retried; both sizes are
               // logged so a mismatch can be spotted by hand.
               if (bytesUploaded == -1)
               {
                  AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                            SystemMessage.Format("        File already exists. Local size: {0} bytes. Remote size {1}.", localFileSize,
                                                           remoteFileSize)));
               }
               else
               {
                  // A short copy makes UploadFileUsingOs delete the remote file and return its
                  // length, which then differs from localFileSize and triggers a retry here.
                  AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("        File size: {0} bytes,  transferred: {1} bytes.",
                                                               localFileSize, bytesUploaded)));
                  // if file size matches, do not retry
                  if (localFileSize != bytesUploaded)
                  {
                     // if cancelled, leave loop since retrying will not help
                     if (!IsCancelled)
                        needToRetry = true;
                  }
               }
            }
            catch (ThreadAbortException)
            {} // don't need to catch
            catch (Exception ex)
            {
               // Any exception, including a missing or read-only share, is treated as retryable
               // until the attempt limit is reached.
               needToRetry = true;
               AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.OperatingSystem, 0, Message.Format("Exception uploading file: {0}", ex.Message)));
               AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, ex.FullExceptionTrace()));
            }
            finally
            {
               // we don't retry in this case, so remove compressed file
               if (!needToRetry || attempts + 1 >= _maxRetries)
               {
                  // The compressed copy is removed once no further attempt will use it, whether
                  // the upload succeeded or failed for the last time; uncompressed originals are
                  // never deleted because their extension does not match.
                  string ext = Path.GetExtension(localFilePath);
                  if (!string.IsNullOrEmpty(ext) && ext.Equals(Melmedex.Rsm.Utilities.Compression.Utilities.CompressedInputFileExtension)) // remove compressed file
                     File.Delete(localFilePath);
               }
            }

            // Success, "already exists" and cancellation all leave the loop here and return the
            // last bytesUploaded value.
            if (!needToRetry)
               break;

            // Reaching the limit records ConnectionLost and throws; UploadFileList then logs the
            // exception and keeps its first recorded error.
            if (attempts + 1 >= _maxRetries)
            {
               _error = TransferError.ConnectionLost;
               throw new InvalidOperationException(Message.Format("Failed transfer of {0} after trying {1} times", localFilePath, _maxRetries));
            }

            // attempts + 1 in the log below is the number of the attempt about to start, e.g. "2
            // times" for the first retry.
            ++attempts;
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("        Retrying upload of {0}, {1} times", localFilePath,
                                                         attempts + 1)));
         }
         // May be -1 when the remote file already existed, which UploadFileList leaves out of the
         // total.
         return bytesUploaded;
      }


      /// <summary>
      /// Wraps the actual copy with the optional artificial delay and with cancel handling;
      /// remoteFileSize is only filled in when the file already exists remotely.
      /// </summary>
      private long DoUploadFile(string localFilePath, out long remoteFileSize)
      {
         remoteFileSize = 0;

         // The path below the package's local base becomes the path under the share, keeping the
         // local subdirectory layout on the remote side.
         string relativeFilename = PathHelper.StripOffBaseDirectory(_package.LocalPath, localFilePath);

         try
         {
            // -1 is passed straight back so UploadFile can log the sizes of the existing file.
            long bytesTransferred = UploadFileUsingOs(relativeFilename, localFilePath, out remoteFileSize);
            if (bytesTransferred == -1)
               return -1; // already exists

            // The delay applies only after a real copy, not to files that already existed.
            if (_artificialTransferDelayMs > 0)
               Thread.Sleep(TimeSpan.FromMilliseconds(_artificialTransferDelayMs));

            return bytesTransferred;
         }
         catch (Exception ex)
         {
            // Logged as a warning here; the error itself is reported by the caller when rethrown.
            AddMessage(new LogMessage(LogMessageType.Warning, LogMessageSource.OperatingSystem, 0, Message.Format("Exception attempting OS file copy: {0}", ex.Message)));
            // After cancellation, any copy exception is swallowed and 0 returned, so UploadFile
            // sees a size mismatch but does not retry because it is cancelled.
            if (IsCancelled)
               return 0;
            throw;
         }
      }


      /// <summary>
      /// Copies one local file into the share at the same relative path and verifies its length;
      /// returns -1 for an existing remote file, a short length after deleting a truncated copy, or
      /// the full length.
      /// </summary>
      private long UploadFileUsingOs(string relativeFilename, string localFilePath, out long remoteFileSize)
      {
         remoteFileSize = 0;

         // Share availability is checked again for every file because it may vanish or never have
         // been resolved; this throw reaches UploadFile, which retries.
         if (string.IsNullOrEmpty(_networkShareOfRemotePath) || !Directory.Exists(_networkShareOfRemotePath))
            throw new InvalidOperationException(Message.Format("Network share ({0}) not available for file transfer.",
                                                     string.IsNullOrEmpty(_networkShareOfRemotePath) ? Message.Format("blank") : _networkShareOfRemotePath));

         // A read-only share cannot take the file, so the copy is not even attempted.
         if (FileUtilities.IsReadOnly(_networkShareOfRemotePath))
            throw new InvalidOperationException(Message.Format("Network share {0} is read-only.", _networkShareOfRemotePath));

         // The remote name is built with UnixPath.Combine from the share root and the relative
         // name.
         string remoteFilepath = UnixPath.Combine(_networkShareOfRemotePath, relativeFilename);
         // An existing remote file is left untouched and its length reported through
         // remoteFileSize.
         if (File.Exists(remoteFilepath))
         {
            FileInfo remoteFileInfo = new FileInfo(remoteFilepath);
            remoteFileSize = remoteFileInfo.Length;
            return -1;
         }

         // Parent directories are created on demand so relative subfolders can be copied into a
         // share that only has the root.
         string remoteDir = Path.GetDirectoryName(remoteFilepath);
         if (remoteDir != null && !Directory.Exists(remoteDir))
            Directory.CreateDirectory(remoteDir);

         AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("Copying {0} to {1}", localFilePath, remoteFilepath)));
         FileInfo targetFileInfo = new FileInfo(remoteFilepath);
         try
         {
            // The copy honours the package's volatile flag and the shared cancel event, so it can
            // be interrupted part-way.
            FileCopyUnmanaged.CopyFile(new FileInfo(localFilePath), targetFileInfo, _package.Volatile, _cancelEvent);
         }
         catch
         {
            // A failed copy removes the partial target before rethrowing, so the next attempt does
            // not see it as an existing file and skip it.
            File.Delete(remoteFilepath);
            throw;
         }
         // Length is read after the copy; a mismatch means an incomplete copy.
         long targetLength = targetFileInfo.Length;
         // The target is deleted so the retry can copy again, and the short length is returned so
         // UploadFile sees the mismatch.
         if (targetLength != new FileInfo(localFilePath).Length)
         {
            File.Delete(remoteFilepath);
            return targetLength;
         }

         // if desired, track uploaded files..certain files must always upload since the receiving side
         // dos not track files and thus always does an overwrite of the local files on the client side.
         if (_package.TrackUploadFiles)
            Utilities.AddFileToUploadedFileList(_networkShareOfRemotePath, new BasicFileInfo(relativeFilename, targetFileInfo.LastWriteTimeUtc, targetFileInfo.Length));

         // Only a fully copied file reaches this point, so the returned length equals the local
         // file length.
         return targetFileInfo.Length;
      }


      /// <summary>
      ///    Transfer the files contained in <see cref="TransferPackage.Files" />.
      /// </summary>
      /// <returns>The number of bytes transferred.</returns>
      private long DownloadFiles()
      {
         // Download also runs in two passes: plain files first, then compressed copies prepared by
         // the transfer server.
         PackageSize = GetLocalPackageSize(_package);

         // Relative file names come from the package itself; they are joined to both the local
         // path and the remote share.
         IEnumerable<string> relativeFiles = GetListOfFiles(null, _package, AddMessage);
         string clientDir = _package.LocalPath; // assume not null

         //
         // first download non-compressed files...need this since a compressed file requires
         // more remote space to decompress it (so need to give more time to do that)
         //
         List<string> compressedFiles = new List<string>();
         // The local path is used as-is; DownloadFile throws per file if it is empty, and that is
         // logged without stopping the loop.
         long totalBytesDownloaded = DownloadFileList(clientDir, relativeFiles, compressedFiles);

         if (IsCancelled)
         {
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("Transfer cancelled")));
            return totalBytesDownloaded;
         }

         //
         // now download compressed files
         //
         totalBytesDownloaded += DownloadFileList(clientDir, compressedFiles, null);

         // Total of both passes; files that were missing remotely or deferred for compression add
         // nothing.
         return totalBytesDownloaded;
      }


      /// <summary>
      ///    Downloads the files in <paramref name="relativeFiles" /> into <paramref name="clientDir" />.
      /// </summary>
      /// <param name="compressedFiles">
      ///    if not null, then this method will add files to the list that need
      ///    to be downloaded later after transfer server decompresses them.
      /// </param>
      private long DownloadFileList(string clientDir, IEnumerable<string> relativeFiles, List<string> compressedFiles)
      {
         // Only positive results are summed: zero-length files, missing files (-1) and deferred
         // compressed files (-2) add nothing to the total or to Progress.
         long totalBytesDownloaded = 0;
         foreach (var relativeFile in relativeFiles)
         {
            try
            {
               long bytesDownloaded = DownloadFile(clientDir, relativeFile);
               if (bytesDownloaded > 0)
               {
                  totalBytesDownloaded += bytesDownloaded;
                  int percent = PercentTransferred(totalBytesDownloaded, PackageSize);
                  Progress = percent >= 100 ? 99 : percent;
               }
               else if (bytesDownloaded == -2 && compressedFiles != null)
                  // compressed first (we need more space on remote when uncompressing)
                  compressedFiles.Add(relativeFile + Melmedex.Rsm.Utilities.Compression.Utilities.CompressedOutputFileExtension);
            }
            catch (ThreadAbortException)
            {} // don't need to throw
            catch (Exception ex)
            {
               if (_error == TransferError.NoError)
                  _error = TransferError.Exception;
               AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.OperatingSystem, 0, Message.Format("Exception downloading file: {0}", ex.Message)));
               AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, ex.StackTrace));
            }
            if (IsCancelled)
               break;
         }
         return totalBytesDownloaded;
      }


      /// <summary>
      ///    Download a single file from the transfer server. Append <paramref name="relativeFile" /> to
      ///    <paramref name="clientDir" /> to build the full path to the local file.
      /// </summary>
      /// <param name="clientDir">
      ///    The directory to put the downloaded file. This is expected to be the base directory of
      ///    <paramref name="relativeFile" />.
      /// </param>
      /// <param name="relativeFile">The path to the remote file, relative to RemotePath.</param>
      /// <returns>Return the number of bytes downloaded.</returns>
      private long DownloadFile(string clientDir, string relativeFile)
      {
         // Both arguments are checked before the retry loop, so a bad entry fails at once without
         // using any attempts.
         if (string.IsNullOrEmpty(clientDir))
            throw new ArgumentNullException("clientDir");
         if (string.IsNullOrEmpty(relativeFile))
            throw new ArgumentNullException("relativeFile");

         // The local target keeps the same relative layout under clientDir that the file has under
         // the remote path.
         string localFile = UnixPath.Combine(clientDir, relativeFile);

         // Stays -1 if the loop never runs (cancelled before starting, or no retries allowed),
         // which the caller treats as nothing downloaded.
         long bytesDownloaded = -1;

         // there can be problems (blue screen!) if there are too many excessive downloads requested to a remote windows server,
         // so retry if we think it might help (there has to be a better way)
         int attempts = 0;
         // Retry limit and numbering match the upload loop; the download also deletes the partial
         // local file in the finally block before the next attempt.
         while (attempts < _maxRetries)
         {
            if (IsCancelled)
               break;

            bool needToRetry = false;

            try
            {
               // The local parent directory is created on each attempt, before anything is copied.
               string localDir = Path.GetDirectoryName(localFile);
               if (localDir != null && !Directory.Exists(localDir))
                  Directory.CreateDirectory(localDir);
               if (attempts == 0)
               {
                  AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.OperatingSystem, 0, Message.Format("Downloading file: {0}", localFile)));
                  if (File.Exists(localFile))
                     AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, Message.Format("Overwriting local file.")));
               }

               // -1 means the remote file is missing, -2 that the server compressed it for the
               // second pass, 0 that a cancelled copy was abandoned; only other values are checked
               // against the remote size.
               bytesDownloaded = DoDownloadFile(clientDir, relativeFile);
               if (bytesDownloaded == -1)
                  AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                            SystemMessage.Format("        Remote file does not exist: {0}", UnixPath.Combine(_package.RemotePath, relativeFile))));
               else if (bytesDownloaded == -2)
               {
                  AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                            SystemMessage.Format("        File has been compressed and will be transferred later.")));
               }
               else
               {
                  try
                  {
                     // check remote file size (but notice that we might be in a hidden directory and we can't see it, so remoteFileSize will be -1)
                     string remoteFile = UnixPath.Combine(_package.RemotePath, relativeFile);
                     // The size is read from the package's remote path, not from the share, and -1
                     // from GetFileSize is taken as "cannot see it" rather than "wrong size".
                     long remoteFileSize = Utilities.GetFileSize(remoteFile);
                     // When the remote size cannot be read, the downloaded byte count is used in
                     // its place so the check passes and no retry happens.
                     if (remoteFileSize == -1)
                     {
                        AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                                  SystemMessage.Format("Remote file {0} appears to not exist. Maybe in hidden directory. Assuming correct size.", remoteFile)));
                        // Example: 4096 bytes downloaded and remote size -1 gives remoteFileSize =
                        // 4096, so the sizes match and the loop ends.
                        remoteFileSize = bytesDownloaded;
                     }
                     AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                               SystemMessage.Format("        File size: {0} bytes,  transferred: {1} bytes.", remoteFileSize, bytesDownloaded)));
                     // if file size matches, do not retry
                     if (remoteFileSize != bytesDownloaded)
                     {
                        // if cancelled, leave loop since retrying will not help
                        if (!IsCancelled)
                        {
                           // don't bother with this verification for volatile files
                           if (!_package.Volatile)
                              needToRetry = true;
                           else
                              AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0,
                                                        SystemMessage.Format("        NOTE: Remote file size is different than downloaded file.")));
                        }
                     }
                  }
                  catch (Exception ex)
                  {
                     AddMessage(new LogMessage(LogMessageType.Error | LogMessageType.Warning, LogMessageSource.OperatingSystem, 0, SystemMessage.Format(
                                                                                                                          "Exception verifying file size: {0}.",
                                                                                                                          ex.Message)));
                  }
               }
            }
            catch (ThreadAbortException)
            {} // don't need to catch
            catch (Exception ex)
            {
               // Copy failures, a missing share and an unreachable transfer server all land here
               // and are retried until the limit.
               needToRetry = true;
               AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.OperatingSystem, 0, Message.Format("Exception downloading file: {0}", ex.Message)));
               AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, ex.StackTrace));
            }
            finally
            {
               // A failure to delete is only logged so the finally block never hides the original
               // download outcome.
               try
               {
                  // final size will have changed if retrying (more bytes downloaded), so remove file
                  if (needToRetry && File.Exists(localFile))
                     File.Delete(localFile);
               }
               catch (Exception ex)
               {
                  AddMessage(new LogMessage(LogMessageType.Error | LogMessageType.Warning, LogMessageSource.OperatingSystem, 0, SystemMessage.Format(
                                                                                                                       "Exception deleting local file after transfer error: {0}.",
                                                                                                                       ex.Message)));
               }
            }

            // A missing remote file or a deferred compressed file ends the loop without retry, as
            // do a matching size and a volatile mismatch.
            if (!needToRetry)
               break;

            // As on upload, the last failed attempt records ConnectionLost and throws for
            // DownloadFileList to log.
            if (attempts + 1 >= _maxRetries)
            {
               _error = TransferError.ConnectionLost;
               throw new InvalidOperationException(Message.Format("Failed transfer of {0} after trying {1} times", localFile, _maxRetries));
            }

            // attempts + 1 is the number of the attempt about to run.
            ++attempts;
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("        Retrying downloading file {0}, {1} times", localFile,
                                                         attempts + 1)));
         }
         // The value from the last attempt, or -1 if none was made.
         return bytesDownloaded;
      }


      /// <summary>
      /// Asks the transfer server whether the remote file should be compressed first, then copies
      /// it from the share; FileNotFoundException from either step becomes -1.
      /// </summary>
      private long DoDownloadFile(string clientDir, string relativeFile)
      {
         string localFilePath = UnixPath.Combine(clientDir, relativeFile);

         // first check if the file to be download is compressed on the remote transfer server
         ITransferServer transferServer;
         // The only exception caught from this block is FileNotFoundException; an unreachable
         // server throws out to DownloadFile, which retries.
         try
         {
            transferServer = TransferServer;
            if (transferServer == null)
            {
               _error = TransferError.NotReached;
               throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                                                                 Message.Format("Failed to reach remote TransferServer at {0}:{1}", _package.Machine, _package.Port)));
            }
            // The server is asked to compress only when a threshold is set; if it reports that it
            // did, the plain file is skipped and its compressed name is queued by the caller.
            if (_package.CompressionThreshold > 0 && transferServer.CompressFileIfNeeded(_package.RemotePath, relativeFile, _package.CompressionThreshold))
               return -2; // indicate that we want the compressed version, which will be downloaded later
         }
         catch (System.IO.FileNotFoundException)
         {
            // A file missing when the server checks it is reported as -1 without any copy attempt.
            return -1; // file not found
         }

         try
         {
            // The artificial delay below runs only after a copy that returned normally.
            long bytesDownloaded = DownloadFileUsingOs(relativeFile, localFilePath);

            if (_artificialTransferDelayMs > 0)
               Thread.Sleep(TimeSpan.FromMilliseconds(_artificialTransferDelayMs));
            return bytesDownloaded;
         }
         catch (FileNotFoundException)
         {
            // Raised by DownloadFileUsingOs when the file is absent from the share.
            return -1; // file not found
         }
         catch (Exception ex)
         {
            AddMessage(new LogMessage(LogMessageType.FileHandling | LogMessageType.Warning, LogMessageSource.OperatingSystem, 0, Message.Format("Exception attempting OS file copy: {0}", ex.Message)));
            // As on upload, exceptions after cancellation are turned into 0 so the retry loop ends
            // quietly.
            if (IsCancelled)
               return 0;
            throw;
         }
      }


      /// <summary>
      /// Copies one file from the share to the local path and returns the local length; no
      /// verification is made here, DownloadFile compares the result with the remote size.
      /// </summary>
      private long DownloadFileUsingOs(string relativeFilename, string localFilePath)
      {
         // Same per-file share check as on upload, but without a read-only test since the share is
         // only read.
         if (string.IsNullOrEmpty(_networkShareOfRemotePath) || !Directory.Exists(_networkShareOfRemotePath))
            throw new InvalidOperationException(Message.Format("Network share ({0}) not available for file transfer.",
                                                     string.IsNullOrEmpty(_networkShareOfRemotePath) ? Message.Format("blank") : _networkShareOfRemotePath));

         string remoteFilepath = UnixPath.Combine(_networkShareOfRemotePath, relativeFilename);

         // Throwing FileNotFoundException lets DoDownloadFile report the file as missing (-1)
         // instead of retrying it.
         if (!File.Exists(remoteFilepath))
            throw new FileNotFoundException(Message.Format("File not found: {0}", remoteFilepath));

         AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, Message.Format("Copying {0} to {1}", remoteFilepath, localFilePath)));
         FileInfo targetFileInfo = new FileInfo(localFilePath);
         // An existing local file is written over; DownloadFile deletes the partial result only
         // when it decides to retry.
         FileCopyUnmanaged.CopyFile(new FileInfo(remoteFilepath), targetFileInfo, _package.Volatile, _cancelEvent);

         // The length reported is that of the local target after the copy.
         return targetFileInfo.Length;
      }


      /// <summary>
      /// Resolves the share for the package and accepts it only if it is a directory that exists
      /// now; any error is logged and turned into null.
      /// </summary>
      private string GetNetworkShareForRemotePath()
      {
         try
         {
            // No transfer server is passed, so the static method builds its UNC fallback from the
            // last part of the remote path.
            string networkShare = GetNetworkShareForRemotePath(_package.Machine, _package.RemotePath, _userProxyNetworkShareName, null);
            // Existence is checked here as well, so a built UNC path that cannot be reached also
            // gives null.
            if (!string.IsNullOrEmpty(networkShare) && Directory.Exists(networkShare))
               return networkShare;
         }
         catch (Exception ex)
         {
            // Failure to resolve does not stop the transfer here; each file copy will later fail
            // its own share check.
            AddMessage(new LogMessage(LogMessageType.Information, LogMessageSource.OperatingSystem, 0, SystemMessage.Format("Failed to get UNC share: {0}", ex.Message)));
         }

         // Null is the single value for "no usable share", read by LogNetworkShareMessage and both
         // *UsingOs methods.
         return null;
      }


      /// <summary>
      /// Maps a remote machine and path to a path this host can open, tried in order: local
      /// machine, ready UNC path on Windows, plain path on Unix, then a UNC path built from machine
      /// and share name.
      /// </summary>
      internal static string GetNetworkShareForRemotePath(string machineName, string remotePath, string networkShareName, ITransferServer queryRemoteServer)
      {
         // Only an empty remote path is rejected; a null machine name is passed on to the
         // local-machine test.
         if (string.IsNullOrEmpty(remotePath))
            throw new ArgumentNullException("remotePath");
         // For the local machine the path is usable directly, with no existence check.
         if (NetworkUtilities.IsLocalMachine(machineName)) // this case should never happen - should use os transfer instead
            return remotePath;

         // if remote path is a UNC, we can directly access it (btw, this call should never fail since we can verify UNC before call)
         if (remotePath.StartsWith("\\\\", StringComparison.Ordinal) && Environment.OSVersion.Platform != PlatformID.Unix)
            return remotePath;

         // On Unix the remote path is assumed to be mounted at the same location, so it is
         // returned only if it already exists, otherwise null.
         if (Environment.OSVersion.Platform == PlatformID.Unix)
         {
            if (!Directory.Exists(remotePath))
               return null;

            return remotePath;
         }

         // basic strategy: determine the shared directory that (hopefully) is mapped to remotePath
         string uncBase = PathHelper.BaseUncForOSTransfer(machineName, networkShareName);
         // Default relative part is only the last segment of remotePath; for example a remote path
         // ending in "run1" becomes "run1" under the share.
         string relativePath = Path.GetFileName(remotePath);

         // With a server to ask, the relative part can be derived from the server's own local path
         // for the share instead of the last segment.
         if (queryRemoteServer != null)
         {
            // The server reports which local directory the UNC base maps to; if remotePath lies
            // under it, the remainder below that directory becomes the relative path, compared
            // case-insensitively.
            string serverBase = queryRemoteServer.GetLocalPathFromUnc(uncBase);
            if (!string.IsNullOrEmpty(serverBase) && remotePath.StartsWith(serverBase, StringComparison.OrdinalIgnoreCase))
               relativePath = PathHelper.StripOffBaseDirectory(serverBase, remotePath);
         }

         // The result is not checked for existence here; the instance overload does that.
         return UnixPath.Combine(uncBase, relativePath);
      }
   }
}
