/*
 * Application modes with fixed values 0 to 3: config or monitor, each with a tray variant.
 */
namespace Melmedex.Rsm.UI.Common
{
    public enum UiAppMode
    {
        RsmConfig = 0,
        RsmConfigTray = 1,
        RsmMonitor = 2,
        RsmMonitorTray = 3
    }
}
