using System;
using System.Globalization;

namespace Melmedex.Rsm.GeneralUtilities.Strings
{
    /// <summary>
    /// Obscures and unobscures text, to prevent credentials from appearing in plaintext 
    /// in persisted settings or other RSM files
    /// </summary>
    public static class Obscurity
    {
        const string ObscuredDataPrefix = "####";
        const string EndOfObscureMethodMarker = "****";

        /// <summary>
        /// Obscures the given text using the given obscurity method
        /// </summary>
        /// <param name="plaintext">
        /// The plaintext password string to be obscured.
        /// </param>
        /// <param name="method">
        /// The obscurity method to use
        /// </param>
        /// <returns>
        /// The obscured string in plain ascii text
        /// </returns>
        public static string Obscure(string plaintext, ObscureMethod method)
        {
            if (string.IsNullOrEmpty(plaintext))
            {
                return plaintext;
            }

            if (method == ObscureMethod.None)
            {
                return plaintext;
            }

            string obscuredString = ObscureText(plaintext, method);

            return string.Format(CultureInfo.InvariantCulture,
                                              "{0}{1}{2}{3}", ObscuredDataPrefix, method,
                                              EndOfObscureMethodMarker, obscuredString);
        }

        /// <summary>
        /// Unobscures the given obscured string, returning the original plainttext string that
        /// was used to create it.
        /// </summary>
        /// <param name="text">
        /// The obscured string to be unobscured
        /// </param>
        /// <param name="methodUsed">
        /// The obscurity method that was used to obscure the text
        /// </param>
        /// <returns>
        /// The plaintext string that was used originally to obscure the given text
        /// </returns>
        public static string Unobscure(string text, out ObscureMethod methodUsed)
        {
            if (string.IsNullOrEmpty(text))
            {
                methodUsed = ObscureMethod.None;
                return text;
            }

            if (text.StartsWith(ObscuredDataPrefix, StringComparison.Ordinal) == false)
            {
                methodUsed = ObscureMethod.None;
                return text;
            }

            string textToUnobscure = UnpackObscuredText(text, out methodUsed);
            return UnobscureText(textToUnobscure, methodUsed);
        }

        private static string ObscureText(string plaintext, ObscureMethod method)
        {
            switch (method)
            {
                case ObscureMethod.Compress:
                    return BasicCompressor.Compress(plaintext);
                case ObscureMethod.Encode:
                    return BasicEncoder.EncodeToBase64(plaintext);
                default:
                    throw new InvalidOperationException("Unknown ObscureMethod : " + method);
            }
        }

        private static string UnobscureText(string text, ObscureMethod method)
        {
            switch (method)
            {
                case ObscureMethod.Compress:
                    return BasicCompressor.Decompress(text);
                case ObscureMethod.Encode:
                    return BasicEncoder.DecodeFromBase64(text);
                default:
                    throw new InvalidOperationException("Unknown ObscureMethod : " + method);
            }
        }

        private static string UnpackObscuredText(string text, out ObscureMethod methodUsed)
        {
            string textWithoutHeader = text.Substring(ObscuredDataPrefix.Length);
            int endOfMethodMarkerPos = textWithoutHeader.IndexOf(EndOfObscureMethodMarker, StringComparison.Ordinal);
            string methodString = textWithoutHeader.Substring(0, endOfMethodMarkerPos);
            methodUsed = (ObscureMethod)Enum.Parse(typeof(ObscureMethod), methodString, false);
            return textWithoutHeader.Substring(endOfMethodMarkerPos + EndOfObscureMethodMarker.Length);
        }
    }
}
