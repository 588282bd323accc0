/*
 * Pairs a machine's resource entry with a mutable count of its available resources. It is a plain
 * holder with no validation or logic of its own.
 */
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Arc.Core.Data
{
    public class MachineAvailablityTracker
    {
        public MachineAvailablityTracker(int availableResources, DataEntityPair<MachineResources> machineInfo)
        {
            AvailableResourceCount = availableResources;
            MachineInfo = machineInfo;
        }

        public int AvailableResourceCount { get; set; }

        public DataEntityPair<MachineResources> MachineInfo { get; set; }
    }
}
