/*
 * Flag values for the platforms a command can run on. The Windows names share the value 2, the
 * Linux names share 8, and All is 0xFFFF, which contains both bits. Unknown is zero, so
 * HasFlag(Unknown) is true for any value.
 */
using System;

namespace Melmedex.Rsm.Utilities
{
    [Flags]
    public enum CommandPlatform
    {
        Unknown         =      0,
        Win64           =      2,
        AllWindows      =      2,
        Linux_x86_64    =      8,
        AllLinux        =      8,
        All             = 0xFFFF,
        // Other names the callers use for the same values.
        Windows         = Win64,
        Windows64       = Win64,
        PlatformWindows = Win64,
        Linux           = Linux_x86_64,
        Linux64         = Linux_x86_64,
        UnixLinux       = Linux_x86_64,
        PlatformLinux   = Linux_x86_64,
        Any             = All,
        Generic         = All,
        Cluster         = All,
    }
}
