/*
 * Frames and sends the messages of a socket file transfer and routes socket log lines. Each
 * message body starts with a one-byte MessageHeader, followed by header-specific fields in
 * BinaryWriter encoding. SendMessage sends the body length first as a 4-byte int in machine byte
 * order, then the body, and Send loops until every byte has been accepted. MakeDataMessage builds
 * a data message without sending it.
 */
using System;
using System.Net.Sockets;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    /// <summary>
    /// Utilities for socket file transfers.
    /// </summary>
    public static class SocketMessageUtilities
    {
        public static int SendSimpleMessage(ISocket socket, MessageHeader header)
        {
            var writer = new SocketMessageWriter();
            writer.Write((byte)header);

            return SendMessage(socket, writer.GetBytes());
        }

        /// <summary>
        /// The name goes out in BinaryWriter string form, a 7-bit encoded length followed by UTF-8
        /// bytes, and the size follows as 8 bytes.
        /// </summary>
        public static int SendFilePropsMessage(ISocket socket, string fileName, long fileSize)
        {
            var writer = new SocketMessageWriter();
            writer.Write((byte)MessageHeader.FileProps);
            writer.Write(fileName);
            writer.Write(fileSize);

            return SendMessage(socket, writer.GetBytes());
        }

        /// <summary>
        /// The body is the header byte, a 4-byte count, then the first bytesRead bytes of buffer; 3
        /// payload bytes give an 8-byte body. A bytesRead larger than the buffer makes the final
        /// Write throw.
        /// </summary>
        public static byte[] MakeDataMessage(byte[] buffer, int bytesRead)
        {
            var writer = new SocketMessageWriter();
            writer.Write((byte) MessageHeader.Data);
            writer.Write(bytesRead);
            writer.Write(buffer, 0, bytesRead);

            return writer.GetBytes();
        }

        public static int SendDataMessage(ISocket socket, byte[] buffer, int bytesRead)
        {
            return SendMessage(socket, MakeDataMessage(buffer, bytesRead));
        }

        internal static int SendDoneMessage(ISocket socket, DateTime lastModTime)
        {
            var writer = new SocketMessageWriter();
            writer.Write((byte) MessageHeader.Done);
            // Only the raw Ticks are sent, so the DateTimeKind of lastModTime is not carried.
            writer.Write(lastModTime.Ticks);

            return SendMessage(socket, writer.GetBytes());
        }

        /// <summary>
        /// Returns the body length without the 4-byte prefix: an 8-byte data body puts 12 bytes on
        /// the wire and returns 8. A short count from either send throws a SocketException.
        /// </summary>
        private static int SendMessage(ISocket socket, byte[] data)
        {
            int bytesTransferred = 0;

            bytesTransferred = Send(socket, BitConverter.GetBytes(data.Length), 4);
            if (bytesTransferred != 4)
                throw new System.Net.Sockets.SocketException();


            bytesTransferred = Send(socket, data, data.Length);
            if (bytesTransferred != data.Length)
                throw new System.Net.Sockets.SocketException();

            return bytesTransferred;
        }

        private static int Send(ISocket socket, byte[] buffer, int size)
        {
            var bytesTransferred = 0;
            do
            {
                try
                {
                    // Each call resumes at the offset already sent, so a partial send neither
                    // resends nor skips bytes.
                    bytesTransferred += socket.Send(buffer, bytesTransferred, size - bytesTransferred, SocketFlags.None);
                    if (bytesTransferred < size)
                        LogSocketMessage(LogLevel.Debug, "Socket.Send incomplete: {0} < {1}", bytesTransferred, size);
                }
                catch (SocketException ex)
                {
                    // These codes mean the send buffer is full on a non-blocking socket, so the
                    // loop sleeps 100 ms and retries from the same offset; any other error is
                    // logged and rethrown.
                    if (ex.SocketErrorCode == SocketError.WouldBlock
                        || ex.SocketErrorCode == SocketError.IOPending
                        || ex.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        // buffer full, wait until ready
                        LogSocketMessage(LogLevel.Debug, "Socket.Send incomplete: {0}. retrying...", ex.SocketErrorCode);
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        LogSocketMessage(LogLevel.Error, "SocketException while sending: {0}", ex.SocketErrorCode);
                        throw;
                    }
                }
            } while (bytesTransferred < size);

            return bytesTransferred;
        }

        #region Logging
        /// <summary>
        /// With a null exception only the message is logged; otherwise the full trace follows at
        /// Debug level.
        /// </summary>
        internal static void LogSocketException(string message, Exception ex)
        {
            LogSocketMessage(LogLevel.Error, message);
            if (ex != null)
                LogSocketMessage(LogLevel.Debug, Diagnostics.FullExceptionTrace(ex));
        }

        /// <summary>
        /// The prefix is joined onto the format string itself, so args still fill its placeholders.
        /// </summary>
        internal static void LogSocketMessage(LogLevel level, string format, params object[] args)
        {
            LogService.Log(level, "[SOCKET] " + format, args);
        }

        #endregion

    }
}
