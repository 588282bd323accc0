using System;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Flag values; the All* aliases share a bit with their single platform, and All sets the low
    /// 16 bits.
    /// </summary>
    [Flags]
    public enum CommandPlatform
    {
        Unknown         =      0,
        Win64           =      2,
        AllWindows      =      2,
        Linux_x86_64    =      8,
        AllLinux        =      8,
        All             = 0xFFFF,
    }
}
