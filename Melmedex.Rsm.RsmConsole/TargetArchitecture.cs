/*
 * Lists the target architectures, with Native as the zero default.
 */
namespace Melmedex.Rsm.RsmConsole
{
    internal enum TargetArchitecture
    {
        Native = 0,
        XmlRpcInProc,
        XmlRpc,
        Portal
    }
}
