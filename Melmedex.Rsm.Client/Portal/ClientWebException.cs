namespace Melmedex.Rsm.Client.Portal
{
    using System;
    using System.Runtime.Serialization;
    using Melmedex.Rsm.Client.Core;

    /// <summary>
    /// This exception is the primary exception that will be raised when a Portal web exception occurs.  These exceptions are not
    /// considered recoverable by the client and will need to be retried.
    /// </summary>
    [Serializable]
    public class ClientWebException : JobClientException
    {
        public ClientWebException()
        {
        }

        public ClientWebException(string message)
            : base(message)
        {
        }

        public ClientWebException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ClientWebException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        internal static string ExtractMessageFromException(Exception submitException)
        {
            var message = ShortenMessageIfNeeded(submitException.Message);
            // A null result means the message was empty, so the inner exception's message is tried
            // instead. If there is no inner exception, the result is an empty string.
            if (message != null)
            {
                return message;
            }

            return submitException.InnerException == null ? string.Empty : ShortenMessageIfNeeded(submitException.InnerException.Message);
        }

        internal static string ShortenMessageIfNeeded(string msgToShorten)
        {
            if (string.IsNullOrEmpty(msgToShorten))
            {
                return null;
            }

            // Stack-trace text that starts at the first newline followed by a tab and "at" is cut
            // off. A match at position zero is left as it is.
            var position = msgToShorten.IndexOf(Environment.NewLine + "\tat", StringComparison.Ordinal);
            if (position > 0)
            {
                msgToShorten = msgToShorten.Substring(0, position);
            }
            return msgToShorten;
        }
    }
}
