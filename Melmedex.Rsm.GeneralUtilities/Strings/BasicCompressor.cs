using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Melmedex.Rsm.GeneralUtilities.Strings
{
    /// <summary>
    /// Compresses text using gzip Compression
    /// </summary>
    public static class BasicCompressor
    {
        /// <summary>
        /// Compresses the given text using gzip compression
        /// </summary>
        /// <param name="text">
        /// The plaintext string to be compressed
        /// </param>
        /// <returns>
        /// A base64 encoded string of the compressed result
        /// </returns>
        public static string Compress(string text)
        {
            // Decompress reads the bytes back as UTF-8, so both methods must keep the same
            // encoding. A null text throws ArgumentNullException.
            byte[] buffer = Encoding.UTF8.GetBytes(text);

            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (GZipStream zipper = new GZipStream(outStream, CompressionMode.Compress))
                    {
                        ms.CopyTo(zipper);
                    }

                    // ToArray must come after the GZipStream is disposed, because disposal writes
                    // the final block and gzip footer. ToArray still works even though that
                    // disposal also closed outStream.
                    return Convert.ToBase64String(outStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Decompresses the given text using gzip decompression
        /// </summary>
        /// <param name="compressedText">
        /// The text to be decompressed
        /// </param>
        /// <returns>
        /// The decompressed text string
        /// </returns>
        public static string Decompress(string compressedText)
        {
            // Text that is not valid base64 throws FormatException, and bytes that are not gzip
            // data make the copy below throw.
            byte[] buffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (GZipStream zipper = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        zipper.CopyTo(outStream);
                    }

                    return Encoding.UTF8.GetString(outStream.ToArray());
                }
            }
        }
    }
}
