/*
 * Windows versions as distinct codes: each named version sets 0x1000 plus one distinct lower bit,
 * None is zero and Unknown is 0xffff.
 */
namespace Melmedex.Rsm.ClusterOperations
{
    public enum WindowsOSType
    {
        None = 0x0000,
        Win95 = 0x1001,
        Win98 = 0x1002,
        Win98SE = 0x1004,
        WinME = 0x1008,
        WinNT351 = 0x1010,
        WinNT40 = 0x1020,
        Win2000 = 0x1040,
        WinXP = 0x1080,
        Win2003 = 0x1100,
        WinVista = 0x1200,
        Win2008 = 0x1400,
        Win7 = 0x1800,
        Unknown = 0xffff
    }
}
