/*
 * Pairs a file-open status with the socket port the transfer server assigned for it, as returned
 * when the server opens an upload or download socket. Equality, hashing and both operators compare
 * only these two values.
 */
using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    [Serializable]
    public struct SocketOpenResult
    {
        public bool Equals(SocketOpenResult other)
        {
            return Status == other.Status && Port == other.Port;
        }
        
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is SocketOpenResult && Equals((SocketOpenResult) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {                
                // The status is multiplied by 397 before it is XORed with Port, which spreads the
                // two fields apart. Unchecked lets the product wrap rather than throw.
                return ((int) Status*397) ^ Port;
            }
        }

        public FileOpenStatus Status { get; set; }
        public int Port { get; set; }

        public static bool operator ==(SocketOpenResult left, SocketOpenResult right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SocketOpenResult left, SocketOpenResult right)
        {
            return !left.Equals(right);
        }
    }
}
