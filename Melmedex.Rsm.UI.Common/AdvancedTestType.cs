/*
 * Names the kinds of advanced test: Basic, FileTransfer or DistributedHpc.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum AdvancedTestType
    {
        Basic,
        FileTransfer,
        DistributedHpc
    }
}
