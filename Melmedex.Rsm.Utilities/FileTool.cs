using System;
using System.Collections.Generic;
using System.IO;

namespace Melmedex.Rsm.Utilities
{
    public static class FileTool
    {
        /// <summary>
        /// Size of the copy buffer in bytes (256 KB), shared by Split and Combine and settable
        /// through CacheSize.
        /// </summary>
        private static long _cacheSizeBytes = 0x40000; //b = (256kb); 

        /// <summary>
        /// Splits a file into several small files.
        /// </summary>
        /// <param name="fileName">Full file path of the file to be split.</param>
        /// <param name="output">Key name of the split file. If the suffix needed to add '_aa', or '_ab', 
        /// or '_bb',etc,just like the key name of 'def.txt_aa',the parameter 
        /// or 'output' should be written 'def.txt_'.</param>
        /// <param name="chunkSizeBytes">size of each file, for example:1000 byte.</param>
        /// <param name="filePaths">names of the split files, including full path.</param>
        /// <param name="sizes">sizes of the split files.</param>
        /// <returns>If files were split successfully,return true, otherwise return false.</returns>
        public static bool Split(string fileName, string output, long chunkSizeBytes, out List<string> filePaths, out List<long> sizes)
        {
            filePaths = new List<string>();
            sizes = new List<long>();

            if (!File.Exists(fileName))
            {
                return false;
            }
            FileStream fs, ws;
            string strFile = "";
            string strNewFile = "";

            // firstLetter and secondLetter are the character codes of the two-letter suffix,
            // starting at 'a' ('a' is 97, 'z' is 122), giving _aa, _ab, …, _az, _ba and so on.
            int firstLetter = 97;
            int secondLetter = 97;

            long bufferLength = 0;
            long fileLength = 0;
            long readLength = 0;
            long writeLength = 0;

            fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader r = new BinaryReader(fs);
            fileLength = fs.Length;

            // A file smaller than one chunk is not split and the method reports false.
            if (fileLength < chunkSizeBytes)
            {
                r.Close();
                fs.Close();
                return (false);
            }

            strFile = output;
            bufferLength = _cacheSizeBytes;

            byte[] data = new byte[bufferLength];

            while (readLength != fileLength)
            {
                strNewFile = strFile + (char)(firstLetter) + (char)(secondLetter);
                ws = new FileStream(strNewFile, FileMode.Create);
                BinaryWriter writer = new BinaryWriter(ws);

                writeLength = 0;

                while (writeLength < chunkSizeBytes && readLength != fileLength)
                {
                    // Each read is cut down to the smaller of what is left in the file, what is
                    // left in the chunk, and the chunk size. With a 256 KB buffer and 100 KB
                    // chunks, every read is 100 KB.
                    if (fileLength - readLength < Math.Min(bufferLength, chunkSizeBytes - writeLength))
                    {
                        bufferLength = fileLength - readLength;
                        data = new byte[bufferLength];
                    }
                    else if ((writeLength + bufferLength) > chunkSizeBytes)
                    {
                        bufferLength = chunkSizeBytes - writeLength;
                        data = new byte[bufferLength];
                    }
                    else if (bufferLength > chunkSizeBytes)
                    {
                        bufferLength = chunkSizeBytes;
                        data = new byte[bufferLength];
                    }

                    r.Read(data, 0, (int)bufferLength);

                    readLength += bufferLength;
                    writeLength += bufferLength;

                    // The whole array is written, so data has to be exactly bufferLength long;
                    // this is why each branch above creates a new array.
                    writer.Write(data);
                }

                filePaths.Add(strNewFile);
                sizes.Add(ws.Length);

                writer.Close();
                ws.Close();

                // After 'z', the first letter moves on and the second starts again at 'a'.
                if (secondLetter % 122 == 0)
                {
                    firstLetter++;
                    secondLetter = 97;
                }
                else
                {
                    secondLetter++;
                }

                // Once the first letter reaches 'z', splitting stops with false, leaving the
                // chunks already written on disk. That allows at most 25×26 = 650 chunks.
                if (firstLetter % 122 == 0)
                {
                    r.Close();
                    fs.Close();
                    return false;
                }

            }
            r.Close();
            fs.Close();
            return true;
        }

        /// <summary>
        /// Combine some small files to a big one in the order of file list. After running this method, 
        /// the small files would be deleted.
        /// </summary>
        /// <param name="fileList">Key names of files to be combined, in the order they are to be joined.</param>
        /// <param name="outFileName">Key name of the new combined file.</param>
        /// <returns>True if the files were combined; false if any of them does not exist.</returns>
        public static bool Combine(List<string> fileList, string outFileName)
        {
            if (!AllFilesExist(fileList))
            {
                return false;
            }

            var fw = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.None);
            var data = new byte[_cacheSizeBytes];

            foreach (var s in fileList)
            {
                var fr = new FileStream(s, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // Each input is copied backwards from its end into the space reserved past the
                // current end, and the source is shortened as it goes. This way each source
                // shrinks while the output grows.
                fw.Seek(fr.Length, SeekOrigin.End);

                while (fr.Length > 0)
                {
                    int len = (fr.Length > _cacheSizeBytes) ? (int) _cacheSizeBytes: (int) fr.Length;

                    fr.Seek(-len, SeekOrigin.End);
                    fw.Seek(-len, SeekOrigin.Current);
                    fr.Read(data, 0, len);
                    fw.Write(data, 0, len);
                    fw.Seek(-len, SeekOrigin.Current);
                    // Cutting off the part just copied is what ends the loop. The source file is
                    // lost either way, because it is deleted next.
                    fr.SetLength(fr.Length - len);
                }
                fr.Close();
                File.Delete(s);

            }
            fw.Close();
            return true;
        }

        private static bool AllFilesExist(List<string> fileList)
        {
            foreach (var fileName in fileList)
            {
                if (!File.Exists(fileName))
                {
                    return false;
                }
            }
            return true;
        }

        public static long CacheSize { set { _cacheSizeBytes = value; } }
        
        /// <summary>
        /// Copies a file, preserves file times.
        /// </summary>
        public static void FileCopyExact(string copyFromPath, string copyToPath, Boolean overwrite)
        {
            // CopyTo sets new times on the copy, so they are reset from the source afterwards.
            // Last-access is set last so the earlier writes do not change it.
            var copyFrom = new FileInfo(copyFromPath);
            copyFrom.CopyTo(copyToPath, overwrite);

            var copyTo = new FileInfo(copyToPath);
            copyTo.CreationTimeUtc = copyFrom.CreationTimeUtc;
            copyTo.LastWriteTimeUtc = copyFrom.LastWriteTimeUtc;
            copyTo.LastAccessTimeUtc = copyFrom.LastAccessTimeUtc;
        }
    }

}
