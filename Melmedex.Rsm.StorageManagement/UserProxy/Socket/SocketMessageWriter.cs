/*
 * Builds a message body in memory through BinaryWriter methods, or through BinaryFormatter for
 * whole objects, and hands it out as one byte array.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    public class SocketMessageWriter : BinaryWriter
    {
        private readonly MemoryStream _ms;
        private readonly BinaryFormatter _bf;
        public SocketMessageWriter()
        {
            _ms = new MemoryStream();
            _bf = new BinaryFormatter();
            OutStream = _ms;
        }

        public void WriteObject(object toWrite)
        {
            _bf.Serialize(_ms, toWrite);
        }

        /// <summary>
        /// Closes the writer first, so nothing can be written after the bytes are taken.
        /// </summary>
        public byte[] GetBytes()
        {
            Close();
            return _ms.ToArray();
        }
    }
}
