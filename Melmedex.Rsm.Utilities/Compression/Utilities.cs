/*
 * Compresses single files as raw deflate or gzip, decides by extension and size whether a file is
 * worth compressing, and restores compressed files next to their source. ShouldCompressFile calls
 * IsCompressedFileBasedOnExtension to skip files that are already compressed before it compares
 * the size with a threshold. DecompressFiles walks a directory tree for one extension and passes
 * each match to DecompressFile, which tries raw deflate, falls back to gzip and then deletes the
 * compressed source.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Utilities.Compression
{
    public static class Utilities
    {
        /// <summary>
        /// The two spec fields and the known-extension list are built from these values when the
        /// class initializes, so assigning new extensions later does not change them.
        /// </summary>
        public static string CompressedInputFileExtension = ".igz";
        public static string CompressedInputFileSpec = "*" + CompressedInputFileExtension;
        public static string CompressedOutputFileExtension = ".ogz";
        public static string CompressedOutputFileSpec = "*" + CompressedOutputFileExtension;

        private static readonly string[] _knownCompressedExtensions = new[]
                                                                      {
                                                                          CompressedInputFileExtension, CompressedOutputFileExtension,
                                                                          ".wbpz", ".wppz",
                                                                          ".zip", ".tgz", ".tbz2", ".7z"
                                                                      };

        public static bool IsCompressedFileBasedOnExtension(string file)
        {
            if (String.IsNullOrEmpty(file))
                return false;

            // Only the last extension counts and case is ignored, so "RUN.IGZ" matches while
            // "a.zip.bak" gives ".bak" and does not.
            if (_knownCompressedExtensions.Contains(Path.GetExtension(file), StringComparer.InvariantCultureIgnoreCase))
                return true;

            return false;
        }

        public static bool ShouldCompressFile(string file, long threshold)
        {
            // A threshold of zero turns compression off for every file.
            if (threshold == 0L)
            {
                // nothing to do
                return false;
            }

            if (IsCompressedFileBasedOnExtension(file))
            {
                // do not compress
                return false;
            }

            var info = new FileInfo(file);
            if (!info.Exists)
            {
                // do not compress
                return false;
            }
            // The size is measured in millions of bytes: with threshold 5, a 4,500,000-byte file
            // gives 4.5 and is skipped, while 5,000,000 bytes gives 5.0 and is compressed.
            if (info.Length/1000000.0 < threshold)
            {
                // do not compress
                return false;
            }

            return true;
        }

        public static long CompressFile(string originalFileName, string compressedFileName)
        {
            return CompressFile(originalFileName, compressedFileName, false);
        }

        /// <summary>
        /// Compresses the specified file and returns the percent reduction.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="compressedFile"></param>
        /// <param name="gzipCompatible">If false, this writes a raw deflate stream, if true, a gz file.</param>
        /// <returns></returns>
        public static long CompressFile(string file, string compressedFile, bool gzipCompatible)
        {
            if (!gzipCompatible)
            {
                // Disposing the compression stream writes its final block and closes the file it
                // wraps; File.Create overwrites any existing target.
                using (Stream compressedFileStream = new DeflateStream(File.Create(compressedFile), CompressionMode.Compress))
                {
                    using (var originalFileStream = File.OpenRead(file))
                    {
                        originalFileStream.CopyTo(compressedFileStream, 262144); //decompressed is typically very large, so use large buffer
                    }
                }
            }
            else
            {
                using (Stream compressedFileStream = new GZipStream(File.Create(compressedFile), CompressionMode.Compress))
                {
                    using (var originalFileStream = File.OpenRead(file))
                    {
                        originalFileStream.CopyTo(compressedFileStream, 262144); //decompressed is typically very large, so use large buffer
                    }
                }
            }

            // Both lengths are read after the streams are closed. For example, 1,000,000 bytes
            // compressed to 250,000 gives 750,000 / 1,000,000 * 100 = 75; the cast truncates, and
            // output larger than the input gives a negative value.
            return (long) (((float) (new FileInfo(file).Length - new FileInfo(compressedFile).Length) / new FileInfo(file).Length) * 100);
        }

        public static int DecompressFiles(string path, string extension)
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }

            string[] files = path.TryDirectoryGetFiles("*" + extension, SearchOption.AllDirectories);

            if (files.Length == 0)
            {
                return 0;
            }

            int decompressCount = 0;

            foreach (string f in files)
            {
                // Strips the extension, so "run.dat.igz" with ".igz" becomes "run.dat".
                string newFileName = f.Substring(0, f.Length - (extension.Length));
                // DateTime.MinValue leaves the new file with the write time it gets when it is
                // created.
                DecompressFile(f, newFileName, DateTime.MinValue);
                // An exception from DecompressFile ends the loop, and the count is not returned.
                decompressCount++;
            }
            return decompressCount;
        }

        public static void DecompressFile(string localFilePath, string newFilePath, DateTime lastModTime)
        {
            try
            {
                // Raw deflate is tried first; if it throws, the catch block recreates the output
                // file and reads the source again as gzip.
                using (Stream compressedFileStream = new DeflateStream(File.OpenRead(localFilePath), CompressionMode.Decompress))
                {
                    using (var outputFileStream = File.Create(newFilePath))
                    {
                        compressedFileStream.CopyTo(outputFileStream, 262144); //buffer size, decompressed is typically very large, so use larger buffer
                    }
                }
            }
            catch (Exception)
            {
                using (Stream compressedFileStream = new GZipStream(File.OpenRead(localFilePath), CompressionMode.Decompress))
                {
                    using (var outputFileStream = File.Create(newFilePath))
                    {
                        compressedFileStream.CopyTo(outputFileStream, 262144); //buffer size, decompressed is typically very large, so use larger buffer
                    }
                }
            }

            // The write time is set only for a time after DateTime.MinValue.
            if (lastModTime > DateTime.MinValue)
            {
                File.SetLastWriteTime(newFilePath, lastModTime);
            }

            // Deletion happens only after one of the two decompressions succeeds; if both throw,
            // the compressed file is kept.
            File.Delete(localFilePath);
        }
    }
}
