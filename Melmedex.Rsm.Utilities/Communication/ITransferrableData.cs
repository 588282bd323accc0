/*
 * Converts an object to and from a byte list, with or without the PacketDataFinisher bytes.
 */
using System.Collections.Generic;

namespace Melmedex.Rsm.Utilities.Communication
{
    public interface ITransferrableData<out T>
    {
        byte[] PacketDataFinisher { get; }
        List<byte> ToPacketData(bool withFinisher);
        T FromPacketData(IList<byte> data, bool withFinisher);
    }
}
