using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Compression;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using CompressionUtilities = Melmedex.Rsm.Utilities.Compression.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
  /// <summary>
  /// Static utility class
  /// </summary>
  static class Utilities
  {
    #region File transfers

    /// <summary>
    /// Transfers files using UserProxy
    /// </summary>
    /// <param name="transferClient">The object that actually transfers the files</param>
    /// <param name="package">The files to transfer</param>
    /// <param name="pollingPeriod">The sleep period, in milliseconds</param>
    /// <param name="messagesCallback">Callback function to feed back intermediate messages</param>
    /// <param name="cancelHandle">Wait handle to signal transfer cancellation</param>
    /// <returns>Success/failure flag and the number of bytes transferred</returns>
    internal static Tuple<TransferError, long> TransferFiles(
      ITransferManager transferClient,
      TransferPackage package,
      int pollingPeriod,
      AddLogMessagesCallback messagesCallback,
      WaitHandle cancelHandle)
    {
      // A transfer id of 0 is read in the abort handler as "no transfer started yet", so nothing
      // is cancelled or released before TransferFiles has returned.
      int transferId = 0; long bytesTransferred = 0;
      TransferError error = TransferError.NoError;
      var messages = new List<ILogMessage>();
      try
      {
        // Start transfer
        bool isQueued;
        transferId = transferClient.TransferFiles(package, out isQueued);
        // When isQueued is true, the package has been queued and not started at once, so the
        // caller is told before polling begins.
        if (isQueued)
        {
          messages.Add(new LogMessage(LogMessageType.Information, LogMessageSource.Client, 0,
            Message.Format("File transfer package is queued.")));
          messagesCallback(messages);
          messages.Clear();
        }

        // Get and return progress until transfer is complete
        int progress = 0;
        // The loop ends only when the progress reaches 100 or cancellation is signalled. Progress
        // that never reaches 100 keeps the loop polling.
        while (progress < 100)
        {
          // The sleep comes before the first progress read, so even a transfer that is already
          // finished costs at least one polling period.
          Thread.Sleep(pollingPeriod);
          progress = transferClient.GetTransferProgress(transferId);
          // Messages are only fetched once some progress is reported. Anything logged before that
          // is picked up by the fetch after the loop.
          if (progress > 0)
          {
            messagesCallback(transferClient.GetTransferMessages(transferId, -1));
          }

          // Cancel transfer
          if (cancelHandle != null && cancelHandle.WaitOne(0))
          {
            transferClient.CancelTransfer(transferId);
            messages.Add(new LogMessage(LogMessageType.Error, LogMessageSource.Client, 0,
              SystemMessage.Format("Cancelled UserProxy file transfer")));
            messagesCallback(messages);
            messages.Clear();
            // After a cancel the code falls through to the common tail, so the messages, byte
            // count and error of the cancelled transfer are still read and the package is
            // released.
            break;
          }
        }

        messagesCallback(transferClient.GetTransferMessages(transferId, -1));
        bytesTransferred = transferClient.GetPackageSizeTransferred(transferId);
        error = transferClient.GetTransferError(transferId);
        // The package is released only after its size and error have been read. Reading them after
        // the release would query an id that no longer exists.
        transferClient.ReleasePackage(transferId);
      }
      catch (ThreadAbortException abortException)
      {
        // The inner try/finally makes sure the abort is rethrown even if cancelling or releasing
        // the transfer throws.
        try
        {
          if (transferId != 0)
          {
            // Cancel transfer
            transferClient.CancelTransfer(transferId);
            messages.AddRange(transferClient.GetTransferMessages(transferId, -1));
            messages.Add(new LogMessage(LogMessageType.Error, LogMessageSource.Client, 0,
              SystemMessage.Format("Cancelled UserProxy file transfer")));
            messagesCallback(messages);
            messages.Clear();
            transferClient.ReleasePackage(transferId);
          }
        }
        finally
        {
          // Abandon thread
          throw abortException;
        }
      }

      return new Tuple<TransferError, long>(error, bytesTransferred);
    }

    #endregion

    #region Compression and decompression

    /// <summary>
    /// Decompress the result files in the specified directory, and all subdirectories
    /// </summary>
    /// <param name="directory">The directory where the result files reside</param>
    /// <param name="extension">The extension of the compressed result files</param>
    internal static int DecompressFiles(string directory, string extension)
    {
      if (string.IsNullOrEmpty(directory))
      {
        throw new ArgumentNullException("directory");
      }
      if (string.IsNullOrEmpty(extension))
      {
        throw new ArgumentNullException("extension");
      }
      if (!Directory.Exists(directory))
      {
        throw new DirectoryNotFoundException(directory);
      }

      try
      {
        // Uncompress in place and delete the compressed file
        string[] compressedFiles = FileUtilities.TryDirectoryGetFiles(directory, "*" + extension, SearchOption.AllDirectories);
        // An empty match returns 0, the same value the abort handler returns. Errors return -1.
        if (compressedFiles.Length == 0)
        {
          return 0;
        }

        int countDecompressed = 0;
        foreach (string srcFilePath in compressedFiles)
        {
          // The destination name drops exactly the extension length from the end. For example,
          // "res.dat.gz" with ".gz" becomes "res.dat". The search pattern "*"+extension guarantees
          // the suffix is present.
          string dstFilePath = srcFilePath.Substring(0, srcFilePath.Length - extension.Length);
          // Passing the source write time carries the compressed file's timestamp over to the
          // decompressed file.
          CompressionUtilities.DecompressFile(srcFilePath, dstFilePath, File.GetLastWriteTime(srcFilePath));
          countDecompressed++;
        }
        return countDecompressed;
      }
      catch (ThreadAbortException)
      {
        // Abandon thread
        return 0;
      }
      catch (Exception ex)
      {
        // Exceptions are logged and turned into -1. The method never throws for failures after the
        // argument checks.
        LogService.Log(LogLevel.Error, "Exception decompressing files: {0}", ex.Message);
        LogService.Log(LogLevel.Error, ex.StackTrace);
      }

      return -1;
    }

    internal delegate void AddILogMessageCallback(ILogMessage msg);

    internal delegate void AddLogMessagesCallback(IEnumerable<ILogMessage> messages);

    /// <summary>
    /// Tries to reduce the size of the specified file by compressing it
    /// </summary>
    /// <param name="localFilePath">The path to the file to compress</param>
    /// <param name="compressedFileExtension">The compressed file extension</param>
    /// <param name="threshold">The minimum file size required for compression</param>
    /// <param name="deleteOriginal">Whether the first file should be deleted if compression succeeds</param>
    /// <param name="messageCallback">Callback for messages</param>
    /// <returns>Success or failure</returns>
    internal static CompressionResult CompressFile(
      string localFilePath,
      string compressedFileExtension,
      long threshold,
      bool deleteOriginal,
      AddILogMessageCallback messageCallback)
    {
      if (string.IsNullOrEmpty(localFilePath))
      {
        throw new ArgumentNullException("localFilePath");
      }
      if (messageCallback == null)
      {
        throw new ArgumentNullException("messageCallback");
      }

      // Files below the threshold, or judged not worth compressing, are left untouched and are
      // reported as not needed.
      if (!Melmedex.Rsm.Utilities.Compression.Utilities.ShouldCompressFile(localFilePath, threshold))
      {
        return CompressionResult.NotNeededOrAlreadyCompressed;
      }

      try
      {
        DateTime start = DateTime.Now;
        string dstFilePath = localFilePath + compressedFileExtension;
        long resultLength = Melmedex.Rsm.Utilities.Compression.Utilities.CompressFile(localFilePath, dstFilePath);
        // A non-positive result is treated as "compressed output was larger", and the partial
        // destination file is deleted.
        if (resultLength > 0)
        {
          messageCallback(new LogMessage(LogMessageType.Information, LogMessageSource.Client, 0,
            string.Format(CultureInfo.CurrentCulture, "{0}", SystemMessage.Format("Compressed file {0} {1}% in {2:#.##} sec",
            Path.GetFileName(localFilePath), resultLength, (DateTime.Now - start).TotalSeconds))));

          // The original write time is copied onto the compressed file so that the upload list's
          // timestamp comparison still matches the source file.
          File.SetLastWriteTime(dstFilePath, File.GetLastWriteTime(localFilePath));

          // The original is deleted only after the compressed file exists and has its timestamp
          // set.
          if (deleteOriginal)
          {
            File.Delete(localFilePath);
          }
          return CompressionResult.Success;
        }
        else
        {
          messageCallback(new LogMessage(LogMessageType.Information, LogMessageSource.Client, 0,
            SystemMessage.Format("Compressed file was larger ({0}).", resultLength)));
          File.Delete(dstFilePath);
          return CompressionResult.ResultIsLarger;
        }
      }
      catch (ThreadAbortException)
      {
        // Abandon thread and do not rethrow
        return CompressionResult.Cancelled;
      }
      catch (Exception ex)
      {
        messageCallback(new LogMessage(LogMessageType.Error, LogMessageSource.Client, 0,
          Message.Format("Exception compressing file: {0}", ex.Message)));
        return CompressionResult.Exception;
      }
    }

    #endregion

    #region Uploaded files list

    /// <summary>
    /// Add the file info to the upload file list
    /// </summary>
    /// <param name="baseDirectory">Directory containing the upload file list</param>
    /// <param name="basicFileInfo">The upload file info</param>
    internal static void AddFileToUploadedFileList(string baseDirectory, BasicFileInfo basicFileInfo)
    {
      BasicFileInfo fileInfo = basicFileInfo;
      // Compressed uploads are recorded under the uncompressed name with size -1. A size of -1
      // makes the later skip check ignore the length and compare only the time.
      if (fileInfo.FileName.EndsWith(CompressionUtilities.CompressedInputFileExtension, StringComparison.OrdinalIgnoreCase))
      {
        // Strip off the compressed file extension
        string originalFilename = fileInfo.FileName.Substring(0,
          fileInfo.FileName.Length - CompressionUtilities.CompressedInputFileExtension.Length);

        fileInfo = new BasicFileInfo(originalFilename, basicFileInfo.LastModifiedTime, -1);
      }

      // The list is loaded, changed and saved straight away. Each call rewrites the whole list for
      // this base directory.
      UploadFileInfo uploadFileInfo = new UploadFileInfo(baseDirectory);
      uploadFileInfo.Load();
      uploadFileInfo.AddFile(fileInfo);
      uploadFileInfo.Save();
    }

    #endregion

    #region File matching and size

    /// <summary>
    /// Gets the combined size of the files in the package
    /// </summary>
    /// <param name="packageToMatch">The transfer package</param>
    /// <returns>The combined size of the files in the package</returns>
    internal static long GetPackageSize(TransferPackage packageToMatch)
    {
      IEnumerable<string> files = GetLocalMatchingFiles(packageToMatch, packageToMatch.RemotePath, true, true);
      // Missing files (size -1) are filtered out so they do not lower the sum. Previously
      // uploaded, unchanged files are excluded from the total.
      return files.Select(f => GetFileSize(PathHelper.Combine(false, packageToMatch.RemotePath, f)))
                  .Where(size => size > 0).Sum();
    }

    /// <summary>
    /// Gets the length of the specified file
    /// </summary>
    /// <param name="filePath">The path to the first file</param>
    /// <returns>The length of the specified file, or -1 if the file does not exist</returns>
    internal static long GetFileSize(string filePath)
    {
      if (string.IsNullOrEmpty(filePath))
      {
        return -1;
      }
      FileInfo fileInfo = new FileInfo(filePath);
      return fileInfo.Exists ? fileInfo.Length : -1;
    }

    /// <summary>
    /// Expands the file inclusion patterns in the package, and applies the exclude patterns.
    /// If there were files that have previously been uploaded to this storage (and are
    /// unmodified), those are not included, unless they are explicitly included in the
    /// include list.
    /// Returns a list of the names of the files relative to the remote directory;
    /// subdirectories are included.
    /// </summary>
    /// <param name="package">Files to add to the archive</param>
    /// <param name="directoryPath">The local file location that the relative paths are relative to</param>
    /// <param name="makeRelative">Whether the paths of the matching files should be made 
    ///   relative to the directory path</param>
    /// <param name="excludePreviouslyUploadedFiles">Whether previously uploaded files should be excluded</param>
    /// <returns>Paths to the matching files</returns>
    internal static ReadOnlyCollection<string> GetLocalMatchingFiles(
      TransferPackage package,
      string directoryPath,
      bool makeRelative,
      bool excludePreviouslyUploadedFiles)
    {
      if (string.IsNullOrEmpty(directoryPath))
      {
        throw new ArgumentNullException("directoryPath");
      }
      if (package == null)
      {
        throw new ArgumentNullException("package");
      }
      if (package.Files == null)
      {
        throw new ArgumentException("package.Files cannot be null");
      }

      // Uploads and downloads use different compressed extensions, so the same matching logic
      // finds the right compressed variants in each direction.
      string compressedExtension = package.Direction == TransferDirection.Upload
          ? CompressionUtilities.CompressedInputFileExtension
          : CompressionUtilities.CompressedOutputFileExtension;

      UploadFileInfo uploadFileInfo = new UploadFileInfo(directoryPath);
      // When exclusion is off, the list stays unloaded and empty, so no file is skipped as already
      // uploaded.
      if (excludePreviouslyUploadedFiles)
      {
        uploadFileInfo.Load();
      }
      return GetLocalMatchingFiles(
        directoryPath, package.Files, package.Exclusions, uploadFileInfo.BasicFileInfos, compressedExtension, makeRelative);
    }

    /// <summary>
    /// Filters the files in a directory. Two filters are applied: the ToInclude list and the ToNotInclude list. The ToNotInclude list overrules the ToInclude list. So the return list is the
    /// list of the files matching the ToInclude list, but not matching the ToNotInclude list.
    /// </summary> 
    /// <param name="searchDirectory">Search directory</param>
    /// <param name="patterns">Files to include</param>
    /// <param name="exclusions">Files to not include</param>
    /// <param name="originallyUploadedFiles">Originally uploaded files</param>
    /// <param name="compressedExtension">The extension appended, if the file is compressed.</param>
    /// <param name="makeRelative">Whether to make the paths relative</param>
    private static ReadOnlyCollection<string> GetLocalMatchingFiles(
      string searchDirectory,
      IEnumerable<string> patterns,
      IEnumerable<string> exclusions,
      IEnumerable<BasicFileInfo> originallyUploadedFiles,
      string compressedExtension,
      bool makeRelative)
    {
      if (string.IsNullOrEmpty(searchDirectory))
      {
        throw new ArgumentNullException("searchDirectory");
      }
      if (string.IsNullOrEmpty(compressedExtension))
      {
        throw new ArgumentNullException("compressedExtension");
      }
      if (originallyUploadedFiles == null)
      {
        throw new ArgumentNullException("originallyUploadedFiles");
      }
      if (patterns == null)
      {
        throw new ArgumentNullException("patterns");
      }

      searchDirectory = PathHelper.ExpandEnvironmentVariables(searchDirectory, true);
      if (!Directory.Exists(searchDirectory))
      {
        throw new ArgumentException(
          string.Format(CultureInfo.CurrentCulture, "target path {0} does not exist", searchDirectory));
      }

      var toInclude = new List<string>(patterns);

      IDictionary<string, Tuple<DateTime, long>> originalUploadedFileinfo = new Dictionary<string, Tuple<DateTime, long>>();
      foreach (var basicFileInfo in originallyUploadedFiles)
      {
        // Dictionary.Add throws on a duplicate file name, so the upload list must not contain the
        // same name twice.
        originalUploadedFileinfo.Add(basicFileInfo.FileName, new Tuple<DateTime, long>(basicFileInfo.LastModifiedTime, basicFileInfo.FileSizeInBytes));
      }

      // Also, remove files that were previously uploaded.
      List<string> toNotInclude = exclusions != null ? exclusions.ToList() : new List<string>();
      // The exclusion names are resolved to real files first. That set becomes the literal
      // exclusion list for the include search.
      var excludedFiles = FindLocalMatchingFiles(searchDirectory, toNotInclude, null, null, makeRelative).ToList();
      // Only this search uses the upload record, so unchanged earlier uploads of plain files are
      // dropped here.
      var matchedPatterns = FindLocalMatchingFiles(searchDirectory, toInclude, excludedFiles, originalUploadedFileinfo, makeRelative);

      // Also search for ".gz" versions of the files (except for those that already are ".gz" and
      // those that were already found). This doubles the amount of searching, but who said
      // performance matters -- correctness is way more important.
      var expandedIncludeList = toInclude.Where(spec => !spec.EndsWith(compressedExtension, StringComparison.Ordinal))
                                         .Select(spec => spec + compressedExtension).ToList();

      // We know which files have previously been uploaded, so in collecting the .gz files we
      // specify no toNotInclude.
      for (int i = 0; i < toNotInclude.Count; i++)
      {
        // Also make the files we do not want .gz so that we will find and exclude previously
        // uploaded .gz files.
        toNotInclude[i] = toNotInclude[i] + compressedExtension;
      }

      // The same exclusions, with the compressed extension added, are resolved so that compressed
      // copies of excluded files are also left out.
      excludedFiles = FindLocalMatchingFiles(searchDirectory, toNotInclude, null, null, makeRelative).ToList();
      // The compressed pass gets no upload record, so compressed files are never skipped as
      // previously uploaded.
      var matchedCompressedFiles = FindLocalMatchingFiles(searchDirectory, expandedIncludeList, excludedFiles, null, makeRelative);

      // To add, need to strip off the ".gz".
      foreach (string srcFileName in matchedCompressedFiles.Where(compressedFile => !matchedPatterns.Contains(compressedFile.Substring(
          0, compressedFile.Length - compressedExtension.Length))))
      {
        // A compressed file is added only if its plain counterpart was not matched. For example,
        // "a.dat.gz" is skipped when "a.dat" is already in the set.
        matchedPatterns.Add(srcFileName);
      }

      // The result has set semantics, so each path appears once. The order is not defined.
      return new ReadOnlyCollection<string>(matchedPatterns.ToList());
    }

    /// <summary>
    /// Filters the files in a directory. Two filters are applied: the patterns list and the exclusions list. The exclusions list overrules the patterns list. So the return list is the
    /// list of the files matching the patterns list, but not matching the exclusions list.
    /// </summary> 
    /// <param name="searchDirectory">Search directory</param>
    /// <param name="patterns">Files to include</param>
    /// <param name="exclusions">Files to not include</param>
    /// <param name="originalUploadedFiles">Files uploaded, that match the include files</param>
    /// <param name="makeRelative">Whether to make the paths relative</param>
    private static HashSet<string> FindLocalMatchingFiles(
      string searchDirectory,
      IEnumerable<string> patterns,
      ICollection<string> exclusions,
      IDictionary<string, Tuple<DateTime, long>> originalUploadedFiles,
      bool makeRelative)
    {
      if (exclusions != null)
      {
        // Exclusions are matched by exact string equality against found paths, so wildcard entries
        // would never match and are rejected.
        if (exclusions.Any(exc => exc.IndexOfAny(new[] { '*', '?' }) >= 0))
        {
          throw new ArgumentException("exclusions should not contain wildcards.");
        }
      }

      HashSet<string> matches = new HashSet<string>();
      foreach (string pattern in patterns)
      {
        // Each pattern searches all subdirectories. Overlapping patterns are deduplicated by the
        // HashSet.
        string[] files = FileUtilities.TryDirectoryGetFiles(searchDirectory, pattern, SearchOption.AllDirectories);
        foreach (var file in files)
        {
          string fileToCheck = makeRelative ? PathHelper.StripOffBaseDirectory(searchDirectory, file) : file;
          // Exclusion paths must have the same form, relative or absolute, as fileToCheck, because
          // only exact equality is used.
          if (exclusions != null && exclusions.Contains(fileToCheck))
          {
            continue;
          }

          // Only exclude previously uploaded files that are the same as at the time of the
          // original upload. That is, if the file has changed, we consider it an "new" file, that
          // needs to be uploaded.
          string originalUploadFile = makeRelative ? fileToCheck : PathHelper.StripOffBaseDirectory(searchDirectory, file);
          Tuple<DateTime, long> originalUploadFileInfo;
          if (originalUploadedFiles != null && originalUploadedFiles.TryGetValue(originalUploadFile, out originalUploadFileInfo))
          {
            // Could be that all files are "pre-uploaded" and stored in originalUploadedFiles
            FileInfo fileInfo = new FileInfo(file);
            // A recorded size of -1 matches any length. It is the value used for compressed
            // entries.
            bool sizeMatches = originalUploadFileInfo.Item2 == -1 || originalUploadFileInfo.Item2 == fileInfo.Length;
            // Allow some small difference in seconds, perhaps not deployed to the second
            bool timeMatches = (fileInfo.LastWriteTimeUtc <= originalUploadFileInfo.Item1.AddSeconds(1)
                             && fileInfo.LastWriteTimeUtc >= originalUploadFileInfo.Item1.AddSeconds(-1));
            if (sizeMatches && timeMatches)
            {
              continue;
            }
          }

          matches.Add(fileToCheck);
        }
      }
      return matches;
    }

    #endregion
  }
}
