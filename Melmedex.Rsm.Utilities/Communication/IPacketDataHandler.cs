/*
 * Handles byte data arriving on a port. One member checks whether received bytes are complete and
 * valid; the other acts on a received packet.
 */
using System.Collections.Generic;

namespace Melmedex.Rsm.Utilities.Communication
{
    public interface IPacketDataHandler<T1>
    {
        int Port { get; }
        bool CheckIfDataIsFinishedAndValidated(IList<byte> data);
        void PerformOperationBasedOnStreamData(StreamPacketInfo dataInfo, T1 streamDataInteractor);
    }
}
