/*
 * Reads a received message body with BinaryReader methods over a MemoryStream around the byte
 * array.
 */
using System.IO;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    public class SocketMessageReader : BinaryReader
    {
        public SocketMessageReader(byte[] data)
            : base(new MemoryStream(data))
        {
        }
    }
}
