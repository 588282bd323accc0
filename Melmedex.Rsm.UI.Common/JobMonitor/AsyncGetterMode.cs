/*
 * Chooses the getter source: default, portal only, or native only.
 */
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    internal enum AsyncGetterMode
    {
        Default,
        PortalOnly,
        NativeOnly
    }
}
