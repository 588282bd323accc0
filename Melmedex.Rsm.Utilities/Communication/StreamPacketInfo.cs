/*
 * Bundles a stream with a fixed-size byte buffer and a growable byte list, plus optional
 * store-name and encrypted AES key values, in one shared state object.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Melmedex.Rsm.Utilities.Communication
{
   public class StreamPacketInfo
   {
      private readonly Stream _stream;
      private readonly int _bufferSize;
      private readonly List<byte> _bytes;
      private readonly byte[] _buffer;

      public StreamPacketInfo(Stream stream, int bufferSize)
      {
         _stream = stream;
         _bufferSize = bufferSize;
         _bytes = new List<byte>();
         // The array length is fixed here, so BufferSize always equals Buffer.Length.
         _buffer = new byte[bufferSize];
         // The key starts as an empty array rather than null, while the store name starts as null.
         EncryptedAesKeyBytes = new byte[0];
         CryptographicStoreName = null;
      }

      public byte[] Buffer { get { return _buffer; } }

      public Stream CurrentStream { get { return _stream;} }

      public int BufferSize { get { return _bufferSize;} }

      public List<byte> Bytes { get { return _bytes; } }

      public string CryptographicStoreName { get; set; }
      
      public byte[] EncryptedAesKeyBytes { get; set; }
   }
}
