using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>
    /// Defines utility methods used in File and Directory manipulation
    /// </summary>
    public static class FileUtilities
    {
        /// <summary>
        /// Creates text file with specified content and size
        /// </summary>
        /// <param name="filePath">Path to the file</param>
        /// <param name="content">Text content</param>
        /// <param name="fileSizeInBytes">File size in bytes</param>
        public static void CreateTestFile(string filePath, string content, Int64 fileSizeInBytes)
        {
            CreateTestFile(filePath, content, fileSizeInBytes, false);
        }

        /// <summary>
        /// Creates file with specified content and size
        /// </summary>
        /// <param name="filePath">Path to the file</param>
        /// <param name="content">File content</param>
        /// <param name="fileSizeInBytes">File size in bytes</param>
        /// <param name="isBinary">Is the file content a binary (byte[]) or a simple text (string)</param>
        public static void CreateTestFile(string filePath, string content, Int64 fileSizeInBytes, bool isBinary)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }
            if (string.IsNullOrEmpty(content))
            {
                throw new ArgumentNullException("content");
            }

            // One extra character per repetition accounts for the "\n" line ending written after
            // each copy of the content.
            int charactersPerFile = content.Length + 1;

            // Create empty file and write the content
            FileStream fileStream = File.Create(filePath);
            // Pre-sizes the file to the requested length, or to a single line when the size is
            // zero or negative.
            fileStream.SetLength(fileSizeInBytes > 0 ? fileSizeInBytes : charactersPerFile);
            if (!isBinary)
            {
                var utf8WithoutBom = new UTF8Encoding(false);
                using (StreamWriter streamWriter = new StreamWriter(fileStream, utf8WithoutBom))
                {
                    streamWriter.NewLine = "\n";
                    streamWriter.WriteLine(content);

                    Int64 characterIdx = charactersPerFile;
                    // The loop writes one more line each time the running total stays within the
                    // size, so a text file can end up longer than fileSizeInBytes; with content
                    // "abc" and size 10, lines end at 4, 8 and 12 bytes.
                    while (characterIdx <= fileSizeInBytes)
                    {
                        streamWriter.WriteLine(content);
                        characterIdx = characterIdx + charactersPerFile;
                    }
                }
            }
            else
            {
                using (fileStream)
                {
                    // Seeding from the current millisecond gives only 1000 distinct byte patterns.
                    Random random = new Random(DateTime.Now.Millisecond);
                    // A single random block the length of one line is written repeatedly, so the
                    // binary file repeats the same bytes.
                    byte[] buffer = new byte[charactersPerFile];
                    random.NextBytes(buffer);

                    Int64 characterIdx = charactersPerFile;
                    // Unlike the text branch, nothing is written before the loop, so content only
                    // sets the block length; with a size of zero or less the file holds
                    // charactersPerFile zero bytes from SetLength.
                    while (characterIdx <= fileSizeInBytes)
                    {
                        fileStream.Write(buffer, 0, charactersPerFile);
                        characterIdx = characterIdx + charactersPerFile;
                    }
                }
            }
        }

        /// <summary>
        /// Create an empty file at specified path
        /// </summary>
        /// <param name="filePath">File path to be used to create the file</param>
        public static void CreateEmptyFile(string filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException("filePath");

            try
            {
                // FileShare.ReadWrite lets the file be created while other handles have it open.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Flush(true);
                    fs.Close();
                }
            }
            catch
            {
                // A failure is swallowed when the file exists afterwards, so an existing file that
                // could not be truncated still counts as success.
                if (!File.Exists(filePath))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Tries the writability test.
        /// </summary>
        /// <param name="workingDirectory">The working directory.</param>
        /// <returns></returns>
        public static bool TryWritabilityTest(string workingDirectory)
        {
            // A GUID name keeps the probe file from colliding with existing files in the folder.
            string tempFileName = Path.Combine(workingDirectory, Guid.NewGuid().ToString());

            try
            {
                // Creates the directory when missing, so a successful test can leave a new empty
                // folder behind.
                if (!Directory.Exists(workingDirectory))
                {
                    Directory.CreateDirectory(workingDirectory);
                }
                StreamWriter w = new StreamWriter(tempFileName);
                w.WriteLine("If you can read this, file was written successfully to working directory");
                w.Close();
                StreamReader r = new StreamReader(tempFileName);
                string line = r.ReadLine();
                r.Close();
                File.Delete(tempFileName);
                // Writability means the line read back matches exactly; any exception, including a
                // null or invalid path, returns false.
                return ("If you can read this, file was written successfully to working directory" == line);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the temporary dir.
        /// </summary>
        /// <returns></returns>
        public static string GetWritableTempDirectory()
        {
            // Candidates are tried in this order: TMP, TEMP, then the framework temp path.
            return GetWritableDirectory(new[] {
                System.Environment.GetEnvironmentVariable("TMP"),
                System.Environment.GetEnvironmentVariable("TEMP"),
                System.IO.Path.GetTempPath()
            });
        }

        /// <summary>
        /// Choose first writable directory from given list
        /// </summary>
        /// <param name="dirs"></param>
        /// <returns></returns>
        static string GetWritableDirectory(string[] dirs)
        {
            foreach (string dir in dirs)
            {
                // Unset environment variables come back null and are skipped.
                if (string.IsNullOrEmpty(dir))
                    continue;
                // Surrounding double quotes are stripped because environment values can hold a
                // quoted path.
                string dirTrimmed = dir.Trim(new char[] { '"' });
                try
                {
                    if (!IsReadOnly(dirTrimmed))
                        return dirTrimmed;
                }
                catch (IOException)
                {
                    // A missing or unreachable candidate is skipped.
                }
            }
            // Null when no candidate is writable.
            return null;
        }

        /// <summary>
        /// Eliminate cases where location cannot be used by framework to launch session, and is not reported as UnathorizedAccessException. 
        /// Test case folder is reported read-only by System.IO.File.GetAttributes, but not UnauthorizedAccessException is thrown when attempting to create folder inside
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        public static bool IsReadOnly(string location)
        {
            bool isReadOnly = false;
            bool success = true;
            // The attribute flags are matched by their ToString names, so a directory is probed
            // even when it also carries ReadOnly.
            string attributes = System.IO.File.GetAttributes(location).ToString();
            if (attributes.Contains("Directory"))
            {
                try
                {
                    // Creating a subfolder is the real test; only UnauthorizedAccessException
                    // marks the location read-only, and other exceptions propagate to the caller.
                    Directory.CreateDirectory(System.IO.Path.Combine(location, "testReadOnlyDir"));
                }
                catch (UnauthorizedAccessException)
                {
                    isReadOnly = true;
                    success = false;
                }
                if (success)
                {
                    string removeDir = System.IO.Path.Combine(location, "testReadOnlyDir");
                    try
                    {
                        // Delete failures are ignored, and Directory.Delete also fails when
                        // testReadOnlyDir already held content.
                        Directory.Delete(removeDir);
                    }
                    catch { }
                }
            }
            else if (attributes.Contains("ReadOnly"))
            {
                isReadOnly = true;
            }
            return isReadOnly;
        }

        /// <summary>
        /// Tries to create the directory.
        /// Returns boolean; No exceptions are thrown .
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static bool TryCreateDirectory(string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries to get list of files in directory.
        /// No exceptions are thrown.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="searchPattern">The search pattern.</param>
        /// <returns></returns>
        public static string[] TryDirectoryGetFiles(this string path, string searchPattern)
        {
            return TryDirectoryGetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Tries to get list of files in directory.
        /// No exceptions are thrown.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="searchPattern">The search pattern.</param>
        /// <param name="searchOption">The search option.</param>
        /// <returns></returns>
        public static string[] TryDirectoryGetFiles(this string path,
                                                     string searchPattern,
                                                     System.IO.SearchOption searchOption)
        {
            List<string> lst = new List<string>();
            string[] files = null;
            try
            {
                // A rooted pattern would replace path in Path.Combine, so only its file-name part
                // is kept.
                if (System.IO.Path.IsPathRooted(searchPattern))
                {
                    searchPattern = System.IO.Path.GetFileName(searchPattern);
                }

                // Combining then splitting lets a pattern with a relative folder, such as
                // "sub\*.txt", search that subfolder.
                var combined = Path.Combine(path, searchPattern);
                var pattern = Path.GetFileName(combined);
                var dir = Path.GetDirectoryName(combined);

                files = System.IO.Directory.GetFiles(dir, pattern, searchOption);
            }
            catch (Exception) { } // should return default
            if (files != null)
                lst.AddRange(files);
            return lst.ToArray();
        }

    }
}
