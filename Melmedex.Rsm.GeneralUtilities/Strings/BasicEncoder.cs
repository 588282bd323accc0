using System;
using System.Text;

namespace Melmedex.Rsm.GeneralUtilities.Strings
{
    /// <summary>
    /// Performs simple string encoding and decoding
    /// </summary>
    public static class BasicEncoder
    {
        /// <summary>
        /// Encodes the given plaintext string to a base64 string
        /// </summary>
        /// <param name="plaintext">
        /// The text to be encoded
        /// </param>
        /// <returns>
        /// The encoded base64 string
        /// </returns>
        public static string EncodeToBase64(string plaintext)
        {
            // UTF-8 is used in both directions, so DecodeFromBase64 returns the original text. A
            // null input throws ArgumentNullException.
            byte[] byteArr = Encoding.UTF8.GetBytes(plaintext);
            return Convert.ToBase64String(byteArr);
        }

        /// <summary>
        /// Decodes from the given base64 encoded string
        /// </summary>
        /// <param name="encodedText">
        /// The base64 encoded string
        /// </param>
        /// <returns>
        /// The decoded text
        /// </returns>
        public static string DecodeFromBase64(string encodedText)
        {
            // Invalid base64 throws FormatException. Bytes that are not valid UTF-8 become
            // replacement characters rather than raising an error.
            byte[] byteArr = Convert.FromBase64String(encodedText);
            return Encoding.UTF8.GetString(byteArr);
        }
    }
}
